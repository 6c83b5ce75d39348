using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Postern.Core.Updates;

// The one key the update feed is trusted by. Every file that's downloaded is checked against it.

public static class UpdateSignature
{
    // Ed25519, a raw 32-byte public key as base64.
    public const string PublicKey = "B1UalMWyB2gDdPELJLKxRioCWRKE8eopiGxyT+VNVpM=";

    /// <summary>The message a release file signs.</summary>
    /// <remarks>
    /// Fixed shape, three lines: the domain, the file name, the SHA-512 as base64, in UTF-8.
    /// The signature is over these bytes as they are.
    /// </remarks>
    public static byte[] Message(string fileName, string sha512) =>
        Encoding.UTF8.GetBytes("postern-update:v1\n" + fileName + "\n" + sha512);

    /// <summary>Checks a release file's signature against the key. False for anything that isn't a valid signature.</summary>
    public static bool Verify(string fileName, string sha512, string? signature, string? publicKey = PublicKey)
    {
        try
        {
            // Whitespace-only counts as missing, matching the trim of the signature below.
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(sha512)) return false;
            // 32 bytes of key, 64 of signature. A value that isn't base64, or isn't that size,
            // is not a trusted file, so `false`.
            var key = Convert.FromBase64String(publicKey!);
            var sig = Convert.FromBase64String(signature.Trim());
            // Sizes are checked before the key is built, since Ed25519PublicKeyParameters would
            // otherwise throw or read past a short array.
            if (key.Length != 32 || sig.Length != 64) return false;
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(key, 0));
            // The sha512 is signed exactly as given, so its text must match byte for byte; Parse
            // trims it first.
            var data = Message(fileName, sha512);
            v.BlockUpdate(data, 0, data.Length);
            return v.VerifySignature(sig);
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
    }

    /// <inheritdoc cref="Verify(string, string, string, string)"/>
    /// <remarks>The name signed is the file's own name, without its folder.</remarks>
    public static bool Verify(UpdateFile f, string? publicKey = PublicKey) => Verify(f.Name, f.Sha512, f.Sig, publicKey);
}
