/*
 * Exercises the command layer. CommandRunner sends batches through an ICommandSender, keeps an
 * undo stack and raises Applied, Accepted and Failed events. CommandLogic applies a command to a
 * cached thread row and builds its inverse, and ViewMembership decides whether a changed row still
 * fits a list. A fixed context supplies folders for two mailboxes and a few thread rows, and a
 * recording sender answers each batch from a function so a test can refuse chosen command types.
 */
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;

namespace Postern.Core.Tests;

public class CommandTests
{
    /// <summary>
    /// An in-memory ICommandContext. Lookups are linear scans that return null for an unknown id,
    /// and when no messages are given every message lookup yields null.
    /// </summary>
    sealed class Context(IEnumerable<ThreadSummary> threads, IEnumerable<Message>? messages = null) : ICommandContext
    {
        /// <summary>
        /// Mailbox m1 has folders with the inbox, archive, trash and spam roles plus a plain 'work'
        /// folder. Mailbox m2 has only an inbox, which is used to check that a move stays within
        /// the row's own mailbox.
        /// </summary>
        public IEnumerable<Folder> Folders { get; } =
        [
            new() { Id = "in", MailboxId = "m1", Role = "inbox" }, new() { Id = "ar", MailboxId = "m1", Role = "archive" },
            new() { Id = "tr", MailboxId = "m1", Role = "trash" }, new() { Id = "sp", MailboxId = "m1", Role = "spam" },
            new() { Id = "work", MailboxId = "m1" }, new() { Id = "in2", MailboxId = "m2", Role = "inbox" },
        ];
        public ThreadSummary? Thread(string id) => threads.FirstOrDefault(t => t.Id == id);
        public Message? Message(string id) => messages?.FirstOrDefault(m => m.Id == id);
        public Folder? Folder(string id) => Folders.FirstOrDefault(f => f.Id == id);
    }

    /// <summary>
    /// Records every batch it is handed, in order, and answers synchronously from the supplied
    /// function.
    /// </summary>
    sealed class Sender(Func<IReadOnlyList<MailCommand>, CommandBatchResult> answer) : ICommandSender
    {
        public List<IReadOnlyList<MailCommand>> Batches { get; } = [];
        public Task<CommandBatchResult> SendAsync(IReadOnlyList<MailCommand> commands, CancellationToken ct)
        {
            Batches.Add(commands);
            return Task.FromResult(answer(commands));
        }
    }

    /// <summary>
    /// Builds one result per command. A command whose Type is listed in refused gets Ok=false and
    /// the error 'Folder gone', and every other command succeeds; with no refused types, all
    /// succeed.
    /// </summary>
    static CommandBatchResult Answer(IReadOnlyList<MailCommand> cmds, params string[] refused) => new()
    {
        Results = [.. cmds.Select(c => new CommandResult
        {
            Id = c.Id, Ok = !refused.Contains(c.Type), Error = refused.Contains(c.Type) ? new ApiError { Message = "Folder gone" } : null,
        })],
    };

    /// <summary>
    /// Builds a row in mailbox m1 with the given folder ids. inInbox is set separately, so callers
    /// must keep it consistent with the folders when that matters.
    /// </summary>
    static ThreadSummary T(string id, bool inInbox, params string[] folders) =>
        new() { Id = id, InInbox = inInbox, FolderIds = [.. folders], MailboxIds = ["m1"] };

    /// <summary>
    /// Shared context: t1 is in the inbox, t2 in 'work' and t3 in the archive.
    /// </summary>
    static readonly Context Ctx = new([T("t1", true, "in"), T("t2", false, "work"), T("t3", false, "ar")]);

