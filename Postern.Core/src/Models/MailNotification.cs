using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>
/// An unread-mail alert flattened for the desktop toast (<c>GET /v1/notifications</c>).
/// Only 收件箱 mail notifies, so <see cref="Kind"/> is "mail" today. <see cref="ThreadId"/> is
/// what the toast deep-links on (tap → open that conversation); the other ids are decision context.
/// </summary>
public sealed record MailNotification
{
    /// <summary>newest inbox envelope id — the default notification identity.</summary>
    public string Id { get; init; } = "";

    /// <summary>what fired (<c>mail</c>) — drives toast copy and the fire decision.</summary>
    public string Kind { get; init; } = "";

    /// <summary>conversation id — the toast's deep-link target.</summary>
    [JsonPropertyName("thread_id")]
    public string ThreadId { get; init; } = "";

    /// <summary>stable envelope key.</summary>
    [JsonPropertyName("message_id")]
    public string MessageId { get; init; } = "";

    /// <summary>the RFC 5322 Message-ID header, when known.</summary>
    [JsonPropertyName("message_id_header")]
    public string? MessageIdHeader { get; init; }

    /// <summary>owning mailbox — which mailbox just grew the unread set.</summary>
    [JsonPropertyName("mailbox_id")]
    public string MailboxId { get; init; } = "";

    /// <summary>who wrote it. Toast only.</summary>
    public Address? From { get; init; }

    /// <summary>subject line — the toast's primary text. Toast only.</summary>
    public string Title { get; init; } = "";

    /// <summary>body snippet. Toast only.</summary>
    public string? Body { get; init; } = "";

    /// <summary>when it arrived (RFC 3339 on the wire).</summary>
    public DateTimeOffset At { get; init; }
}
