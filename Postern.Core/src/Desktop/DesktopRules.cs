namespace Postern.Core.Desktop;

/// <summary>Pure desktop-notification policy — no OS or UI types.</summary>
public static class DesktopRules
{
    /// <summary>Which "it arrived" channels may fire for a new arrival.</summary>
    public static NotifyChannel Channel(bool focused, bool visible, bool enabled) =>
        !focused && enabled ? NotifyChannel.System
        : !visible ? NotifyChannel.None
        : NotifyChannel.InApp;

    /// <summary>Window title: 'Postern' / '(n) Postern' / '(n) place · Postern'.</summary>
    public static string WindowTitle(int unread, string? place)
    {
        // Caps at "999+" so the title stays short; zero or negative unread shows no badge.
        var badge = unread > 0 ? "(" + (unread > 999 ? "999+" : unread.ToString()) + ") " : "";
        return string.IsNullOrEmpty(place) ? badge + "Postern" : badge + place + " · Postern";
    }

    /// <summary>Taskbar badge text: '' under 1, capped at 99+.</summary>
    public static string BadgeText(int unread) =>
        unread <= 0 ? "" : unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Tray tooltip: 'Postern' or 'Postern · n unread'.</summary>
    public static string TrayTooltip(int unread) =>
        unread <= 0 ? "Postern" : "Postern · " + unread + " unread";

    /// <summary>What a launch's arguments ask the app to do first.</summary>
    public sealed record LaunchRequest(
        string? Mailto,
        bool Compose,
        bool Inbox,
        bool Background)
    {
        /// <summary>
        /// True when the launch carries no intent, so the caller can fall back to a plain start.
        /// </summary>
        public bool IsEmpty => Mailto is null && !Compose && !Inbox && !Background;
    }

    /// <summary>Pull the desktop intents out of launch arguments = CommandLineToArgvW form.</summary>
    public static LaunchRequest ParseLaunch(IEnumerable<string> args)
    {
        string? mailto = null;
        bool compose = false, inbox = false, background = false;
        foreach (var raw in args)
        {
            // Some launch paths leave a wrapping quote on — '"mailto:x"' — even after the
            // command line has been split.
            var arg = raw.Trim().Trim('"');
            if (arg.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                // The first mailto wins; later ones are ignored.
                mailto ??= arg;
                continue;
            }
            if (arg.Equals("--compose", StringComparison.OrdinalIgnoreCase))
                compose = true;
            else if (arg.Equals("--inbox", StringComparison.OrdinalIgnoreCase))
                inbox = true;
            else if (arg.Equals("--background", StringComparison.OrdinalIgnoreCase))
                background = true;
        }
        return new LaunchRequest(mailto, compose, inbox, background);
    }

    /// <summary>
    /// <c>CommandLineToArgvW</c> unpacker, platform-neutral. Prefer
    /// <see cref="ParseLaunch"/> on the args .NET already split — re-joining and
    /// re-splitting drops quoted values.
    /// </summary>
    public static List<string> SplitCommandLine(string? line)
    {
        List<string> outArgs = [];
        if (string.IsNullOrEmpty(line)) return outArgs;
        var cur = new System.Text.StringBuilder();
        bool q = false, any = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\\')
            {
                int n = 0;
                // Leaves i on the first non-backslash character, which the branches below then
                // inspect.
                for (; i < line.Length && line[i] == '\\'; i++) n++;
                if (i < line.Length && line[i] == '"')
                {
                    // Backslashes before a quote are halved: 2n escape n, and an odd one escapes
                    // the quote itself. For example \\\" gives \".
                    cur.Append('\\', n / 2);
                    if (n % 2 == 1) cur.Append('"');
                    else q = !q;
                    any = true;
                }
                else
                {
                    cur.Append('\\', n);
                    // Steps back so the loop revisits the non-backslash character normally.
                    i--;
                    any = true;
                }
            }
            else if (c == '"')
            {
                q = !q;
                // Marks the argument as present, so "" still yields an empty argument.
                any = true;
            }
            else if (char.IsWhiteSpace(c) && !q)
            {
                // Runs of unquoted whitespace only end an argument if something was collected.
                if (any) outArgs.Add(cur.ToString());
                cur.Clear();
                any = false;
            }
            else
            {
                cur.Append(c);
                any = true;
            }
        }
        if (any) outArgs.Add(cur.ToString());
        return outArgs;
    }

    /// <summary>The current-user Run/registry command string.</summary>
    public static string Command(string exe, string argument) => "\"" + exe + "\" " + argument;

    // ---- Single instance ----

    /// <summary>
    /// The instance a build talks to. A dev data folder gets its OWN instance, so a dev
    /// build can run alongside the installed one without the launch being handed over.
    /// Hex-only — the name the OS builds from this has exactly one format.
    /// </summary>
    public static string InstanceKey(string? devDataFolder)
    {
        if (string.IsNullOrEmpty(devDataFolder)) return MainKey;
        // Case, outer spaces and trailing slashes are normalised, so "C:\Dev\" and "c:\dev" share
        // an instance.
        var norm = devDataFolder.Trim().TrimEnd('\\', '/').ToLowerInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(norm));
        // Six hash bytes give twelve lowercase hex characters, for example "main-0a1b2c3d4e5f".
        return MainKey + "-" + Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
    }

    private const string MainKey = "main";
}
