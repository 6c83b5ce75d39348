using System.Security.Cryptography;
using Semver;

namespace Postern.Core.Updates;

// The rules Postern applies to someone else's offer. Kept apart from UpdateClient, which only
// moves bytes, so they can be tested without a server.
public static class UpdateRules
{
    /// <summary>What, if anything, Postern should be offered.</summary>
    /// <param name="m">The manifest for the chosen channel.</param>
    /// <param name="current">The version that's actually running.</param>
    /// <param name="channel">The update channel, such as "beta" or "stable".</param>
    /// <param name="target">The download target Postern was published for, <c>os-arch</c>.</param>
    /// <param name="staged">A version already downloaded and waiting restart, if there is one.</param>
    /// <returns>The offer, or null when there's nothing to install.</returns>
    public static UpdateOffer? Decide(UpdateManifest m, SemVersion current, string channel, string target, SemVersion? staged = null, string? publicKey = UpdateSignature.PublicKey)
    {
        // Normalized first, so the "beta" comparison below and the channel stored in the offer
        // match the feed's folder name.
        channel = UpdateFeed.Channel(channel);
        // Stable never offers a beta, even one with a higher number.
        if (m.Version.IsPrerelease && channel != "beta") return null;
        // Equal is not newer: reinstalling the running version is never offered.
        if (m.Version.ComparePrecedenceTo(current) <= 0) return null;
        // Already downloaded: nothing is gained by doing it again.
        if (staged is not null && m.Version.ComparePrecedenceTo(staged) <= 0) return null;
        // A target the manifest doesn't list, or one Parse dropped as malformed, means no offer
        // for this platform rather than an error.
        if (!m.Files.TryGetValue(target, out var f)) return null;
        // Checked before an offer exists, so a caller never sees an unsigned file; a bad signature
        // throws instead of returning null.
        Verify(f, publicKey);
        return new UpdateOffer(m.Version, channel, f, m.Notes, m.Date);
    }

    /// <summary>Checks the manifest's signature of the file.</summary>
    /// <remarks>
    /// The name and the sha512 are what's signed, and only those. The size is read from the same
    /// unsigned manifest as the hash, so it's doing no work for security; it's here to stop the
    /// download before hashing a file that's already too big, and the sha512 then rejects anything
    /// that is.
    /// </remarks>
    /// <exception cref="UpdateException">There's nothing to run: not signed, or not signed by Postern.</exception>
    public static void Verify(UpdateFile f, string? publicKey = UpdateSignature.PublicKey)
    {
        // A missing signature is a refusal, not an invitation to check the hash alone: against a
        // manifest (or an origin) that's been edited, that would install whatever it pointed at.
        if (string.IsNullOrEmpty(f.Sig))
            throw new UpdateException("The update isn't signed, so Postern didn't download it.",
                f.Name + ": no signature in the manifest");
        if (!UpdateSignature.Verify(f, publicKey))
            throw new UpdateException("The update isn't signed by Postern, so it wasn't downloaded.",
                f.Name + ": signature does not verify");
    }

    /// <summary>Hashes a file the way the feed does: SHA-512, as base64.</summary>
    public static async Task<string> Sha512Async(string path, CancellationToken ct = default)
    {
        // FileShare.Read lets another reader open the file while it's being hashed.
        await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        return Convert.ToBase64String(await SHA512.HashDataAsync(s, ct).ConfigureAwait(false));
    }

    /// <summary>Whether a file on disk is already the one the manifest describes.</summary>
    public static async Task<bool> MatchesAsync(string path, UpdateFile f, CancellationToken ct = default)
    {
        var info = new FileInfo(path);
        // The size check is cheap and rules out most mismatches before reading the whole file to
        // hash it.
        if (!info.Exists || info.Length != f.Size) return false;
        // Ordinal because base64 is case-sensitive; the manifest's value was trimmed when parsed.
        return string.Equals(await Sha512Async(path, ct).ConfigureAwait(false), f.Sha512, StringComparison.Ordinal);
    }
}
