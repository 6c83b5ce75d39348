/*
 * Turns the page's actions on conversations, messages, senders and image rules into MailCommand
 * lists and runs them through a CommandRunner, each with a status label. InitActions must run
 * first: it creates _runner and subscribes to its Applied and Failed events. Applied results flow
 * through OnUi into ApplyLocally, which edits the visible rows and the open thread; failures
 * reload the list and the open thread instead. Action methods receive their ids, often from
 * Targets, and show an undo strip or a note depending on what the runner returns. Rows taken out
 * of the list are kept in _removed, so that a later command that brings a thread back into the
 * view can reinsert it in sorted order.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Windows.System;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl
{
    void InitActions()
    {
        // Buttons on the bar show only their icon; those in the overflow
        // menu keep their label.
        ReaderBar.DynamicOverflowItemsChanging += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            // The update is queued rather than run inside the handler, so it runs after the
            // Changing event has returned.
            foreach (var b in _iconOnly) IconOnly(b, !b.IsInOverflow);
        });

        // The API is read through a lambda, so each send uses whatever _s.Api holds at that moment
        // rather than at construction.
        _runner = new CommandRunner(
            new ApiCommandSender(() => _s.Api),
            () => this);
        // Both handlers go through OnUi, so the list is touched on the UI thread whichever thread
        // raises the event.
        _runner.Applied += cmds => OnUi(() => ApplyLocally(cmds));
        _runner.Failed += (cmds, message) => OnUi(() =>
        {
            // Only the first command names the action: Mute sends Mute then Archive, so a failed
            // mute reads "Couldn't mute it". The reload and the thread refresh that follow replace
            // the locally applied edits.
            ShowNote($"Couldn't {Verb(cmds[0].Type)}, so it was put back. {message}", true);
            ReloadListAsync(keepSelection: true);
            if (_shownThreadId is { } t) ShowThreadAsync(t, keepMessage: true);
        });
        // ApplySettings runs once here and again on every SettingsChanged.
        _s.SettingsChanged += ApplySettings;
        ApplySettings();
        PreviewKeyDown += OnShortcutKeyDown;
        CharacterReceived += OnShortcutCharacter;
        BuildBulkBar();
    }

    void OnUi(Action a)
    {
        // On the UI thread the action runs before OnUi returns; from any other thread it is only
        // queued.
        if (DispatcherQueue.HasThreadAccess) a();
        else DispatcherQueue.TryEnqueue(() => a());
    }

    void ApplySettings()
    {
        // Any value other than "off", including the "default" fallback, leaves single-key
        // shortcuts on.
        _keys.SingleKeysOff = _s.Setting("shortcuts", "default") == "off";
        var custom = new Dictionary<string, string>();
        // Only string values are kept; null entries and other kinds are skipped. A missing or
        // non-object setting leaves custom empty, so SetBindings receives no overrides.
        if (_s.AccountSettings["customShortcuts"] is JsonObject o)
            foreach (var (name, node) in o)
                if (node is not null && node.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    custom[name] = node.GetValue<string>();
        _keys.SetBindings(custom);
        ApplyDensity();
        ApplyReading();
        // The nav is rebuilt only if it has already been built once.
        if (_nav.Count > 0) BuildNav();
    }

    /// <summary>
    /// Fills the failure note "Couldn't {verb}, so it was put back."; an unknown type falls back to
    /// "do that".
    /// </summary>
    static string Verb(string type) => type switch
    {
        "thread.archive" => "archive",
        "thread.moveToInbox" => "move it to the Inbox",
        "thread.trash" => "move it to Trash",
        "thread.markRead" => "change the read state",
        "thread.flag" => "change the star",
        "thread.move" => "move it",
        "thread.snooze" => "snooze it",
        "thread.followUp" => "set the follow-up",
        "thread.spam" => "change spam",
        "thread.tag" => "change the tag",
        "thread.pin" => "pin it",
        "thread.mute" => "mute it",
        "thread.delete" => "delete it",
        _ => "do that",
    };

    // ---------- Who the actions apply to ----------

    /// <summary>The rows the bulk actions apply to: the selection when there
    /// is one, nothing otherwise. Headers never count.</summary>
    List<ThreadItem> SelectedThreads =>
        ThreadList.SelectedItems.OfType<ThreadItem>().Where(i => !i.IsHeader).ToList();

    /// <summary>What an action acts on: the selection, or the thread in view.</summary>
    List<string> Targets()
    {
        // With two rows selected this gives their two ids; with none, the open thread's id; with
        // neither, an empty list, on which Archive, Trash and several other actions return at
        // once.
        var sel = SelectedThreads;
        return sel.Count > 0
            ? sel.Select(i => i.Id).ToList()
            : _shownThreadId is { } id ? [id] : [];
    }

    /// <summary>The summary a command is about, for state-dependent labels.</summary>
    ThreadSummary? Summary(string id) => Ctx.Thread(id);

    /// <summary>
    /// A folder view is "folder:" followed by the folder id, so [7..] turns "folder:abc" into
    /// "abc", and the folder's role then decides.
    /// </summary>
    bool InTrashOrSpam =>
        _query.View is "trash" or "spam"
        || (_query.View.StartsWith("folder:", StringComparison.Ordinal)
            && _s.State.Folder(_query.View[7..]) is { Role: "trash" or "spam" });

    // ---------- Running a command ----------

    static string Count(int n, string one, string many) =>
        n == 1 ? one : many.Replace("{n}", n.ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// For example, Count(3, "Archived", "Archived {n} conversations") gives "Archived 3
    /// conversations"; n of 1 returns the first text, and 0 takes the plural.
    /// </summary>
    async Task RunAsync(string label, IReadOnlyList<MailCommand> commands, bool undoable = true)
    {
        // An undo entry from the runner goes to the strip; otherwise a non-empty label becomes a
        // plain note, and an empty label shows nothing.
        var (undo, _) = await _runner.RunAsync(label, commands, undoable);
        if (undo is not null) ShowUndo(undo);
        else if (label.Length > 0) ShowNote(label);
    }

    /// <summary>
    /// In Trash or Spam, archiving rescues the thread, so MoveToInbox is sent instead of Archive.
    /// </summary>
    public Task Archive(IReadOnlyList<string> ids) => ids.Count == 0 ? Task.CompletedTask
        : InTrashOrSpam
            ? RunAsync(Count(ids.Count, "Moved to Inbox", "Moved {n} conversations to Inbox"), [MailCommand.MoveToInbox(ids)])
            : RunAsync(Count(ids.Count, "Archived", "Archived {n} conversations"), [MailCommand.Archive(ids)]);

    public Task MoveToInbox(IReadOnlyList<string> ids) =>
        RunAsync(Count(ids.Count, "Moved to Inbox", "Moved {n} conversations to Inbox"), [MailCommand.MoveToInbox(ids)]);

    public Task Trash(IReadOnlyList<string> ids) => ids.Count == 0 ? Task.CompletedTask
        : RunAsync(Count(ids.Count, "Moved to Trash", "Moved {n} conversations to Trash"), [MailCommand.Trash(ids)]);

    public async Task DeleteForever(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) return;
        // A declined confirmation returns with nothing sent. The empty label keeps RunAsync
        // silent, so the only note is the one shown after the run.
        if (!await ConfirmAsync(Count(ids.Count, "Delete this conversation forever?", "Delete {n} conversations forever?"),
                "It can't be brought back.", "Delete forever")) return;
        // Irreversible, so there is no undo.
        await RunAsync("", [MailCommand.DeleteForever(ids)], undoable: false);
        ShowNote(Count(ids.Count, "Deleted forever", "Deleted {n} conversations forever"));
    }

    public Task Spam(IReadOnlyList<string> ids, bool spam) => ids.Count == 0 ? Task.CompletedTask
        : RunAsync(spam
            ? Count(ids.Count, "Reported as spam", "Reported {n} conversations as spam")
            : Count(ids.Count, "Moved to Inbox", "Moved {n} conversations to Inbox"), [MailCommand.Spam(ids, spam)]);

    public async Task MarkRead(IReadOnlyList<string> ids, bool read)
    {
        if (ids.Count == 0) return;
        var label = read
            ? Count(ids.Count, "Marked as read", "Marked {n} as read")
            : Count(ids.Count, "Marked as unread", "Marked {n} as unread");
        // Marking unread while you are reading it: leave the reader first.
        if (!read && _shownThreadId is { } id && ids.Contains(id)) LeaveReader(id);
        // The runner is called directly rather than through RunAsync, so marking a single thread
        // read shows neither a note nor a strip.
        var (undo, _) = await _runner.RunAsync(label, [MailCommand.MarkRead(ids, read)]);
        // The undo strip is shown for bulk work and for marking unread.
        if (undo is not null && (ids.Count > 1 || !read)) ShowUndo(undo);
    }

    public Task Star(IReadOnlyList<string> ids, bool? flagged = null)
    {
        if (ids.Count == 0) return Task.CompletedTask; // no thread open: nothing to toggle
        // A toggle: with two threads of which one is starred, not all are flagged, so f is true
        // and both get starred; only when every thread is starred does it unstar. A missing
        // summary counts as not starred.
        var f = flagged ?? !ids.All(id => Summary(id)?.Flagged ?? false);
        // No undo strip on a star.
        return _runner.RunAsync("", [MailCommand.Flag(ids, f)], undoable: false);
    }

    public Task Pin(IReadOnlyList<string> ids, bool? pinned = null)
    {
        if (ids.Count == 0) return Task.CompletedTask;
        // Same toggle rule as Star: pin unless every thread is already pinned.
        var p = pinned ?? !ids.All(id => Summary(id)?.Pinned ?? false);
        return RunAsync(p ? "Pinned to the top of your Inbox" : "Unpinned",
            [MailCommand.Pin(ids, p)]);
    }

    public Task Mute(IReadOnlyList<string> ids, bool? muted = null)
    {
        if (ids.Count == 0) return Task.CompletedTask;
        // Muting sends Mute then Archive in one run under one label; unmuting only clears the
        // mute.
        var toMute = muted ?? !ids.All(id => Summary(id)?.Muted ?? false);
        return toMute
            ? RunAsync("Muted. New replies skip your Inbox.", [MailCommand.Mute(ids, true), MailCommand.Archive(ids)])
            : RunAsync("Unmuted", [MailCommand.Mute(ids, false)]);
    }

    public Task Snooze(IReadOnlyList<string> ids, DateTime local)
    {
        // DateTimeOffset takes its offset from the DateTime's Kind, so a Local or Unspecified
        // value gets the machine's local offset.
        var until = new DateTimeOffset(local);
        return RunAsync("Snoozed until " + Presets.Describe(local, DateTime.Now), [MailCommand.Snooze(ids, until)]);
    }

    public Task Unsnooze(IReadOnlyList<string> ids) =>
        RunAsync("Back in your Inbox", [MailCommand.Snooze(ids, null)]);

    /// <summary>
    /// A null date removes the follow-up instead of setting one.
    /// </summary>
    public Task FollowUp(IReadOnlyList<string> ids, DateTime? local) => local is { } d
        ? RunAsync("Follow-up set for " + Presets.Describe(d, DateTime.Now) + ". You'll be reminded if nobody replies.",
            [MailCommand.FollowUp(ids, new DateTimeOffset(d))])
        : RunAsync("Follow-up removed", [MailCommand.FollowUp(ids, null)]);

    public Task Move(IReadOnlyList<string> ids, Folder folder)
    {
        var label = $"Moved to {folder.Name}";
        return RunAsync(label, [MailCommand.Move(ids, folder.Id)]);
    }

    /// <summary>Adds or removes a tag. <paramref name="add"/> forces a direction;
    /// null goes by whether every chosen thread has it.</summary>
    public Task TagThreads(IReadOnlyList<string> ids, Tag tag, bool? add = null)
    {
        // The tag is applied unless every thread already has it; a thread without a summary counts
        // as lacking it.
        bool apply = add ?? !ids.All(id => Summary(id)?.TagIds.Contains(tag.Id) ?? false);
        return RunAsync(apply ? $"Tagged {tag.Name}" : $"Removed the tag {tag.Name}",
            [MailCommand.Tag(ids, tag.Id, apply)]);
    }

    public Task Vip(string email, bool vip) =>
        RunAsync(vip ? $"{email} is now a VIP" : $"{email} is no longer a VIP", [MailCommand.Vip(email, vip)]);

    public Task Block(string email) =>
        RunAsync($"Blocked {email}. Their mail goes to Spam from now on.", [MailCommand.Block(email, true)]);

    // ---------- Images ----------

    public async Task AllowImages(string emailOrDomain)
    {
        // A leading '@' marks a domain, and the label drops it: "@example.com" reads "Images from
        // example.com will always load".
        var isDomain = emailOrDomain.StartsWith('@');
        await RunAsync(isDomain
            ? "Images from " + emailOrDomain[1..] + " will always load"
            : "Images from " + emailOrDomain + " will always load", [MailCommand.AllowImages(emailOrDomain, true)]);
        // The rule only matters on the next load, so reload the message in view.
        if (_shownMessage is { } m) await ShowMessageAsync(m, "load");
    }

    // ---------- Screener ----------

    public async Task Screen(string email, string decision, IReadOnlyList<string> ids)
    {
        // Sent without undo; for any decision other than "allow", a custom strip entry sends the
        // "undo" decision instead.
        await _runner.RunAsync("", [MailCommand.Screen(email, decision)], undoable: false);
        var left = ids.Contains(_shownThreadId ?? "") ? _shownThreadId : null;
        // These rows are removed here directly; their summaries go into _removed like any other.
        RemoveFromList(ids);
        if (decision == "allow")
        {
            ShowNote($"{email} can reach your Inbox");
        }
        else
        {
            // The strip keeps the way back.
            var undo = _runner.PushCustom($"{email} is screened out",
                () => _runner.RunAsync("", [MailCommand.Screen(email, "undo")], undoable: false).ContinueWith(_ => { }));
            ShowUndo(undo);
        }
    }

    // ---------- Messages ----------

    public async Task TrashMessage(Message m)
    {
        // The only message in the thread takes the whole thread with it.
        if ((_detail?.Messages.Count ?? 2) <= 1)
        {
            await Trash([m.ThreadId]);
            return;
        }
        // Reached when the thread has more than one message, and also when _detail is null,
        // because the fallback of 2 fails the <= 1 test.
        await RunAsync("Message moved to Trash", [MailCommand.TrashMessages([m.Id])], undoable: false);
        // The open thread is reloaded so that the reader reflects the trashed message.
        if (_shownThreadId is { } id) ShowThreadAsync(id, false);
    }

    /// <summary>Marks this message and every later one in the thread unread.</summary>
    public async Task MarkUnreadFrom(Message m)
    {
        if (_detail is null) return;
        // With messages [a, b, c, d] and m = b this gives [b, c, d]; if m is not in the thread,
        // the list is empty.
        var ids = _detail.Messages.SkipWhile(x => x.Id != m.Id).Select(x => x.Id).ToList();
        LeaveReader(m.ThreadId);
        var (undo, _) = await _runner.RunAsync("Marked as unread", [MailCommand.MarkMessagesRead(ids, false)]);
        if (undo is not null) ShowUndo(undo);
    }

    public async Task RespondToInvite(Message m, string response)
    {
        // A null reply ends here with no note; any response other than accepted or tentative reads
        // as declined.
        var (_, reply) = await _runner.RunAsync("", [MailCommand.RespondToInvite(m.Id, response)], undoable: false);
        if (reply is null) return;
        ShowNote(response switch
        {
            "accepted" => "You're going",
            "tentative" => "You answered maybe",
            _ => "You declined",
        });
        if (_shownThreadId is { } id) ShowThreadAsync(id, true);
    }

    // ---------- Undo ----------

    public async Task UndoLastAsync()
    {
        // Peek looks at the latest entry without running it; UndoAsync does the work.
        var entry = _runner.Peek();
        if (entry is null)
        {
            ShowNote("Nothing to undo", false, 2000);
            return;
        }
        HideUndo();
        await _runner.UndoAsync(entry);
        // The note is shown only when the entry carries inverse commands.
        if (entry.Inverse.Count > 0) ShowNote("Undone: " + entry.Label, false, 2000);
        if (_leftThreadId is { } left)
        {
            // Cleared before reopening, so a second undo does not reopen the same thread.
            _leftThreadId = null;
            await OpenThreadAsync(left);
        }
    }

    // ---------- Applying to the list ----------

    /// <summary>Applies commands to the rows in view: a row that no longer
    /// belongs to the view is taken out, one that now belongs is put back.</summary>
    void ApplyLocally(IReadOnlyList<MailCommand> cmds)
    {
        if (_threads is null) return;
        var now = DateTimeOffset.UtcNow;
        // Mailbox ids are looked up only when the query is scoped to a space; otherwise null is
        // passed on.
        var spaceMailboxes = _query.Space is { } space ? _s.State.Space(space)?.MailboxIds : null;
        var touched = cmds.SelectMany(c => c.ThreadIds).ToHashSet();
        if (touched.Count == 0) return;
        var selected = SelectedThreads.Select(t => t.Id).ToHashSet();
        var gone = new List<string>();
        // Stays true while rows are replaced or removed, and the finally block resets it even if
        // an edit throws.
        _suppressThread = true;
        try
        {
            // Walks backwards so RemoveAt does not shift rows still to be visited.
            for (int i = _threads.Count - 1; i >= 0; i--)
            {
                var item = _threads[i];
                if (item.IsHeader || !touched.Contains(item.Id)) continue;
                var summary = item.Summary;
                foreach (var c in cmds)
                    if (summary is not null) summary = CommandLogic.Apply(c, summary, Ctx);
                if (summary is null || ViewMembership.Matches(summary, _query, Ctx, spaceMailboxes, now) == false)
                {
                    // The updated summary is stored, or the old one when the thread vanished, so a
                    // later command can bring it back.
                    _removed[item.Id] = summary ?? item.Summary;
                    _threads.RemoveAt(i);
                    gone.Add(item.Id);
                    continue;
                }
                // The same instance back from Apply means nothing changed; a changed row is
                // rewrapped and re-added to the selection if it was selected.
                if (!ReferenceEquals(summary, item.Summary))
                {
                    _threads[i] = Wrap(summary);
                    if (selected.Contains(item.Id)) ThreadList.SelectedItems.Add(_threads[i]);
                }
            }
            // Threads removed earlier and absent now get the same commands applied to their stored
            // summary; undoing an archive in the Inbox puts the row back this way once it matches
            // again.
            foreach (var id in touched.Where(id => _removed.ContainsKey(id) && _threads.All(x => x.Id != id)))
            {
                var summary = _removed[id];
                foreach (var c in cmds)
                    if (summary is not null) summary = CommandLogic.Apply(c, summary, Ctx);
                if (summary is not null && ViewMembership.Matches(summary, _query, Ctx, spaceMailboxes, now) == true)
                {
                    _removed.Remove(id);
                    InsertSorted(Wrap(summary));
                }
            }
        }
        finally
        {
            _suppressThread = false;
        }

        if (_detail is { } detail && touched.Contains(detail.Thread.Id))
        {
            var thread = detail.Thread;
            foreach (var c in cmds)
                if (thread is not null) thread = CommandLogic.Apply(c, thread, Ctx);
            if (thread is not null)
            {
                // The record copy keeps the reader's messages and swaps only the thread.
                _detail = detail with { Thread = thread };
                UpdateReaderChrome();
            }
        }
        // MoveOnFrom gets the whole removed list along with the open thread.
        if (_shownThreadId is { } shown && gone.Contains(shown)) MoveOnFrom(shown, gone);
        UpdateEmpty();
        UpdateSelectionUi();
    }

    /// <summary>Puts a row back where the list's order has it: newest first,
    /// and in the Inbox pinned threads ahead of the rest.</summary>
    void InsertSorted(ThreadItem item)
    {
        // Round-trip format in UTC gives fixed-width strings, so ordinal comparison follows time
        // order.
        static string Key(ThreadSummary t) =>
            (t.SortKey ?? t.LastMessageAt).ToUniversalTime()
                .ToString("o", System.Globalization.CultureInfo.InvariantCulture);

        if (_threads is null) return;
        var pinnedFirst = _query.View == "inbox";
        int i = 0;
        for (; i < _threads.Count; i++)
        {
            if (_threads[i].IsHeader) continue;
            var other = _threads[i].Summary;
            // In the Inbox, a pinned row stops at the first unpinned row, and an unpinned row
            // skips past all pinned ones.
            if (pinnedFirst && other.Pinned != item.Summary.Pinned)
            {
                if (item.Summary.Pinned) break;
                continue;
            }
            // Stops before the first older row, so a row with an equal key goes after it. A 10:00
            // row goes ahead of 09:00 and behind 11:00.
            if (string.CompareOrdinal(Key(item.Summary), Key(other)) > 0) break;
        }
        _threads.Insert(i, item);
    }

    void RemoveFromList(IReadOnlyList<string> ids)
    {
        if (_threads is null) return;
        var shown = _shownThreadId;
        foreach (var item in _threads.Where(t => ids.Contains(t.Id)).ToList())
        {
            // Stored so that ApplyLocally can reinsert the row if a later command makes it match
            // the view.
            _removed[item.Id] = item.Summary;
            _threads.Remove(item);
        }
        if (shown is not null && ids.Contains(shown)) MoveOnFrom(shown, ids);
    }
}
