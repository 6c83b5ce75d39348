using Postern.Core.Models;

namespace Postern.Core.Commands;

public static class CommandLogic
{
    /// <summary>The role of a folder, or null if the folder is unknown or has none.</summary>
    private static string? RoleOf(ICommandContext c, string folderId) => c.Folder(folderId)?.Role;
    /// <summary>
    /// Keeps folders whose role is unknown or missing; only folders positively carrying one of the
    /// given roles are dropped.
    /// </summary>
    private static List<string> WithoutRoles(ICommandContext c, IEnumerable<string> folderIds,
                                             params string[] roles)
        => folderIds.Where(id => RoleOf(c, id) is not { } r || !roles.Contains(r)).ToList();
    /// <summary>
    /// Only folders in the thread's own mailboxes qualify, so a thread spanning two mailboxes gets
    /// one folder per mailbox, and none when a mailbox lacks that role.
    /// </summary>
    private static List<string> FoldersByRole(ICommandContext c, IEnumerable<string> mailboxIds, string role)
        => c.Folders.Where(f => f.Role == role && mailboxIds.Contains(f.MailboxId)).Select(f => f.Id).ToList();
    private static List<string> Uniq(IEnumerable<string> xs) => xs.Distinct().ToList();

    /// <summary>The local optimistic step. Returns a NEW thread; the thread unchanged if the
    ///  command doesn't apply to it; null if the command deletes it.
    ///  InInbox and FolderIds are both kept, so "moveToInbox" keeps the thread's other
    ///  folders instead of inventing one.</summary>
    public static ThreadSummary? Apply(MailCommand cmd, ThreadSummary t, ICommandContext c)
    {
        // Threads the command doesn't name pass through untouched, so one command can be applied
        // across a whole list of rows.
        if (!cmd.ThreadIds.Contains(t.Id)) return t;
        return cmd.Type switch
        {
            "thread.markRead" => t with { UnreadCount = cmd.Value == true ? 0 : Math.Max(1, t.UnreadCount) },
            "thread.flag"     => t with { Flagged = cmd.Value == true },
            "thread.archive"  => t with { InInbox = false,
                                 FolderIds = Uniq(WithoutRoles(c, t.FolderIds, "inbox")
                                                  .Concat(FoldersByRole(c, t.MailboxIds, "archive"))) },
            // Back to INBOX — also how you rescue a thread from spam. Screened clears so
            // it actually appears. This is the inverse of archive and trash and spam.
            "thread.moveToInbox" => t with { InInbox = true, Screened = false,
                                 FolderIds = Uniq(WithoutRoles(c, t.FolderIds, "trash", "spam", "archive")
                                                  .Concat(FoldersByRole(c, t.MailboxIds, "inbox"))) },
            "thread.trash"    => t with { InInbox = false, Pinned = false,
                                 FolderIds = FoldersByRole(c, t.MailboxIds, "trash") },
            // Spam moves it to the spam folder; "not spam" takes it back out to the inbox.
            "thread.spam"     => cmd.Value == true
                ? t with { InInbox = false, Pinned = false,
                           FolderIds = FoldersByRole(c,t.MailboxIds,"spam") }
                : t with { InInbox = true,
                           FolderIds = Uniq(WithoutRoles(c, t.FolderIds, "spam")
                                            .Concat(FoldersByRole(c, t.MailboxIds, "inbox"))) },
            // The thread is gone. Inverse() returns null — you don't get it back by undoing.
            "thread.delete"   => null,
            "thread.move"     => c.Folder(cmd.FolderId!) is not { } f ? t
                : t with { InInbox = f.Role == "inbox",
                           FolderIds = Uniq(t.FolderIds.Where(id => c.Folder(id) is not { } other
                                            || other.MailboxId != f.MailboxId).Append(f.Id)) },
            "thread.tag"      => t with { TagIds = cmd.Value == true
                                 ? Uniq(t.TagIds.Append(cmd.TagId!))
                                 : t.TagIds.Where(x => x != cmd.TagId).ToList() },
            // null = a manual wake: the thread is no longer snoozed and is back in the inbox.
            "thread.snooze"   => cmd.When is { } until ? t with { SnoozedUntil = until }
                                                       : t with { SnoozedUntil = null, InInbox = true },
            "thread.pin"      => t with { Pinned = cmd.Value == true },
            "thread.mute"     => t with { Muted = cmd.Value == true },
            "thread.followUp" => t with { FollowUpAt = cmd.When },
            _ => t,
        };
    }

