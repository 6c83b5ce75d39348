using System;
using System.IO;

namespace Postern.App.Services;

/// The local data folder — logs, account token, engine data dirs live under here.
public static class AppPaths
{
    /// The data folder: one app-scoped location under the user's local application data.
    public static string Root { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Postern");

    /// The data folder when running on development data, otherwise null.
    public static string? DevDataFolder => IsDevData ? Root : null;

    /// Whether the desk runs on development data.
    public static bool IsDevData { get; } = false;

    /// Where the account token lives.
    public static string Account => Path.Combine(Root, "account.json");

    /// The folder holding the desk's logs.
    public static string Logs => Path.Combine(Root, "logs");

    /// The desk's operational log.
    public static string AppLog => Path.Combine(Logs, "app.log");

    /// The engine's own log.
    public static string EngineLog => Path.Combine(Logs, "mail.log");

    /// Per-hub data dir.
    public static string EngineData(string hubId) => Path.Combine(Root, "engine", hubId);

    /// WebView2 user-data folder.
    public static string WebViewData => Path.Combine(Root, "WebView2");

    /// Local copies of attachments.
    public static string AttachmentCache => Path.Combine(Root, "attachments");

    /// Separate WebView2 user-data folder for interactive sign-in.
    public static string SignInWebViewData => Path.Combine(Root, "WebView2-signin");

    /// Where the desk spawns the engine from: next to the app exe, engine/ subfolder.
    public static string EngineBinary =>
        Path.Combine(AppContext.BaseDirectory, "engine", "postern-hub.exe");

    /// Where compose drafts are cached locally.
    public static string ComposeDrafts => Path.Combine(Root, "compose-drafts");
}
