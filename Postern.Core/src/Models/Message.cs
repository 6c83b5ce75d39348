using System;
using System.Collections.Generic;

namespace Postern.Core.Models;

// A single email message. Body is not included (see MessageBody),
// lets the client show the list - subjects, senders, dates - before
// fetching any MIME. The Ids use a transient flat-seq form but a
// server may use anything, stable across processes (IMAP: mailbox:uid
// pairs; JMAP: the server Id string).
public sealed record Message
{
    /// <summary>
    /// Ids default to "" rather than null, so an unset Id reads as empty and never throws on
    /// access.
    /// </summary>
    public string Id { get; init; } = "";
    public string ThreadId { get; init; } = "";
    public string MailboxId { get; init; } = "";

    // All folders/labels the message is in. IMAP: one. JMAP: many.
    public List<string> FolderIds { get; init; } = [];

    /// <summary>
    /// From defaults to an empty Address, so code can read its members without a null check.
    /// </summary>
    public Address From { get; init; } = new();
    public List<Address> To { get; init; } = [];
    public List<Address> Cc { get; init; } = [];
    public List<Address> Bcc { get; init; } = [];
    public List<Address> ReplyTo { get; init; } = [];
    public string Subject { get; init; } = "";
    /// <summary>
    /// If no value is given, Date is default(DateTimeOffset), the minimum value, which sorts before
    /// every real date.
    /// </summary>
    public DateTimeOffset Date { get; init; }
    public string Snippet { get; init; } = "";

    // Flags. Seen = \Seen (IMAP) or $seen (JMAP-KEYWORDS), Flagged
    // = \Flagged or $flagged, Answered = \Answered or $answered.
    // IsDraft = drafts folder flag / keyword.
    public bool Seen { get; init; }
    /// <summary>
    /// Unset flags read as false, so a missing flag counts as not set.
    /// </summary>
    public bool Flagged { get; init; }
    public bool Answered { get; init; }
    public bool IsDraft { get; init; }

    // JMAP keywords, user tags, IMAP user-defined flags (anything not
    // \Seen/\Flagged/\Answered/\Draft), unified as tag ids.
    public List<string> TagIds { get; init; } = [];

    /// <summary>
    /// This list also holds inline (cid:) images pulled out of the body, not just user-visible
    /// attachments.
    /// </summary>
    public List<Attachment> Attachments { get; init; } = [];
    public long Size { get; init; }

    // RFC 5322 Message-ID header, for threading and dedup.
    public string MessageIdHeader { get; init; } = "";
    /// <summary>
    /// This is "" when the message is not a reply.
    /// </summary>
    public string InReplyTo { get; init; } = "";
    public List<string> References { get; init; } = [];

    // RFC 2369 List-Unsubscribe (+ optional RFC 8058 one-click).
    // Null when the message has no unsubscribe option.
    public ListUnsubscribe? ListUnsubscribe { get; init; }

    // Security warnings the server detected while parsing: dangerous
    // links in the html body, executable attachments.
    public List<SecurityWarning> Warnings { get; init; } = [];

    // The attached calendar event, or null.
    public CalendarInvite? Invite { get; init; }

    // Opaque server state token for the body fetch. The client passes
    // it back along with the message id.
    public string BodyState { get; init; } = "";
}
