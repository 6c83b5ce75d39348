using System.Text.Json;
using System.Text.RegularExpressions;
using Postern.Core.Json;

namespace Postern.Core.Engine;

/// <summary>
/// What the engine announces on stdout: either it is ready and bound to a loopback port, or it
/// stopped because the hub signed this computer out. Only a line starting with '{' is a control
/// line; the rest is human log and is relayed, never parsed.
/// </summary>
public static partial class EngineProtocol
{
    /// <summary>
    /// Exit status the engine uses when the hub signed it out. Kept in step with the
    /// runtime exit contract; the supervisor stops rather than restarting.
    /// </summary>
    public const int ExitSignedOut = 3;

    /// <summary>
    /// Exit status the engine uses when another instance already owns its data folder. Restarting
    /// on that would only loop, so the supervisor gives up instead.
    /// </summary>
    public const int ExitDataDirInUse = 4;

    /// <summary>Environment contract the shell gives the engine, which owns process wiring.</summary>
    public const string TokenEnv = "POSTERN_HUB_TOKEN";

    public const string EdgeEnv = "POSTERN_HUB_EDGE_HEADERS";

    static readonly string[] LegacyEnv = ["MC_HUB_EDGE_HEADERS", "MC_HUB_TOKEN"];

    /// <summary>
    /// Reads one stdout line. A malformed control line returns null (relayed as log text instead):
    /// a human log line that merely starts with '{' never raises.
    /// </summary>
    public static EngineEvent? ParseLine(string line)
    {
        // Surrounding whitespace is dropped first, so a control line indented or padded by the
        // engine still counts as one.
        string text = line.Trim();
        if (!text.StartsWith('{'))
        {
            return null;
        }

        EngineReadyLine? wire;
        try
        {
            // A line that starts with '{' but is not valid JSON throws here, and that is turned
            // into null so it is relayed as log text.
            wire = JsonSerializer.Deserialize(text, PosternJsonContext.Default.EngineReadyLine);
        }
        catch (JsonException)
        {
            return null;
        }

        if (wire is null)
        {
            return null;
        }

        // A signed-out line needs no url or token, so it is checked before the ready fields are
        // required.
        if (wire.Event == "signedOut")
        {
            return new EngineEvent.SignedOut();
        }
        if (wire.Event != "ready" || string.IsNullOrEmpty(wire.Url) || string.IsNullOrEmpty(wire.Token))
        {
            return null;
        }
        if (!Uri.TryCreate(wire.Url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Uri.Host keeps the brackets around an IPv6 literal, so they are stripped before
        // comparing with "::1".
        var host = uri.Host.Trim('[', ']');
        var loopback = uri.Scheme == Uri.UriSchemeHttp
            && (host == "127.0.0.1" || host == "localhost" || host == "::1");
        // Only plain http to a loopback host with an explicit port is accepted. With a default
        // port the engine has not said which port it bound.
        if (!loopback || uri.IsDefaultPort)
        {
            return null;
        }
        return new EngineEvent.Ready(new Uri(uri.GetLeftPart(UriPartial.Authority)), wire.Token);
    }

    /// <summary>Masks the token field of a line before it reaches a sink.</summary>
    public static string Redact(string line) =>
        TokenField().Replace(line, "\"token\":\"<redacted>\"");

    /// <summary>
    /// Matches "token":"..." with any spacing around the colon. The value stops at the first quote,
    /// so an escaped quote inside it ends the match early.
    /// </summary>
    [GeneratedRegex(@"""token""\s*:\s*""[^""]*""")]
    private static partial Regex TokenField();

    /// <summary>Command line, never a shell string: the hub origin is user text.</summary>
    public static IReadOnlyList<string> Arguments(string hubOrigin, string dataDir, int port) =>
        ["engine", "--hub", hubOrigin, "--data-dir", dataDir, "--listen", "127.0.0.1:" + port];

    /// <summary>Environment for the child: the Hub token crosses only this way, never the command line.</summary>
    public static Dictionary<string, string?> Environment(
        IReadOnlyDictionary<string, string?> inherited,
        string? hubToken,
        IReadOnlyDictionary<string, string>? edgeHeaders)
    {
        // Keys compare case-insensitively, so an inherited variable that differs only in case is
        // replaced, not duplicated.
        var env = new Dictionary<string, string?>(inherited, StringComparer.OrdinalIgnoreCase)
        {
            [TokenEnv] = hubToken,
            ["POSTERN_LOG_FORMAT"] = "json",
        };
        // Any inherited value is removed first, so the child only sees edge headers that come from
        // the options.
        env.Remove(EdgeEnv);
        foreach (var name in LegacyEnv)
        {
            env.Remove(name);
        }
        var usable = Auth.EdgeHeaders.Usable(edgeHeaders);
        if (usable is not null)
        {
            // The variable is set only when Usable returns headers, so an empty or unusable set
            // leaves it absent.
            env[EdgeEnv] = JsonSerializer.Serialize(usable, PosternJsonContext.Default.DictionaryStringString);
        }
        return env;
    }

    /// <summary>
    /// Delay before restart attempt n (0-based), exponential with a cap so a fast crash
    /// loop cannot spin while an occasional crash recovers quickly.
    /// </summary>
    public static TimeSpan RestartDelay(int attempt, TimeSpan baseDelay, TimeSpan max)
    {
        // The exponent is clamped to 0..30 so a negative or huge attempt cannot underflow or
        // overflow. With base 1 s: attempt 0 waits 1 s, 1 waits 2 s, 3 waits 8 s, and 5 reaches
        // the 30 s cap.
        var ms = baseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, Math.Min(attempt, 30)));
        return TimeSpan.FromMilliseconds(Math.Min(max.TotalMilliseconds, ms));
    }

    /// <summary>
    /// This matches the bind error text from several platforms, because the engine reports a taken
    /// port only as log text.
    /// </summary>
    internal static bool IsAddressInUse(IEnumerable<string> lines) =>
        lines.Any(l => l.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
                       || l.Contains("EADDRINUSE", StringComparison.OrdinalIgnoreCase)
                       || l.Contains("Only one usage of each socket address", StringComparison.OrdinalIgnoreCase));
}
