namespace Postern.Core.Models;
/// <summary>
/// Запрос на одобрение pairing claim устройства.
/// Code — код подтверждения для этого claim.
/// </summary>
public sealed record WsPairingRequest : ServerWsMessage
{
/// <summary>
/// Empty string when the field is absent; the code applies to this claim only.
/// </summary>
public string ClaimId { get; init; } = "";
public string DeviceName { get; init; } = "";
public string Client { get; init; } = "";
public DateTimeOffset ExpiresAt { get; init; }
public string Code { get; init; } = "";
}
