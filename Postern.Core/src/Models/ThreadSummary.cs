namespace Postern.Core.Models;

/// <summary>Thread rollup of message rows by RootMessageId — the conversation list in the reader.</summary>
public sealed record ThreadSummary
{
    /// <summary>
    /// Thread key taken from the RootMessageId grouping; it is not a JMAP thread id, so keep it
    /// stable for pin, mute and snooze state.
    /// </summary>
    public string Id { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Snippet { get; init; } = "";
    /// <summary>Distinct participants across the thread, most-recently-active first.</summary>
    public List<Address> Participants { get; init; } = new();
    /// <summary>Sender of the thread's most recent message.</summary>
    public Address LastFrom { get; init; } = new();
    public int MessageCount { get; init; }
    /// <summary>
    /// UnreadCount is never larger than MessageCount, since both are rolled up over the same
    /// message rows.
    /// </summary>
    public int UnreadCount { get; init; }
    public DateTimeOffset LastMessageAt { get; init; }
    /// <summary>Distinct mailboxes (accounts) that have a message in this thread — drives the group header.</summary>
    public List<string> MailboxIds { get; init; } = new();
    /// <summary>Distinct folders the thread's non-draft messages live in.</summary>
    public List<string> FolderIds { get; init; } = new();
    /// <summary>Distinct cross-account tags across the thread (local emailtag ids, e.g. "tag:默认").</summary>
    public List<string> TagIds { get; init; } = new();
    public bool Flagged { get; init; }
    public bool HasAttachments { get; init; }
    /// <summary>
    /// Drafts are counted here, while FolderIds leaves draft messages out, so a thread that holds
    /// only drafts can have an empty FolderIds.
    /// </summary>
    public int DraftCount { get; init; }
    /// <summary>True when at least one message is homed in the Inbox folder — the default list boundary.</summary>
    public bool InInbox { get; init; }
    /// <summary>Per-thread user UI state (legacy TS_MSG_THREAD.flag). False for a thread with no state row.</summary>
    public bool Pinned { get; init; }
    public bool Muted { get; init; }
    /// <summary>
    /// A past SnoozedUntil no longer moves the thread, because SortKey falls back to LastMessageAt
    /// once the snooze time is not in the future.
    /// </summary>
    public DateTimeOffset? SnoozedUntil { get; init; }
    public DateTimeOffset? FollowUpAt { get; init; }
    /// <summary>Sender category: business/personal/subscription/notification, null when unclassified.</summary>
    public string? Category { get; init; }
    /// <summary>At least one participant is a VIP contact.</summary>
    public bool IsVip { get; init; }
    /// <summary>All participants already have contacts — safe to show, clear the screener.</summary>
    public bool Screened { get; init; }
    /// <summary>Server-effective sort timestamp — what the list orders by and keyset-paginates on.
    /// Equals LastMessageAt unless the thread is snoozed into the future, in which case it is the
    /// snooze time so the thread sorts where it will reappear (bubbling back up when the snooze
    /// wakes). Always mirrors the SQL sort key, so a cursor emitted from it is valid for the next page.</summary>
    public DateTimeOffset? SortKey { get; init; }
}
