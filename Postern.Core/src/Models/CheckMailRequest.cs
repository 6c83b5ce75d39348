using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>
/// <c>POST /v1/mail/check</c> request body. <see cref="MailboxId"/> routes the
/// pull to one mailbox; omitted, <c>check</c> sweeps every mailbox.
/// </summary>
public sealed record CheckMailRequest
{
    /// <summary>config mailbox id; null lets <c>check</c> sweep all mailboxes.</summary>
    [JsonPropertyName("mailbox_id")]
    public string? MailboxId { get; init; }
}
