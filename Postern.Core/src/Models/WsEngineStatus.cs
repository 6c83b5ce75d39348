/*
 * Server message reporting hub connectivity, the pending change count and the optional last sync
 * time.
 */
namespace Postern.Core.Models;
public sealed record WsEngineStatus : ServerWsMessage
{
    public bool HubOnline { get; init; }
    public int PendingChanges { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
}
