namespace Postern.App.Services;

/// <summary>
/// What a page reaches in the app without holding its window: the main window sets each of these
/// when it starts.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// The main window's way back to signing in (after a sign-out, or to reconnect a session the
    /// Hub no longer accepts). Until the main window sets it, a call only notes that nothing
    /// answered.
    /// </summary>
    public static Action ShowSignIn { get; set; } = () => Log.Warn("sign-in: no main window to show it");
}
