using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>
/// <c>GET /v1/threads/lookup</c> — which thread holds a mail-protocol envelope id.
/// </summary>
public sealed record ThreadLookup
{
    /// <summary>owning conversation id.</summary>
    [JsonPropertyName("thread_id")]
    public string ThreadId { get; init; } = "";

    /// <summary>the looked-up envelope id.</summary>
    [JsonPropertyName("message_id")]
    public string MessageId { get; init; } = "";
}
