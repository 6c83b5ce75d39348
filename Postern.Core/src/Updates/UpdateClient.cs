using System.Net;
using System.Net.Http.Headers;
using Semver;

namespace Postern.Core.Updates;

/// <summary>
/// Asks the feed what's new, and brings one file down intact.
///
/// Deliberately stateless: reading the installing-version files and the "try again later"
/// bookkeeping belong to the caller, so this stays testable. An <see cref="UpdateException"/> always
/// comes with a one-line <c>Message</c> and a <c>Detail</c> for the diagnostics file.
/// </summary>
public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly string? _publicKey;

    public UpdateClient(HttpClient http, Uri feedBase, string? publicKey = UpdateSignature.PublicKey)
    {
        _http = http;
        _publicKey = publicKey;
        FeedBase = feedBase;
    }

    public Uri FeedBase { get; }

    /// <summary>Addresses for one channel. <c>feedBase</c> ends in a slash, so these resolve under it.</summary>
    public Uri ManifestUri(string channel) => new(FeedBase, UpdateFeed.Channel(channel) + "/latest.json");
    public Uri FileUri(string channel, UpdateFile f) => new(FeedBase, UpdateFeed.Channel(channel) + "/" + f.File);

    /// <summary>Fetches and parses the channel's manifest.</summary>
    public async Task<UpdateManifest> GetManifestAsync(string channel, CancellationToken ct = default)
    {
        var uri = ManifestUri(channel);
        HttpResponseMessage res;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            // So a stale cached copy can't hide a new release from us.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (HttpRequestException e) { throw new UpdateException(offline, uri + ": " + e.Message, e); }
        // A cancelled token arrives here as a TaskCanceledException too, and that one is passed on as it is.
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw new UpdateException(timeout, uri + ": timeout", e); }
        using (res)
        {
            if (res.StatusCode == HttpStatusCode.NotFound)
                // A channel with nothing on it yet isn't an error anyone acts on.
                throw new UpdateException(channelEmpty, uri + ": 404");
            if (!res.IsSuccessStatusCode)
                throw new UpdateException(server, uri + ": HTTP " + (int)res.StatusCode);
            var json = await res.Content.ReadAsStringAsync(ct);
            if (json.Length > 1 << 20)
                throw new UpdateException(readFailed, "manifest larger than 1 MB");
            return UpdateManifest.Parse(json);
        }
    }

    /// <summary>Asks the feed for the update this platform will be offered, if there is one.</summary>
    /// <param name="staged">A version already downloaded and waiting, which a new offer is skipped against.</param>
    public async Task<UpdateOffer?> CheckAsync(SemVersion current, string channel, string target, SemVersion? staged = null, CancellationToken ct = default) =>
        UpdateRules.Decide(await GetManifestAsync(channel, ct).ConfigureAwait(false), current, channel, target, staged, _publicKey);

    /// <summary>
    /// Comes down as <c>&lt;name&gt;.part</c> and is hashed before it's moved into place: the
    /// manifest is what the files are promised to be. A complete, correct copy already on disk is
    /// returned without touching the network.
    /// </summary>
    /// <param name="progress">Reports 0..1 at most ~100 times over the whole file.</param>
    /// <returns>The finished file's path.</returns>
    public async Task<string> DownloadAsync(UpdateOffer offer, string folder, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var f = offer.File;
        // Checked again here, because an offer can be built or kept without going through Decide.
        UpdateRules.Verify(f, _publicKey);
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, f.Name);
        // The same version comes back after a restart or a fresh check: no second copy of 100 MB.
        // If what's there isn't what the manifest says, it's deleted and downloaded again.
        if (File.Exists(target))
        {
            if (await UpdateRules.MatchesAsync(target, f, ct).ConfigureAwait(false)) return target;
            File.Delete(target);
        }

        var part = target + ".part";
        // A leftover .part from an earlier attempt is where the download resumes.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // More than announced can only be corruption; asking to continue from there asks the server to fail.
        if (have > f.Size) { File.Delete(part); have = 0; }

        var uri = FileUri(offer.Channel, f);
        var overflow = false;
        try
        {
            // A .part that's already complete needs no request: it's only checked below.
            if (have < f.Size)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                // No Range on a first attempt, so a server that rejected the header outright isn't blamed.
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // 416 means our offset is past the server's end of file; the .part is dropped so
                // the next attempt starts from zero.
                if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // Ours and the server's don't agree: start clean rather than fail with the same request on repeat.
                    File.Delete(part);
                    throw new UpdateException(partial, uri + ": 416 at " + have);
                }
                if (!res.IsSuccessStatusCode)
                    throw new UpdateException(failed, uri + ": HTTP " + (int)res.StatusCode);
                // Only a 206 continues the .part; anything else starts it over.
                var append = have > 0 && res.StatusCode == HttpStatusCode.PartialContent;
                // Resetting have keeps progress and the overflow check counting from zero when the
                // server ignores the range and FileMode.Create truncates the .part.
                if (!append) have = 0; // a 200 to a range request means one whole copy is coming
                await using var input = await res.Content.ReadAsStreamAsync(ct);
                await using (var output = new FileStream(part,
                    append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
                {
                    var buf = new byte[1 << 16];
                    // Starting at -1 lets the first chunk report even if it is under 1%.
                    double lastReport = -1;
                    for (int n; (n = await input.ReadAsync(buf, ct)) > 0;)
                    {
                        have += n;
                        // More than announced is not a download going well: stop rather than fill the disk.
                        if (have > f.Size) { overflow = true; throw new UpdateException(tooBig, uri + ": more than " + f.Size + " bytes"); }
                        await output.WriteAsync(buf.AsMemory(0, n), ct);
                        var p = (double)have / f.Size;
                        // Reports only after each 1% step and once at exactly 1.0, so a 100 MB
                        // file gives about 100 calls, not one per 64 KB read.
                        if (p - lastReport >= 0.01 || have == f.Size) { lastReport = p; progress?.Report(p); }
                    }
                }
            }
        }
        catch (HttpRequestException e) { throw new UpdateException(stopped, uri + ": " + e.Message, e); }
        catch (IOException e) when (e is not FileNotFoundException) { throw new UpdateException(stopped, uri + ": " + e.Message, e); }
        // An overflow leaves nothing worth continuing from.
        catch (UpdateException) when (overflow) { TryDelete(part); throw; }

        // Measured after the file has been closed.
        var size = new FileInfo(part).Length;
        // A server that closes early without an error arrives here short; the length is measured
        // after the stream has closed.
        if (size != f.Size)
        {
            // Short stays on disk to continue from; long can only be wrong and is not continued from.
            if (size > f.Size) File.Delete(part);
            throw new UpdateException(partial, f.Name + ": " + size + " of " + f.Size + " bytes");
        }
        // Hashing the whole .part also covers bytes appended from an earlier attempt, so a
        // mixed-up resume is caught here.
        var hash = await UpdateRules.Sha512Async(part, ct).ConfigureAwait(false);
        if (!string.Equals(hash, f.Sha512, StringComparison.Ordinal))
        {
            // Right size, wrong contents: never valid to continue from, so it goes.
            File.Delete(part);
            throw new UpdateException(corrupt, f.Name + ": sha512 " + hash + " != " + f.Sha512);
        }
        // Moved only after the hash matches, so target never holds a partial or wrong file;
        // overwrite covers a copy that appeared since the check above.
        File.Move(part, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Best effort inside a catch, so the overflow exception is rethrown even if the delete fails.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
    }

    // Fixed, user-facing English.
    private const string tooBig = "The download was larger than announced, so Postern deleted it.";
    private const string channelEmpty = "There's no update information for this channel yet.";
    private const string server = "The update server had a problem. Postern will try again later.";
    private const string offline = "Postern couldn't reach the update server.";
    private const string timeout = "The update server didn't answer in time.";
    private const string readFailed = "The update information couldn't be read.";
    private const string partial = "The download didn't finish. Postern will try again later.";
    private const string corrupt = "The downloaded update didn't match its signature, so Postern deleted it.";
    private const string failed = "The update couldn't be downloaded. Postern will try again later.";
    private const string stopped = "The download stopped. Postern will continue it later.";
}
