using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Postern.Core.Auth;

/// <summary>
/// Normalises what the user types, and names a hub's credential file. Only http(s)
/// origins: no scheme defaults to https, anything else is refused.
/// </summary>
public static class HubAddress
{
    /// <summary>The address as an origin (scheme://host[:port], no path), or null.</summary>
    public static Uri? Normalize(string? input)
    {
        var text = (input ?? "").Trim();
        // Inner whitespace is refused rather than stripped, so "hub .example.com" fails.
        if (text.Length == 0 || text.Any(char.IsWhiteSpace))
        {
            return null;
        }

        // "hub.example.com" → https. Anything with a scheme must be http or https.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return null;
        }
        // Addresses with user:password@ are refused, so credentials are never stored as part of an
        // origin.
        if (string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>The origin string without a trailing slash: "https://hub.example.com".</summary>
    public static string Origin(Uri hub) => hub.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// The file a hub's credentials live under: host plus a hash of the origin, so two
    /// hubs never share a file and a port change is a different hub.
    /// </summary>
    public static string IdFor(Uri hub)
    {
        var origin = Origin(hub);
        // For example, host "hub.example.com" on port 8443 gives "hub.example.com-8443".
        var readable = hub.Host + (hub.IsDefaultPort ? "" : "-" + hub.Port);
        // Any character outside letters, digits, '.' and '-' becomes '_', so the result is safe as
        // a file name.
        readable = Regex.Replace(readable, "[^a-zA-Z0-9.-]", "_");
        if (readable.Length > 60)
        {
            readable = readable[..60];
        }

        // The first 8 hex characters of SHA-256 over the lowercased origin. This keeps names apart
        // even after truncation to 60 characters or '_' replacement.
        var hash = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(origin.ToLowerInvariant()))).AsSpan(0, 8).ToString();

        return readable + "-" + hash;
    }
}
