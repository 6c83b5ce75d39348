using System.Linq;
using System.Text.RegularExpressions;

namespace Postern.Core.Auth;

/// <summary>
/// The app-window login rendezvous. The hub mints a single-use code, redirects to
/// <c>postern://auth?code=…</c>, and the desktop exchanges it (with the PKCE
/// verifier) for a client token.
/// </summary>
public static partial class AppLogin
{
    /// <summary>The registered app protocol, matched case-insensitively.
    /// <c>mailclient://</c> is the previous name and stays accepted so a sign-in opened
    /// from an older hub keeps working.</summary>
    public const string RedirectUri = "postern://auth";

    /// <summary>
    /// The hub's login URL for a PKCE challenge. Every value is URL-escaped; the state is the
    /// same one the challenge was derived from.
    /// </summary>
    public static Uri LoginUrl(Uri hub, Pkce pkce, string deviceName)
    {
        // Order is fixed so the same PKCE challenge and device always produce the same URL; every
        // value, including the redirect, is escaped below.
        var parameters = new (string Key, string Value)[]
        {
            ("redirect_uri", RedirectUri),
            ("state", pkce.State),
            ("code_challenge", pkce.Challenge),
            ("code_challenge_method", "S256"),
            ("client", "desktop"),
            ("device_name", deviceName),
        };

        // EscapeDataString escapes "://", spaces and "&", so a device name like "Ann's PC & Co"
        // cannot add or split a parameter.
        var query = string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));

        // Only scheme, host and port of the hub are kept; any path or query the caller's Uri
        // carries is dropped before "/app-login" is appended.
        return new Uri($"{hub.GetLeftPart(UriPartial.Authority)}/app-login?{query}");
    }

    /// <summary>The name the hub records for this device — visible and revocable later.</summary>
    public static string DeviceName(string machineName)
    {
        // A null, empty or all-space machine name becomes "Postern on Windows"; otherwise
        // surrounding spaces are trimmed, so " DESK " gives "Postern on DESK".
        return $"Postern on {(string.IsNullOrWhiteSpace(machineName) ? "Windows" : machineName.Trim())}";
    }

    /// <summary>
    /// Whether a URL is our redirect ("postern://auth", or the legacy
    /// "mailclient://auth" from an older hub). Only the scheme and host are checked,
    /// case-insensitively, and the host must end there, so "mailclient://oauth"
    /// and "mailclient://authority" are not our redirect.
    /// </summary>
    public static bool IsAuthRedirect(string url) => AuthRedirectRegex().IsMatch(url);

    /// <summary>Which outcome a redirect represents. The scheme/host are checked with
    /// <see cref="IsAuthRedirect"/> first, then the state, always.</summary>
    public static AuthRedirect ParseRedirect(string url, string expectedState)
    {
        // The scheme and host check runs before any query parsing, so a URL for another app yields
        // only "invalid" and is never read.
        if (!IsAuthRedirect(url))
        {
            return new AuthRedirect.Failure("invalid");
        }

        var query = QueryOf(url);

        // State first: an attacker-forged code is never shown to the caller.
        if (!query.TryGetValue("state", out var state) || state != expectedState)
        {
            return new AuthRedirect.Failure("state_mismatch");
        }

        // An empty "error" value is ignored and parsing falls through to the code check. Any error
        // other than access_denied is reported as "invalid", with the description or the raw error
        // as detail.
        if (query.TryGetValue("error", out var error) && error.Length > 0)
        {
            return new AuthRedirect.Failure(
                error == "access_denied" ? "access_denied" : "invalid",
                query.GetValueOrDefault("error_description") ?? error);
        }

        // A present but empty code counts as missing.
        if (!query.TryGetValue("code", out var code) || code.Length == 0)
        {
            return new AuthRedirect.Failure("invalid");
        }

        // A missing or malformed "edge" value decodes to null, and the login still succeeds
        // without edge headers.
        return new AuthRedirect.Success(code, EdgeHeaders.Decode(query.GetValueOrDefault("edge")));
    }

    /// <summary>Query parameters from a redirect URL; fragments (#...) are ignored.</summary>
    internal static Dictionary<string, string?> QueryOf(string url)
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        var questionMark = url.IndexOf('?');
        if (questionMark < 0)
        {
            return result;
        }

        // Everything after the first '?' is the query; a later '?' stays part of a value.
        var query = url[(questionMark + 1)..];
        var fragment = query.IndexOf('#');
        if (fragment >= 0)
        {
            query = query[..fragment];
        }

        // Empty segments such as "a=1&&b=2" are skipped. A key with no '=' maps to an empty
        // string, never to null.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so a literal plus must arrive as %2B to
            // survive.
            var key = Uri.UnescapeDataString((separator < 0 ? pair : pair[..separator]).Replace('+', ' '));
            var value = separator < 0 ? "" : Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
            // The first occurrence wins: a duplicated code or error must never
            // override the real one, whichever way a parser's last-wins cuts.
            result.TryAdd(key, value);
        }

        return result;
    }

    [GeneratedRegex(@"^(?:postern|mailclient)://auth(?:[/?#]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex AuthRedirectRegex();
}
