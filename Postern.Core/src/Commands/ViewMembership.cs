using Postern.Core.Api;
using Postern.Core.Models;

namespace Postern.Core.Commands;

/// <summary>Pure: who belongs in which lens, derived from the folder roles on the row.</summary>
public static class ViewMembership
{
    /// <summary>
    /// Whether a row belongs in the list of <paramref name="q"/> after a change: true or false
    /// where the row itself tells, null where only the server can (searches, splits, the outbox).
    /// </summary>
    public static bool? Matches(ThreadSummary t, ThreadListQuery q, ICommandContext c,
                                IReadOnlyList<string>? spaceMailboxes, DateTimeOffset now)
    {
        if (!string.IsNullOrEmpty(q.Mailbox) && !t.MailboxIds.Contains(q.Mailbox)) return false;
        if (spaceMailboxes is not null && !t.MailboxIds.Any(spaceMailboxes.Contains)) return false;
        if (!string.IsNullOrEmpty(q.Q)) return null;
        var snoozed = t.SnoozedUntil > now;
        if (q.View.StartsWith("folder:", StringComparison.Ordinal)) return t.FolderIds.Contains(q.View[7..]);
        if (q.View.StartsWith("tag:", StringComparison.Ordinal)) return t.TagIds.Contains(q.View[4..]);
        return q.View switch
        {
            "inbox" when !string.IsNullOrEmpty(q.Split) => t.InInbox && !snoozed && !t.Screened ? null : false,
            "inbox" => t.InInbox && !snoozed && !t.Screened,
            "starred" => t.Flagged,
            "snoozed" => snoozed,
            "followups" => t.FollowUpAt is not null,
            "screener" => t.Screened,
            "drafts" => t.DraftCount > 0,
            "sent" or "archive" or "spam" or "trash" => HasRole(t, q.View, c),
            "all" => !HasRole(t, "spam", c) && !HasRole(t, "trash", c),
            _ => null,
        };
    }

    /// <summary>
    /// A thread counts as having a role if any of its folders carries it; folders the context can't
    /// resolve count as none.
    /// </summary>
    private static bool HasRole(ThreadSummary t, string role, ICommandContext c)
        => t.FolderIds.Any(id => c.Folder(id)?.Role == role);
}
