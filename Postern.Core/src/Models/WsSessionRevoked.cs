namespace Postern.Core.Models;
/// <summary>
/// Token этого устройства отозван.
/// </summary>
public sealed record WsSessionRevoked : ServerWsMessage;