    [Fact]
    public async Task A_command_applies_at_once_and_its_undo_sends_the_inverse()
    {
        var sender = new Sender(c => Answer(c));
        var runner = new CommandRunner(sender, () => Ctx);
        var applied = new List<string>();
        // Applied fires for each batch as it is applied, so this collects the type of the forward
        // batch and then of the undo batch.
        runner.Applied += cmds => applied.Add(cmds[0].Type);

        var (entry, result) = await runner.RunAsync("Archive", [MailCommand.Archive(["t1", "t3"])]);

        Assert.NotNull(result);
        Assert.Equal("Archive", runner.Peek()!.Label);
        // UndoAsync with no argument undoes the top entry. Undoing that same entry again returns
        // false because it is no longer on the stack.
        Assert.True(await runner.UndoAsync());
        Assert.False(await runner.UndoAsync(entry));
        Assert.Equal(["thread.archive", "thread.moveToInbox"], applied);
        // The inverse of archiving t1 and t3 names only t1, because t3 was already archived and
        // has nothing to move back.
        Assert.Equal(["t1"], sender.Batches[1].Single().ThreadIds);
        Assert.Equal(0, runner.UndoDepth);
    }

    [Fact]
    public async Task A_partly_refused_batch_names_the_refused_commands_and_keeps_the_undo()
    {
        // Only the move type is refused, so the flag is accepted while the move is reported
        // through Failed.
        var runner = new CommandRunner(new Sender(c => Answer(c, "thread.move")), () => Ctx);
        var failed = new List<(IReadOnlyList<MailCommand> Commands, string Message)>();
        var accepted = 0;
        runner.Failed += (cmds, msg) => failed.Add((cmds, msg));
        runner.Accepted += _ => accepted++;

        var (entry, result) = await runner.RunAsync("File", [MailCommand.Flag(["t1"], true), MailCommand.Move(["t2"], "ar")]);

        Assert.Equal("thread.move", failed.Single().Commands.Single().Type);
        Assert.Equal("Folder gone", failed.Single().Message);
        // Accepted fires once, for the part of the batch that went through.
        Assert.Equal(1, accepted);
        Assert.NotNull(entry);
        Assert.NotNull(result);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_batch_that_did_not_take_is_reported_whole_and_leaves_no_undo(bool engineDown)
    {
        // Two ways for a whole batch to fail: an ApiCommandSender whose delegate yields null, or a
        // sender that refuses the only command. In both cases nothing is returned and nothing is
        // pushed for undo.
        ICommandSender sender = engineDown ? new ApiCommandSender(() => null) : new Sender(c => Answer(c, "thread.flag"));
        var runner = new CommandRunner(sender, () => Ctx);
        IReadOnlyList<MailCommand>? failed = null;
        runner.Failed += (cmds, _) => failed = cmds;

        var (entry, result) = await runner.RunAsync("Star", [MailCommand.Flag(["t1"], true)]);

        Assert.Null(entry);
        Assert.Null(result);
        Assert.Single(failed!);
        Assert.Equal(0, runner.UndoDepth);
    }

    [Fact]
    public async Task An_action_with_any_irreversible_command_is_not_undoable()
    {
        var sender = new Sender(c => Answer(c));
        var runner = new CommandRunner(sender, () => Ctx);

        // One irreversible command makes the whole action non-undoable, yet the batch is still
        // sent exactly once.
        var (entry, _) = await runner.RunAsync("Delete", [MailCommand.Flag(["t1"], true), MailCommand.DeleteForever(["t1"])]);

        Assert.Null(entry);
        Assert.Single(sender.Batches);
    }

    [Fact]
    public async Task An_entry_below_the_top_can_be_undone_and_custom_entries_run_their_own_restore()
    {
        var sender = new Sender(c => Answer(c));
        var runner = new CommandRunner(sender, () => Ctx);
        var (star, _) = await runner.RunAsync("Star", [MailCommand.Flag(["t1"], true)]);
        var restored = false;
        // A custom entry carries its own restore delegate instead of commands, and it is pushed
        // above the star entry.
        var custom = runner.PushCustom("Sent", () => { restored = true; return Task.CompletedTask; });

        // Undoing an entry below the top removes just that entry and leaves the custom entry as
        // the new top.
        Assert.True(await runner.UndoAsync(star));
        Assert.Same(custom, runner.Peek());
        Assert.True(await runner.UndoAsync());
        Assert.True(restored);
        Assert.Equal(["thread.flag", "thread.flag"], sender.Batches.Select(b => b.Single().Type));
        // The second batch is the inverse of starring: the same flag command with Value false.
        Assert.False(sender.Batches[1].Single().Value);
    }

    [Fact]
    public void Location_commands_move_the_row_between_folders_of_its_own_mailbox()
    {
        var t1 = Ctx.Thread("t1")!;
        // Apply returns the updated row, null when the command removes the row, and the same
        // instance when the command does not name the row.
        ThreadSummary Apply(MailCommand c, ThreadSummary t) => CommandLogic.Apply(c, t, Ctx)!;

        Assert.Equal(["ar"], Apply(MailCommand.Archive(["t1"]), t1).FolderIds);
        // Moving to the inbox drops spam and keeps the plain folder, giving ['work','in'].
        Assert.Equal(["work", "in"], Apply(MailCommand.MoveToInbox(["t1"]), T("t1", false, "work", "sp")).FolderIds);
        // Trash replaces all folders with the trash folder, even for a pinned row.
        Assert.Equal(["tr"], Apply(MailCommand.Trash(["t1"]), t1 with { Pinned = true }).FolderIds);
        // Un-spamming a row that was only in spam puts it in the inbox.
        Assert.Equal(["in"], Apply(MailCommand.Spam(["t1"], false), T("t1", false, "sp")).FolderIds);
        // The row is in the inboxes of both mailboxes. Moving it to 'work' in m1 keeps m2's inbox,
        // and the result 'False in2,work' shows that InInbox turns false even though in2 remains.
        var moved = Apply(MailCommand.Move(["t1"], "work"), t1 with { FolderIds = ["in", "in2"] });
        Assert.Equal("False in2,work", $"{moved.InInbox} {string.Join(",", moved.FolderIds)}");
        Assert.Null(CommandLogic.Apply(MailCommand.DeleteForever(["t1"]), t1, Ctx));
        Assert.Same(t1, CommandLogic.Apply(MailCommand.Archive(["t9"]), t1, Ctx));
    }

    [Fact]
    public void State_commands_set_their_flag_on_the_row()
    {
        var t = T("t1", false) with { UnreadCount = 0, TagIds = ["g1", "g2"], SnoozedUntil = DateTimeOffset.UnixEpoch };
        // Marking unread raises an unread count of zero to 1.
        Assert.Equal(1, CommandLogic.Apply(MailCommand.MarkRead(["t1"], false), t, Ctx)!.UnreadCount);
        Assert.Equal(["g2"], CommandLogic.Apply(MailCommand.Tag(["t1"], "g1", false), t, Ctx)!.TagIds);
        // A null snooze time wakes the row: its time is cleared and it returns to the inbox.
        var woken = CommandLogic.Apply(MailCommand.Snooze(["t1"], null), t, Ctx)!;
        Assert.Equal((null, true), (woken.SnoozedUntil, woken.InInbox));
    }

    [Fact]
    public void Undoing_a_move_puts_each_thread_back_where_it_was()
    {
        // Each thread's inverse depends on where it was before. t1 was in the inbox and goes back
        // through moveToInbox, while t2 and t3 each get an explicit move to their former folder.
        var trash = CommandLogic.Inverse(MailCommand.Trash(["t1", "t2", "t3"]), Ctx)!;
        Assert.Equal(["thread.moveToInbox t1", "thread.move t2 work", "thread.move t3 ar"],
            trash.Select(c => $"{c.Type} {string.Join(",", c.ThreadIds)} {c.FolderId}".Trim()));

        var unspam = CommandLogic.Inverse(MailCommand.Spam(["t1"], false), Ctx)!;
        Assert.Equal(("thread.spam", true), (unspam.Single().Type, unspam.Single().Value));

        // For a row that was in spam and not in the inbox, the inverse of marking it spam is an
        // archive command.
        var spamCtx = new Context([T("t4", false, "sp")]);
        Assert.Equal("thread.archive", CommandLogic.Inverse(MailCommand.Spam(["t4"], true), spamCtx)!.Single().Type);
    }

    [Fact]
    public void Undoing_a_state_change_flips_back_only_what_it_changed()
    {
        var soon = DateTimeOffset.UnixEpoch.AddDays(1);
        var ctx = new Context(
            [T("a", true) with { TagIds = ["g"] }, T("b", true), T("c", true) with { SnoozedUntil = soon }, T("d", true) with { SnoozedUntil = soon.AddDays(1) }],
            [new() { Id = "m1", Seen = true }, new() { Id = "m2", Seen = false }]);

        // Thread a already had tag g, so only b needs the tag taken off again.
        Assert.Equal(["b"], CommandLogic.Inverse(MailCommand.Tag(["a", "b"], "g", true), ctx)!.Single().ThreadIds);
        // The snooze inverse groups threads by their earlier snooze time. a and b had none and
        // share one command with no time, and c gets its old time back. d already had the new
        // time, so it gets no command.
        var snooze = CommandLogic.Inverse(MailCommand.Snooze(["a", "b", "c", "d"], soon.AddDays(1)), ctx)!;
        Assert.Equal(["a,b:", "c:" + soon.ToUniversalTime().ToString("O")],
            snooze.Select(c => string.Join(",", c.ThreadIds) + ":" + c.ToJson()["when"]?.GetValue<string>()));
        // Only m2 changes when marked read, because m1 was already seen and 'gone' is unknown.
        Assert.Equal(["m2"], CommandLogic.Inverse(MailCommand.MarkMessagesRead(["m1", "m2", "gone"], true), ctx)!.Single().MessageIds);
        // Unflagging an unflagged thread needs no undo, so the inverse is an empty list, which is
        // not the same as null.
        Assert.Empty(CommandLogic.Inverse(MailCommand.Flag(["a"], false), ctx)!);
        Assert.False(CommandLogic.Inverse(MailCommand.Vip("x@y.z", true), ctx)!.Single().Value);
        // A null inverse marks a command that cannot be undone.
        Assert.Null(CommandLogic.Inverse(MailCommand.Screen("x@y.z", "allow"), ctx));
    }

    /// <summary>
    /// Columns are view, query text, split, mailbox and the expected answer. A null answer is
    /// expected for a text query, a split and the outbox view.
    /// </summary>
    [Theory]
    [InlineData("inbox", null, null, null, true)]
    [InlineData("inbox", null, "people", null, null)]
    [InlineData("inbox", "invoice", null, null, null)]
    [InlineData("inbox", null, null, "m2", false)]
    [InlineData("folder:work", null, null, null, true)]
    [InlineData("tag:g2", null, null, null, false)]
    [InlineData("snoozed", null, null, null, true)]
    [InlineData("all", null, null, null, false)]
    [InlineData("outbox", null, null, null, null)]
    public void A_changed_row_stays_in_a_list_only_when_it_still_belongs(string view, string? q, string? split, string? mailbox, bool? belongs)
    {
        var now = DateTimeOffset.UnixEpoch.AddDays(10);
        var row = T("t", true, "in", "work") with { TagIds = ["g1"] };
        // For the snoozed and all views, the row is snoozed for an hour past now and moved to
        // spam, so 'snoozed' keeps it while 'all' does not.
        if (view is "snoozed" or "all") row = row with { SnoozedUntil = now.AddHours(1), FolderIds = ["sp"] };
        var query = new ThreadListQuery { View = view, Q = q, Split = split, Mailbox = mailbox };
        Assert.Equal(belongs, ViewMembership.Matches(row, query, Ctx, null, now));
    }
}
