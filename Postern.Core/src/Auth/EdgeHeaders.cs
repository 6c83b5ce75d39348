/*
 * Validates header sets produced by the hub edge, decodes them from the redirect's "edge"
 * parameter, and decides which requests may carry them. Decode unpacks base64url JSON and passes
 * the dictionary through Usable, which returns a copy only when IsValid accepts it and it is
 * non-empty. For then releases the headers only to an https hub on a request with that hub's exact
 * authority.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using Postern.Core.Json;

namespace Postern.Core.Auth;

/// <summary>
/// Validation and use of client proof headers created by the Hub edge. The
/// desktop carries these values unchanged to the same Hub origin; it never
/// creates credentials or adds them to third-party URLs.
/// </summary>
public static partial class EdgeHeaders
{
    /// <summary>
    /// Matched case-insensitively; IsValid also rejects any name starting with "sec-" or "proxy-".
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization",
        "cookie",
        "host",
        "x-mc-client",
        "content-type",
        "content-length",
        "connection",
        "upgrade",
        "transfer-encoding",
        "te",
        "origin",
        "user-agent",
        "accept",
    };

    public static bool IsValid(IReadOnlyDictionary<string, string>? headers)
    {
        // At most four headers. An empty dictionary passes the loop below, so Usable adds its own
        // non-empty check.
        if (headers is null || headers.Count > 4)
        {
            return false;
        }

        foreach (var (name, value) in headers)
        {
            // Names must be 1–64 ASCII letters, digits or hyphens. Values must be 1–1024 printable
            // ASCII characters (0x20–0x7E), which excludes CR and LF.
            if (!HeaderName().IsMatch(name) ||
                Reserved.Contains(name) ||
                name.StartsWith("sec-", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("proxy-", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(value) ||
                value.Length > 1024 ||
                !HeaderValue().IsMatch(value))
            {
                return false;
            }
        }

        return true;
    }

    public static Dictionary<string, string>? Usable(IReadOnlyDictionary<string, string>? headers) =>
        IsValid(headers) && headers!.Count > 0 ? new Dictionary<string, string>(headers) : null;

    public static Dictionary<string, string>? Decode(string? value)
    {
        // Trailing '=' is dropped so padded and unpadded input behave alike; padding is restored
        // below.
        var trimmed = (value ?? "").Trim().TrimEnd('=');
        if (trimmed.Length == 0 || !Base64UrlChars().IsMatch(trimmed))
        {
            return null;
        }

        try
        {
            var base64 = trimmed.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of four: 6 characters gain two '=' and 8 gain none.
            // Five characters become "xxxxx===", which FromBase64String rejects with
            // FormatException.
            base64 += new string('=', (4 - base64.Length % 4) % 4);
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            // JSON that is not an object of string values throws JsonException, and a literal null
            // yields null, which Usable turns into null.
            return Usable(JsonSerializer.Deserialize(json, PosternJsonContext.Default.DictionaryStringString));
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Only the edge's exact Hub origin may receive the proof.</summary>
    public static IReadOnlyDictionary<string, string>? For(
        Uri request,
        Uri hub,
        IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is null || headers.Count == 0)
        {
            return null;
        }

        // The request may be https or wss, but the hub itself must be https, so an http hub never
        // receives edge headers.
        if (hub.Scheme != "https" ||
            (request.Scheme != "https" && request.Scheme != "wss") ||
            !string.Equals(request.Authority, hub.Authority, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return headers;
    }

    [GeneratedRegex("^[A-Za-z0-9-]{1,64}$")]
    private static partial Regex HeaderName();

    [GeneratedRegex("^[\\x20-\\x7e]+$")]
    private static partial Regex HeaderValue();

    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex Base64UrlChars();
}
