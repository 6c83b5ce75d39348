namespace Postern.Core.Models;
/// <summary>Неизвестный тип сообщения — для будущего forward-compat.</summary>
public sealed record WsUnknown : ServerWsMessage
{
    /// <summary>
    /// Keeps the unrecognised type name so callers can log or skip it.
    /// </summary>
    public string Type { get; init; } = "";
}
/// <summary>Первое сообщение клиента после подключения: {type:"auth", token}.</summary>
public sealed record WsAuth(string Type, string Token);
/// <summary>Ping клиента: {type:"ping"}.</summary>
public sealed record WsPing(string Type);
