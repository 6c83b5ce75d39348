using System.Security.Cryptography;
using System.Text;

namespace Postern.Core.Auth;

/// <summary>
/// PKCE S256 material for the sign-in flow: a random verifier, its SHA-256 challenge and a random state,
/// all base64url without padding.
/// </summary>
public sealed record Pkce(string Verifier, string Challenge, string State)
{
    public static Pkce Create()
    {
        // 32 random bytes give a 43-character verifier, inside the 43–128 range PKCE allows.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        return new Pkce(verifier, ChallengeFor(verifier), Base64Url(RandomNumberGenerator.GetBytes(16)));
    }

    public static string ChallengeFor(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    internal static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
