using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using Postern.Core.Desktop;

namespace Postern.App.Services.Desktop;

/// <summary>Everything the desktop OS needs an app to declare: the mailto handler and
/// run-at-sign-in. On a development data path the writes are skipped, so a dev build can
/// never steal the shared mailto association or a shipped copy's sign-in entry — except
/// under the test scope, which registers a separate parallel install whose values live
/// under their own name (Postern.Test), leaving the real Postern values untouched.
/// HKCU only, like the installers.
/// </summary>
public static class Registration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>When set, the same shape is written under a parallel test name instead of
    /// being skipped on a development data path.</summary>
    public static bool TestScope { get; set; } = false;

    /// <summary>The registry root name.</summary>
    public static string AppName => TestScope
        ? "Postern.Test"
        : "Postern";

    /// <summary>The mailto handler's progid shares the root.</summary>
    public static string ProgId => AppName + ".mailto";

    static string CapabilitiesKey => @"Software\" + AppName + @"\Capabilities";

    /// <summary>
    /// On a development data path writes happen only under the test scope, and that scope writes
    /// under Postern.Test.
    /// </summary>
    public static bool Allowed => !AppPaths.IsDevData || TestScope;

    /// <summary>
    /// Falls back to the app folder when the process path is unavailable; this path is written into
    /// the handler command and compared by OpenAtLogin.
    /// </summary>
    internal static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Postern.exe");

    /// <summary>Publish Postern as a mailto: handler under HKCU: the handler class with its
    /// open command, and the application capabilities so it appears in the OS chooser.</summary>
    public static void RegisterMailto()
    {
        if (!Allowed)
        {
            Log.Info("registration: skipped (test data folder)");
            return;
        }
        try
        {
            var exe = Exe;
            int writes = 0;
            // Each Set returns 1 only for a real change, so the total tells apart a first
            // registration from a run where everything was already current.
            writes += Set(@"Software\Classes\" + ProgId, "", "Postern mail link");
            // An empty "URL Protocol" value is what marks this class as a URL scheme handler.
            writes += Set(@"Software\Classes\" + ProgId, "URL Protocol", "");
            writes += Set(@"Software\Classes\" + ProgId + @"\DefaultIcon", "", "\"" + exe + "\",0");
            writes += Set(@"Software\Classes\" + ProgId + @"\shell\open\command", "", DesktopRules.Command(exe, "\"%1\""));
            writes += Set(CapabilitiesKey, "ApplicationName", "Postern");
            writes += Set(CapabilitiesKey, "ApplicationDescription", "Mail for all your mailboxes, kept on your own Hub.");
            writes += Set(CapabilitiesKey, "ApplicationIcon", "\"" + exe + "\",0");
            writes += Set(CapabilitiesKey + @"\URLAssociations", "mailto", ProgId);
            // This entry points the OS at the capabilities key, which is what lists the app as a
            // mailto choice.
            writes += Set(@"Software\RegisteredApplications", AppName, CapabilitiesKey);
            Log.Info(writes > 0
                ? $"registration: mailto handler {ProgId} registered ({writes} values written)"
                : "registration: mailto handler up to date");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
        { Log.Info("registration: " + e.Message); }
    }

    /// <summary>Writes one string value; 1 if it actually changed anything, else 0.</summary>
    static int Set(string key, string name, string value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key);
        var cur = k.GetValue(name) as string;
        // A value with the same text but a different kind, for example an expandable string, is
        // rewritten as a plain string.
        if (cur != null && cur == value && k.GetValueKind(name) == RegistryValueKind.String)
            return 0;
        k.SetValue(name, value, RegistryValueKind.String);
        return 1;
    }

    /// <summary>Remove what Postern registered (uninstall, or tests).</summary>
    public static void UnregisterAll()
    {
        // Notification cleanup is best effort and must not stop the registry cleanup after it.
        try { AppNotificationManager.Default.UnregisterAll(); } catch (Exception) { }
        if (!Allowed)
            return;
        try
        {
            var hkcu = Registry.CurrentUser;
            hkcu.DeleteSubKeyTree(@"Software\Classes\" + ProgId, throwOnMissingSubKey: false);
            hkcu.DeleteSubKeyTree(@"Software\" + AppName, throwOnMissingSubKey: false);
            using var ra = hkcu.OpenSubKey(@"Software\RegisteredApplications", true);
            ra?.DeleteValue(AppName, false);
            using var run = hkcu.OpenSubKey(RunKey, true);
            run?.DeleteValue(AppName, false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
        { }
    }

    /// <summary>Whether Postern starts at sign-in. A missing Run key or value reads false.</summary>
    public static bool OpenAtLogin
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                // The entry counts as on only when it names this executable, so an entry left by a
                // copy at another path reads false.
                return k?.GetValue(AppName) is string v && v.Contains(Exe, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
            { return false; }
        }
    }

    /// <summary>Add or remove the run-at-sign-in entry. The entry passes --background
    /// so a login start lands in the tray without taking the screen.</summary>
    public static bool SetOpenAtLogin(bool on)
    {
        // Returns false when writes are not allowed, so the caller can tell that nothing changed.
        if (!Allowed)
            return false;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                k.SetValue(AppName, DesktopRules.Command(Exe, "--background"), RegistryValueKind.String);
            else
                k.DeleteValue(AppName, false);
            Log.Info($"registration: open at sign-in {(on ? "on" : "off")} ({AppName})");
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
        { Log.Info("registration: run entry: " + e.Message); return false; }
    }
}
