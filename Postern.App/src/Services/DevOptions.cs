namespace Postern.App.Services;

/// <summary>
/// Command-line options for development and verification. This build takes none.
/// </summary>
/// <param name="Hub">Hub address, used when there is no stored link yet.</param>
/// <param name="TokenFile">Session token file, used when there is no stored link.</param>
/// <param name="SmokeSeconds">
/// Close the window again after this many seconds, for the on-device verifier.
/// </param>
/// <param name="Open">Screen to show at startup instead of the mail: one of the navigation screens (e.g. inbox).</param>
/// <param name="Theme">Colour mode to use instead of the system's: light or dark.</param>
public sealed record DevOptions(
    Uri? Hub,
    string? TokenFile,
    int SmokeSeconds,
    string? Open = null,
    string? Theme = null
)
{
    /// <summary>
    /// No hub, no token file and zero seconds, so IsSmoke is false.
    /// </summary>
    public static DevOptions None { get; } = new(null, null, 0);

    /// <summary>Hubs being smoke-tested, with the account status each returns (dev only).</summary>
    public static Dictionary<string, (string Status, double RetryAfter)> MailboxStatus { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the engine is taken from instead of its installed place, for the verifier.</summary>
    public static string? EngineFile { get; private set; }

    /// <summary>A rule asked about by a verification run. Never set in normal use.</summary>
    public static int? RuleAttention { get; private set; }

    /// <summary>Device capabilities that are not shown to the user, for the verifier.</summary>
    public static IReadOnlySet<string> ExtraCapabilities => Extra;
    /// <summary>
    /// Nothing in this file adds to the set, so it stays empty.
    /// </summary>
    private static readonly HashSet<string> Extra = [];

    /// <summary>
    /// Zero or a negative number of seconds means no timed close.
    /// </summary>
    public bool IsSmoke => SmokeSeconds > 0;

    public static DevOptions Parse(string[] args)
    {
        // Every argument is ignored, so every run gets the same empty options.
        return None;
    }
}