    /// <summary>What undoes this — built BEFORE the optimistic step, while the old state
    ///  is still knowable. Only threads whose state the command actually changes are
    ///  carried back, and commands left without threads are dropped.
    ///  null = irreversible.</summary>
    public static List<MailCommand>? Inverse(MailCommand cmd, ICommandContext c) {
        // The command's boolean value, for every type: true means the command sets the state, and
        // the inverse passes its negation.
        var on = cmd.Value == true;
        switch (cmd.Type) {

        case "thread.markRead": return NonEmpty(
            MailCommand.MarkRead(Ids(ThreadsBefore(cmd.ThreadIds,c).Where(t => (t.UnreadCount==0)!=on)), !on));
        case "thread.flag": return NonEmpty(
            MailCommand.Flag(Ids(ThreadsBefore(cmd.ThreadIds,c).Where(t => t.Flagged != on)), !on));

        // Only threads that were in the inbox before archiving go back; already-archived threads
        // stay where they were.
        case "thread.archive": return NonEmpty(
            MailCommand.MoveToInbox(Ids(ThreadsBefore(cmd.ThreadIds, c).Where(t => t.InInbox))));
        // Undoing spam restores each thread from its old folders, ignoring spam ones; undoing "not
        // spam" re-marks the whole command's thread list as spam.
        case "thread.spam": return on
            ? Restore(c, ThreadsBefore(cmd.ThreadIds,c), "spam")          // undo of spam
            : NonEmpty(MailCommand.Spam(cmd.ThreadIds, true));         // undo of un-spam
        case "thread.moveToInbox":
            // Only threads that were outside the inbox need to go back where they were.
            return Restore(c, ThreadsBefore(cmd.ThreadIds,c).Where(t => !t.InInbox).ToList(), "inbox");
        case "thread.trash": return Restore(c, ThreadsBefore(cmd.ThreadIds,c), "trash");
        // No role is ignored here, so each thread goes back to its first old folder, or to the
        // inbox if it was there.
        case "thread.move": return Restore(c, ThreadsBefore(cmd.ThreadIds,c));
        case "thread.tag": {
            var tagId = cmd.TagId!;
            // Per-thread, not just ThreadIds: a thread already in the target state must NOT
            // be flipped — undo would destroy a state that existed BEFORE the command.
            var was = ThreadsBefore(cmd.ThreadIds,c).Where(t => t.TagIds.Contains(tagId) != on);
            return NonEmpty(MailCommand.Tag(Ids(was), tagId, !on));
        }
        // SnoozedUntil is per thread, so group by the old value and emit one command per
        // distinct value; groups the command didn't change are skipped.
        case "thread.snooze": return ThreadsBefore(cmd.ThreadIds,c)
            .GroupBy(t => t.SnoozedUntil)
            .Where(g => g.Key != cmd.When)
            .Select(g => MailCommand.Snooze(Ids(g), g.Key)).ToList();
        case "thread.pin": return NonEmpty(
            MailCommand.Pin(Ids(ThreadsBefore(cmd.ThreadIds,c).Where(t => t.Pinned != on)), !on));
        case "thread.mute": return NonEmpty(
            MailCommand.Mute(Ids(ThreadsBefore(cmd.ThreadIds,c).Where(t => t.Muted != on)), !on));
        // Same grouping as snooze: one command per distinct old follow-up time, skipping threads
        // already at the new one.
        case "thread.followUp": return ThreadsBefore(cmd.ThreadIds,c)
            .GroupBy(t => t.FollowUpAt).Where(g => g.Key != cmd.When)
            .Select(g => MailCommand.FollowUp(Ids(g), g.Key)).ToList();
        case "message.markRead": {
            // Messages the context can't find are skipped rather than guessed at.
            var was = cmd.MessageIds.Where(id => c.Message(id) is { } m && m.Seen != on).ToList();
            return was.Count==0?new():new() { MailCommand.MarkMessagesRead(was, !on) };
        }
        case "message.flag": {
            var was = cmd.MessageIds.Where(id => c.Message(id) is { } m && m.Flagged != on).ToList();
            return was.Count==0?new():new() { MailCommand.FlagMessages(was, !on) };
        }
        // Sender records just flip back.
        case "sender.vip"         : return new() { MailCommand.Vip(cmd.Email!, !on) };
        case "sender.block"       : return new() { MailCommand.Block(cmd.Email!, !on) };
        case "sender.allowImages" : return new() { MailCommand.AllowImages(cmd.Email!, !on) };
        default: return null;
        }
    }
    internal static List<string> Ids(IEnumerable<ThreadSummary> ts) => ts.Select(t => t.Id).ToList();

    /// <summary>Puts each thread back where it was: threads that were in the inbox go back
    ///  there; the rest are grouped by their first folder outside the ignored roles and
    ///  moved there, or archived when they have none.</summary>
    private static List<MailCommand> Restore(ICommandContext c, List<ThreadSummary> ts, params string[] ignore) {
        var o = new List<MailCommand>();
        var inbox = ts.Where(t => t.InInbox).ToList();
        if (inbox.Count>0) o.Add(MailCommand.MoveToInbox(Ids(inbox)));
        foreach(var g in ts.Where(t => !t.InInbox)
                           .GroupBy(t => WithoutRoles(c,t.FolderIds,ignore).FirstOrDefault() ?? "")) {
            o.Add(g.Key.Length>0?MailCommand.Move(Ids(g),g.Key):MailCommand.Archive(Ids(g)));
        }
        return o;
    }

    private static List<ThreadSummary> ThreadsBefore(IEnumerable<string> ids, ICommandContext c)
        => ids.Select(c.Thread).Where(t => t is not null).Select(t => t!).ToList();

    /// <summary>
    /// Drops commands left with no threads, so a no-op command produces an empty undo list.
    /// </summary>
    internal static List<MailCommand> NonEmpty(params MailCommand[] xs) => xs.Where(x => x.ThreadIds.Count>0).ToList();

}
