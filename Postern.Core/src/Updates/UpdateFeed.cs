using System.Runtime.InteropServices;

namespace Postern.Core.Updates;

/// <summary>Where the update feed is, and the names of its folders.</summary>
public static class UpdateFeed
{
    /// <summary>The feed folder for a channel: "beta" when asked for, "stable" otherwise.</summary>
    public static string Channel(string? channel) =>
        string.Equals(channel?.Trim(), "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";

    /// <summary>
    /// The feed's base address from POSTERN_UPDATE_FEED, ending in a slash so the channel folders
    /// resolve under it; null when it is unset or not an http(s) address.
    /// </summary>
    public static Uri? Base(string? env)
    {
        if (string.IsNullOrWhiteSpace(env)
            || !Uri.TryCreate(env.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>The feed's download target for Windows on this architecture, such as "win-x64".</summary>
    public static string WindowsTarget(Architecture arch) => "win-" + arch.ToString().ToLowerInvariant();
}
