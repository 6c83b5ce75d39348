using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>
/// <c>POST /v1/app/token</c> request — PKCE code → long-lived <see cref="TokenIssued"/>
/// (<c>Auth.md</c> "App 会话（长期 Token）"). The code-bound verifier is sent on every exchange.
/// </summary>
/// <param name="Code">the authorize response's one-shot code.</param>
/// <param name="CodeVerifier">the verifier generated client-side.</param>
public sealed record AppTokenRequest(
    string Code,
    [property: JsonPropertyName("code_verifier")] string CodeVerifier);
