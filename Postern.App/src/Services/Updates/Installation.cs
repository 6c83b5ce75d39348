using System.IO;
using System.Reflection;
using System.Security;

namespace Postern.App.Services.Updates;

/// <summary>
/// Where Postern is and what version it is. The installed folder is only believed to be an
/// installation when this executable actually is there, so a stray registry value can't send
/// an update to the wrong folder.
/// </summary>
public static class Installation
{
    /// <summary>The Inno AppId, braces included — the uninstall key is this plus <c>_is1</c>.</summary>
    public const string AppId = "{C05536D6-CE25-4AFB-B64A-CD0B8292D342}";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1";

    /// <summary>The named Mutex the running app holds.</summary>
    public const string RunningMutex = "PosternAppRunning";

    /// <summary>The running version, as the compiler stamped it.</summary>
    public static string VersionText { get; } = ReadVersion();
    /// <summary>
    /// An unparsable version falls back to 0.0.0, which compares older than any release.
    /// </summary>
    public static Semver.SemVersion Version { get; } =
        Semver.SemVersion.TryParse(VersionText, out var v) ? v : Semver.SemVersion.Parse("0.0.0");

    private static string ReadVersion()
    {
        var attr = typeof(Installation).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(attr))
        {
            return typeof(Installation).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
        var plus = attr.IndexOf('+');
        // Drops the "+build" metadata the SDK appends, e.g. "1.4.2+a1b2c3" becomes "1.4.2".
        return plus < 0 ? attr : attr[..plus];
    }

    /// <summary>The folder the installer put Postern in, or null when this isn't an installed copy.</summary>
    public static string? InstalledFolder()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey);
            // A missing key, non-string value or empty string all mean not installed.
            if (key?.GetValue("InstallLocation") is not string folder || folder.Length == 0)
            {
                return null;
            }
            // Normalizing both paths makes "C:\App\" and "c:\app" compare equal.
            folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            var running = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
            return string.Equals(folder, running, StringComparison.OrdinalIgnoreCase) ? folder : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Runs the downloaded installer, quietly, and returns before it finishes.</summary>
    public static bool StartInstaller(string setup, bool relaunch)
    {
        try
        {
            var log = Path.Combine(AppPaths.Logs, "update-install.log");
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /CLOSEAPPLICATIONS /LOG=\"" + log + "\"";
            if (relaunch)
            {
                args += " /RELAUNCH=1";
            }
            // Shell execute lets the installer's own manifest raise elevation if it asks for it.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup, args)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(setup)!,
            });
            // A null process is logged with an empty pid and reported as not started.
            Log.Info($"update: installer started ({Path.GetFileName(setup)}, relaunch={relaunch}, pid {p?.Id})");
            return p is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Info("update: the installer didn't start: " + ex.Message);
            return false;
        }
    }
}
