/*
 * Tests the update path. UpdateManifest parses a channel's manifest, and UpdateRules.Decide picks
 * an offer for the current version, channel and platform and checks its Ed25519 signature.
 * UpdateClient fetches the manifest and downloads the file, keeping it only when its SHA-512
 * matches. A signer generated for each run signs test manifests, and its public key is passed in
 * as the trusted key.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Postern.Core.Updates;
using Semver;

namespace Postern.Core.Tests;

public class UpdateTests
{
    /// <summary>A release signer made for the test: its public key and a way to sign a file's name and hash.</summary>
    sealed class Signer
    {
        readonly Ed25519PrivateKeyParameters _key;
        public Signer()
        {
            var gen = new Ed25519KeyPairGenerator();
            // A new random key each run, so no fixed key material sits in the tests.
            gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            _key = (Ed25519PrivateKeyParameters)pair.Private;
            PublicKey = Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
        }
        public string PublicKey { get; }
        public string Sign(string name, string sha)
        {
            var s = new Ed25519Signer();
            s.Init(true, _key);
            // Signs the bytes built by UpdateSignature.Message, so this signer and the app's
            // verifier agree on exactly what is covered.
            var data = UpdateSignature.Message(name, sha);
            s.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }
    }

    static readonly Signer Key = new();
    static readonly byte[] Bytes = [1, 2, 3, 4, 5];
    /// <summary>
    /// Base64 SHA-512 of the five-byte payload, which downloads are checked against.
    /// </summary>
    static readonly string Sha = Convert.ToBase64String(SHA512.HashData(Bytes));

    /// <summary>
    /// Triple-brace interpolation keeps single braces literal JSON. The unknown later field must be
    /// ignored, extra appends more targets, and sig defaults to a valid signature over the file's
    /// base name.
    /// </summary>
    static string Manifest(string version = "0.3.1", string? sig = null, string extra = "") => $$$"""
        {"schema":1,"version":"{{{version}}}","date":"2026-05-28T15:22:00","notes":"Fixes","later":{"x":1},"files":{
          "win-x64":{"file":"0.3.1/postern-win-x64.exe","size":5,"sha512":"{{{Sha}}}","sig":"{{{sig ?? Key.Sign("postern-win-x64.exe", Sha)}}}"}{{{extra}}}}}
        """;

    /// <summary>
    /// Parses and decides in one step, with the test key as the trusted key. Staged is a version
    /// already downloaded.
    /// </summary>
    static UpdateOffer? Decide(string manifest, string current, string channel = "stable", string? staged = null, string target = "win-x64") =>
        UpdateRules.Decide(UpdateManifest.Parse(manifest), SemVersion.Parse(current), channel, target,
            staged is null ? null : SemVersion.Parse(staged), Key.PublicKey);

    [Fact]
    public void A_signed_newer_release_is_offered_for_this_platform()
    {
        // The offer holds the channel trimmed and lower-cased, and only the base name of the
        // manifest's file path.
        var offer = Decide(Manifest(), "0.3.0", " BETA ")!;

        Assert.Equal(("0.3.1", "beta", "postern-win-x64.exe", 5L), (offer.Version.ToString(), offer.Channel, offer.File.Name, offer.File.Size));
        // A date without an offset is read as UTC.
        Assert.Equal(new DateTimeOffset(2026, 5, 28, 15, 22, 0, TimeSpan.Zero), offer.Date);
        Assert.Equal("Fixes", offer.Notes);
    }

    [Theory]
    [InlineData("0.4.0-beta.1", "0.3.0", "stable", null, "win-x64", false)]
    [InlineData("0.4.0-beta.1", "0.3.0", "beta", null, "win-x64", true)]
    [InlineData("0.3.1", "0.3.1+build.7", "stable", null, "win-x64", false)]
    [InlineData("0.3.1", "0.3.0", "stable", "0.3.1", "win-x64", false)]
    [InlineData("0.3.1", "0.3.0", "stable", null, "win-arm64", false)]
    public void Nothing_is_offered_that_is_not_newer_staged_or_for_this_channel(
        string version, string current, string channel, string? staged, string target, bool offered)
    {
        var sig = Key.Sign("postern-win-x64.exe", Sha);
        // A prerelease needs the beta channel, and build metadata does not make the current
        // version older. An already staged version or a missing platform target gives no offer.
        Assert.Equal(offered, Decide(Manifest(version, sig), current, channel, staged, target) is not null);
    }

    [Fact]
    public void An_unsigned_or_foreign_signed_file_is_refused()
    {
        // A missing signature and one from another key raise different messages.
        var unsigned = Assert.Throws<UpdateException>(() => Decide(Manifest(sig: ""), "0.3.0"));
        Assert.Equal("The update isn't signed, so Postern didn't download it.", unsigned.Message);
        var foreign = Assert.Throws<UpdateException>(() => Decide(Manifest(sig: new Signer().Sign("postern-win-x64.exe", Sha)), "0.3.0"));
        Assert.Equal("The update isn't signed by Postern, so it wasn't downloaded.", foreign.Message);
    }

    [Fact]
    public void A_signature_covers_exactly_the_file_name_and_hash()
    {
        Assert.Equal("postern-update:v1\na.exe\nh", System.Text.Encoding.UTF8.GetString(UpdateSignature.Message("a.exe", "h")));
        var sig = Key.Sign("a.exe", Sha);
        // Spaces around the signature are tolerated. A changed name or hash fails, and an
        // undecodable key returns false rather than throwing.
        Assert.True(UpdateSignature.Verify("a.exe", Sha, " " + sig + " ", Key.PublicKey));
        Assert.False(UpdateSignature.Verify("b.exe", Sha, sig, Key.PublicKey));
        Assert.False(UpdateSignature.Verify("a.exe", Sha.Replace('A', 'B'), sig, Key.PublicKey));
        Assert.False(UpdateSignature.Verify("a.exe", Sha, sig, "not base64!"));
    }

    [Theory]
    [InlineData("{", "The update information couldn't be read.")]
    [InlineData("[1]", "The update information couldn't be read.")]
    [InlineData("""{"schema":1.0,"version":"1.0.0"}""", "The update information couldn't be read.")]
    [InlineData("""{"schema":2,"version":"1.0.0"}""", "This version of Postern can't read the new update information. Download Postern again from the website.")]
    [InlineData("""{"schema":1,"version":"v1.0"}""", "The update information couldn't be read.")]
    public void A_manifest_that_cannot_be_trusted_is_refused_whole(string json, string message)
    {
        // Broken JSON, a non-object, a non-integer schema or a version that is not semver fail the
        // whole manifest, while a newer schema gets its own message.
        Assert.Equal(message, Assert.Throws<UpdateException>(() => UpdateManifest.Parse(json)).Message);
    }

    [Fact]
    public void A_malformed_target_drops_only_itself()
    {
        // Targets whose path climbs upward, that have zero size or a short hash, or that are not
        // objects are dropped. A padded hash is trimmed, and a malformed sig is kept as empty.
        var m = UpdateManifest.Parse(Manifest(sig: "short", extra: $$"""
            ,"a":{"file":"../evil.exe","size":5,"sha512":"{{Sha}}"},"b":{"file":"b.exe","size":0,"sha512":"{{Sha}}"},
            "c":{"file":"c.exe","size":5,"sha512":"AAAA"},"d":"nope","e":{"file":"e.exe","size":5,"sha512":" {{Sha}} "}
            """));
        Assert.Equal(["e", "win-x64"], m.Files.Keys.Order());
        Assert.Equal(("", Sha), (m.Files["win-x64"].Sig, m.Files["e"].Sha512));
    }

    [Fact]
    public void The_feed_address_and_folders_come_from_the_settings()
    {
        // Unknown or null channels fall back to stable. The base gains a trailing slash, and a
        // non-http scheme gives null.
        Assert.Equal(("beta", "stable", "stable"), (UpdateFeed.Channel(" Beta "), UpdateFeed.Channel("nightly"), UpdateFeed.Channel(null)));
        Assert.Equal("https://u.example/feed/", UpdateFeed.Base(" https://u.example/feed ")!.ToString());
        Assert.Null(UpdateFeed.Base("file:///feed"));
        Assert.Equal("win-arm64", UpdateFeed.WindowsTarget(Architecture.Arm64));
    }

    [Fact]
    public async Task The_client_checks_the_channels_manifest_and_names_an_empty_channel()
    {
        // Only requests under the beta folder get the manifest, and the 404 for stable is reported
        // as an empty channel.
        var handler = new FakeHandler(r => r.RequestUri!.AbsolutePath.StartsWith("/feed/beta/")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Manifest()) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        var client = new UpdateClient(new HttpClient(handler), new Uri("https://u.example/feed/"), Key.PublicKey);

        var offer = await client.CheckAsync(SemVersion.Parse("0.3.0"), "beta", "win-x64");
        var empty = await Assert.ThrowsAsync<UpdateException>(() => client.CheckAsync(SemVersion.Parse("0.3.0"), "stable", "win-x64"));

        Assert.Equal("0.3.1", offer!.Version.ToString());
        // The manifest request asks caches not to serve a stored copy.
        Assert.True(handler.Seen[0].Request.Headers.CacheControl!.NoCache);
        Assert.Equal("There's no update information for this channel yet.", empty.Message);
    }

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "The downloaded update didn't match its signature, so Postern deleted it.")]
    public async Task A_download_lands_only_when_its_hash_matches(bool corrupt, string? error)
    {
        // A unique temp folder for each run, removed in finally even when an assert fails.
        var dir = Path.Combine(Path.GetTempPath(), "postern-update-" + Guid.NewGuid().ToString("N"));
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(corrupt ? [9, 9, 9, 9, 9] : Bytes) });
        var client = new UpdateClient(new HttpClient(handler), new Uri("https://u.example/feed/"), Key.PublicKey);
        var offer = Decide(Manifest(), "0.3.0")!;
        try
        {
            var e = await Record.ExceptionAsync(() => client.DownloadAsync(offer, dir));

            Assert.Equal(error, e?.Message);
            // The file URL joins the feed base, the offer's channel and the manifest's relative
            // path.
            Assert.Equal("https://u.example/feed/stable/0.3.1/postern-win-x64.exe", handler.Seen[0].Request.RequestUri!.ToString());
            // A corrupt download leaves no file behind.
            Assert.Equal(corrupt ? [] : ["postern-win-x64.exe"], Directory.GetFiles(dir).Select(Path.GetFileName));
        }
        finally { Directory.Delete(dir, true); }
    }
}
