using System.Globalization;
using System.Text.Json;
using Semver;

namespace Postern.Core.Updates;

/// <summary>
/// The feed's manifest, as Postern reads it. One schema is read:
/// an unknown <c>schema</c> is refused outright rather than guessed at, because it decides what
/// gets executed. Unknown fields beside it are ignored, so the feed can grow without breaking this.
/// </summary>
/// <remarks>
/// <para>Names on the wire are snake_case, per the feed:</para>
/// <code>
/// {
///   "schema":  1,
///   "version": "0.3.1",                 SemVer 2.0.0, no leading "v"
///   "date":    "2026-05-28T15:22:00Z",  only ever shown to the person
///   "notes":   "…",
///   "files": { "win-x64":   { "file": "…-win-x64.exe", "size": 107274348, "sha512": "…", "sig": "…" }, … }
/// }
/// </code>
/// <para>
/// <c>file</c> is relative to <c>&lt;feed-base&gt;/&lt;channel&gt;/</c>, which is what the manifest
/// is addressed from. <c>sig</c> may be missing from the manifest, but a file without one is never downloaded.
/// </para>
/// </remarks>
public sealed record UpdateManifest(
    SemVersion Version,
    DateTimeOffset? Date,
    string? Notes,
    IReadOnlyDictionary<string, UpdateFile> Files)
{
    /// <summary>The one schema Postern reads. Anything else is refused, never guessed at.</summary>
    public const int Schema = 1;

    private const string parseFail = "The update information couldn't be read.";
    private const string needNewer = "This version of Postern can't read the new update information. Download Postern again from the website.";

    /// <exception cref="UpdateException">Not something this version of Postern can read.</exception>
    public static UpdateManifest Parse(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { throw new UpdateException(parseFail, e.Message); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new UpdateException(parseFail, "not an object");

            // TryGetInt32 refuses 1.0 or a huge number, so those count as no schema rather than as
            // some other revision.
            if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var rev))
                throw new UpdateException(parseFail, "no schema");
            // A well-formed but different schema gets its own message: the installed app is too
            // old, and retrying won't help.
            if (rev != Schema)
                throw new UpdateException(needNewer, "schema " + rev);

            var v = Str(root, "version");
            if (v is null || !SemVersion.TryParse(v, out var version))
                throw new UpdateException(parseFail, "no valid version");

            DateTimeOffset? date = null;
            // A date with no offset is read as UTC; an unparseable one is dropped, because the
            // date is only shown.
            if (Str(root, "date") is { } d && DateTimeOffset.TryParse(d, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var dt)) date = dt;

            // Extensible by target: "linux-arm64" etc. are just more keys in the same object.
            var files = new Dictionary<string, UpdateFile>(StringComparer.Ordinal);
            // Files missing or not an object gives an empty map, and Decide then offers nothing.
            if (root.TryGetProperty("files", out var fs) && fs.ValueKind == JsonValueKind.Object)
                foreach (var prop in fs.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                    var e = prop.Value;
                    var file = Str(e, "file");
                    // A name that wandered off the feed, or a size that isn't a size, kills only this
                    // target, not the whole release.
                    if (file is null || !SafePath(file)) continue;
                    // Zero or negative sizes are refused: the download loop divides by Size for
                    // progress and compares against it.
                    if (!e.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out var bytes) || bytes <= 0) continue;
                    var sha = Str(e, "sha512");
                    // 64 bytes is the SHA-512 length, so a truncated or other hash drops the
                    // target here.
                    if (sha is null || !IsBase64(sha, 64)) continue;
                    var sig = Str(e, "sig");
                    // A bad signature is kept as "" rather than dropping the target, so Verify
                    // later refuses it with the "not signed" message.
                    files[prop.Name] = new UpdateFile(file, bytes, sha.Trim(), sig is not null && IsBase64(sig, 64) ? sig.Trim() : "");
                }

            return new UpdateManifest(version, date, Str(root, "notes"), files);
        }
    }

    // One value or none: a missing, empty or non-string value is skipped, not fatal, so a feed that grows fails only the thing it changed.
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// A file name that can't walk off the feed: no absolute path, no <c>\</c> (a second way to
    /// write a separator) or <c>:</c> (a drive), no empty, <c>.</c> or <c>..</c> part, and nothing
    /// but letters, digits and <c>+-._</c>.
    /// </summary>
    internal static bool SafePath(string file)
    {
        // Length is capped at 300 characters; together with the rule that every part needs a
        // non-dot character this keeps names simple and bounded.
        if (file.StartsWith('/') || file.Contains('\\') || file.Contains(':') || file.Length > 300) return false;
        foreach (var part in file.Split('/'))
        {
            // An empty part rejects "a//b" and a trailing slash, so Name is never empty.
            if (part.Length == 0 || part == "." || part == "..") return false;
            foreach (var c in part)
                if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.' or '_'))
                    return false;
        }
        return true;
    }

    // Base64 that decodes to exactly the given number of bytes, no fewer and no more.
    private static bool IsBase64(string s, int bytes) =>
        Convert.TryFromBase64String(s.Trim(), new byte[bytes + 3], out var n) && n == bytes;
}
