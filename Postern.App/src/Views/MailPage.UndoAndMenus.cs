using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.Core.Commands;
using Postern.Core.Settings;

namespace Postern.App.Views;

/// <summary>
///     The mail page (BASE.md → Layout): the thread list, the reader, the undo bar
///     and the command handling behind each button and menu.
/// </summary>
public sealed partial class MailPage : ICommandContext
{
    #region Archive from the message (move the open thread, don't read it)

    /// <summary>
    ///     The thread that was moved or deleted from the reader is remembered, so
    ///     Undo can open it again. The reader then moves on as the "afterArchive"
    ///     setting says: the next thread in the last list order (then the earlier
    ///     ones, nearest first), the previous one first, or the empty reader
    ///     ("list"). Threads that just went, or that are no longer listed, are skipped.
    /// </summary>
    void MoveOnFrom(string open, IReadOnlyCollection<string> gone)
    {
        // Remembered before anything moves, so Undo can reopen this thread even when the reader
        // ends up empty.
        _leftThreadId = open;
        var mode = _s.Setting("afterArchive", "next");
        var order = _lastListIds;
        // When the open thread is not in the last list order there is no position to step from,
        // and the reader is emptied.
        var i = order.IndexOf(open);
        string target = null;
        if (i >= 0 && mode != "list")
        {
            // With "previous" the earlier threads come first, nearest first, then the later ones;
            // otherwise the later ones first. For order A,B,C,D with C open: previous gives B,A,D
            // and next gives D,B,A.
            var sequence = mode == "previous"
                ? order.Take(i).Reverse().Concat(order.Skip(i + 1))
                : order.Skip(i + 1).Concat(order.Take(i).Reverse());
            // A candidate must not be in the set that just went and must still be listed, because
            // the last list order can name threads that have since left the list.
            target = sequence.FirstOrDefault(id => !gone.Contains(id) && _threads.Any(t => t.Id == id));
        }

        // The lookup is repeated to get the list item itself; when no target was found, or it was
        // not found again, the reader is emptied.
        if (target is not null && _threads.FirstOrDefault(t => t.Id == target) is { } item)
        {
            ThreadList.SelectedItems.Clear();
            ThreadList.SelectedItem = item; // the reader falls down its fallback chain and shows it
            ThreadList.ScrollIntoView(item);
        }
        else
        {
            ThreadList.SelectedItems.Clear();
            ShowReaderEmpty();
        }
    }

    /// <summary>
    ///     Code-directed reader move (archive/delete and folder-scoped Undo → None):
    ///     the thread is remembered for Undo, the selection is cleared without
    ///     opening anything, and the reader is emptied right away.
    /// </summary>
    void LeaveReader(string threadId)
    {
        _leftThreadId = threadId;
        // The flag is raised only around the clear, so the selection handler does not react to
        // this change; it is lowered before the reader is emptied.
        _suppressThread = true;
        ThreadList.SelectedItems.Clear();
        _suppressThread = false;
        ShowReaderEmpty();
    }

    async Task OpenThreadAsync(string id)
    {
        if (_threads?.FirstOrDefault(t => t.Id == id) is { } item)
        {
            ThreadList.SelectedItems.Clear();
            ThreadList.SelectedItem = item;
            ThreadList.ScrollIntoView(item);
        }
        else
        {
            // When the thread is not in the current list it is loaded directly instead of
            // selected.
            await ShowThreadAsync(id, false);
        }
    }

    /// <summary>
    ///     The undo bar: one click puts back what the last command did. Closes by
    ///     itself after <see cref="UndoMs" />.
    /// </summary>
    void ShowUndo(UndoEntry entry)
    {
        _undoShown = entry;
        _noteAction = null;
        UndoBar.Severity = InfoBarSeverity.Informational;
        UndoBar.Title = entry.Label;
        UndoBar.Message = "";
        UndoButton.Content = "Undo";
        UndoButton.Visibility = Visibility.Visible;
        UndoBar.IsOpen = true;
        StartUndoTimer(UndoMs);
    }

    /// <summary>
    ///     Besides the Undo bar: a note without an undo (an error or a plain notice),
    ///     optionally with another action on its button. Closes by itself after
    ///     the given time, or a default that depends on the kind of note.
    /// </summary>
    void ShowNote(string text, bool error = false, int? ms = null, string actionLabel = null, Func<Task> action = null)
    {
        // Cleared so the button cannot undo an earlier command while a note is showing.
        _undoShown = null;
        _noteAction = action;
        UndoBar.Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
        UndoBar.Title = text;
        UndoBar.Message = "";
        UndoButton.Content = actionLabel ?? "Undo";
        UndoButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        UndoBar.IsOpen = true;
        // An explicit time wins; otherwise an error stays 7000 ms, a plain notice 3000 ms, and a
        // note with an action as long as the undo bar.
        StartUndoTimer(ms ?? (error ? 7000 : action == null ? 3000 : UndoMs));
    }

    void StartUndoTimer(int ms)
    {
        _undoTimer ??= DispatcherQueue.CreateTimer();
        // Stopped first so a new bar restarts the full interval instead of closing early on the
        // old one.
        _undoTimer.Stop();
        _undoTimer.Interval = TimeSpan.FromMilliseconds(ms);
        _undoTimer.IsRepeating = false;
        // Unhooked before hooking so repeated calls leave exactly one handler on the shared timer.
        _undoTimer.Tick -= OnUndoTimer;
        _undoTimer.Tick += OnUndoTimer;
        _undoTimer.Start();
    }

    void OnUndoTimer(DispatcherQueueTimer t, object o) => HideUndo();

    /// <summary>
    ///     When focus sits inside something that is about to close, it is moved to
    ///     the thread list (or the page when the list is hidden) first, so closing
    ///     a thing never strands the focus.
    /// </summary>
    void RescueFocusFrom(DependencyObject container)
    {
        if (XamlRoot is null) return;
        // Walk up from the focused element; only act when it lies inside the container.
        for (var f = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject; f is not null; f = VisualTreeHelper.GetParent(f))
        {
            // Only the container itself counts; focus anywhere else leaves things as they are.
            if (f != container) continue;
            if (ThreadList.Visibility == Visibility.Visible) ThreadList.Focus(FocusState.Programmatic);
            else Focus(FocusState.Programmatic);
            return;
        }
    }

    void HideUndo()
    {
        // Focus is moved out before the bar closes, so it is not left on a hidden button.
        RescueFocusFrom(UndoBar);
        _undoTimer?.Stop();
        UndoBar.IsOpen = false;
        _undoShown = null;
    }

    async void OnUndoClick(object sender, RoutedEventArgs e)
    {
        // A note's own action takes precedence over undo; the bar is hidden before it runs.
        if (_noteAction is { } next)
        {
            HideUndo();
            await next();
            return;
        }

        // Read before HideUndo, which clears the shown entry.
        var entry = _undoShown;
        HideUndo();
        if (entry is null) return;
        await _runner.UndoAsync(entry);
        // Only after the undo has run is the remembered thread opened again; it is cleared first
        // so a later Undo does not reopen it.
        if (_leftThreadId is { } back)
        {
            _leftThreadId = null;
            await OpenThreadAsync(back);
        }
    }

    /// <summary>
    ///     Standard confirm dialog (irreversible actions such as deleting a mailbox):
    ///     resolves whether the user pressed the primary button.
    /// </summary>
    async Task<bool> ConfirmAsync(string title, string text, string primary)
    {
        // Without a XamlRoot no dialog can be shown, and this counts as declined.
        if (XamlRoot is null) return false;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    static FontIcon Icon(string glyph) => new() { Glyph = glyph };

    /// <summary>
    ///     The shortcut as it is written in menus, or empty when no key is bound.
    /// </summary>
    string KeyHint(string id)
    {
        var keys = _keys.KeysFor(id);
        return keys is { Length: > 0 } ? ShortcutModel.Display(keys) : "";
    }

    /// <summary>
    ///     Menu item whose hint is the effective key mapping at that time.
    /// </summary>
    MenuFlyoutItem Item(string text, string glyph, Func<Task> act, string shortcut = null, string auto = null)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = Icon(glyph) };
        if (shortcut is not null)
        {
            var hint = KeyHint(shortcut);
            // With no bound key the hint is left at its default.
            if (hint is { Length: > 0 }) item.KeyboardAcceleratorTextOverride = hint;
        }
        if (auto is not null) AutomationProperties.SetAutomationId(item, auto);
        // The action is also kept on the item so other code can reach it without the click
        // handler.
        item.Tag = act;
        item.Click += async (_, _) => await act();
        return item;
    }

    /// <summary>
    ///     Snooze menu: wake-up moments calculated from now (BASE.md §Time presets),
    ///     custom at the end and removal when already snoozed.
    /// </summary>
    MenuFlyoutSubItem SnoozeMenu(IReadOnlyList<string> ids)
    {
        var sub = new MenuFlyoutSubItem { Text = "Snooze", Icon = Icon("\uE823") };
        AutomationProperties.SetAutomationId(sub, "MenuSnooze");
        foreach (var preset in Presets.Snooze(DateTime.Now))
        {
            var item = Item(preset.Label, "\uE916", () => Snooze(ids, preset.Local), null, "Snooze-" + preset.Id);
            // The preset's own hint replaces the key hint that Item would give.
            item.KeyboardAcceleratorTextOverride = Presets.Hint(preset, DateTime.Now, null);
            sub.Items.Add(item);
        }
        sub.Items.Add(new MenuFlyoutSeparator());
        sub.Items.Add(Item("Pick a date and time…", "\uE787", () => PickSnoozeAsync(ids), null, "Snooze-custom"));
        // Unsnooze is offered when any selected thread is snoozed, not only when all are.
        if (ids.Any(id => Summary(id)?.SnoozedUntil is not null))
            sub.Items.Add(Item("Unsnooze", "\uE715", () => Unsnooze(ids), null, "Snooze-remove"));
        return sub;
    }

    /// <summary>
    ///     The same for follow-up reminders: presets calculated from now, custom at
    ///     the end and removal when one is already set.
    /// </summary>
    MenuFlyoutSubItem FollowUpMenu(IReadOnlyList<string> ids)
    {
        var sub = new MenuFlyoutSubItem { Text = "Follow up", Icon = Icon("\uEA8F") };
        AutomationProperties.SetAutomationId(sub, "MenuFollowUp");
        // Disabled item used as a heading for the presets below.
        sub.Items.Add(new MenuFlyoutItem { Text = "Remind me if nobody has replied by…", IsEnabled = false });
        foreach (var preset in Presets.FollowUp(DateTime.Now))
        {
            var item = Item(preset.Label, "\uE916", () => FollowUp(ids, preset.Local), null, "FollowUp-" + preset.Id);
            item.KeyboardAcceleratorTextOverride = Presets.Hint(preset, DateTime.Now, null);
            sub.Items.Add(item);
        }
        sub.Items.Add(new MenuFlyoutSeparator());
        sub.Items.Add(Item("Pick a date and time…", "\uE787", () => PickFollowUpAsync(ids), null, "FollowUp-custom"));
        if (ids.Any(id => Summary(id)?.FollowUpAt is not null))
            sub.Items.Add(Item("Remove follow-up", "\uE711", () => FollowUp(ids, null), null, "FollowUp-remove"));
        return sub;
    }

    MenuFlyoutSubItem MoveMenu(IReadOnlyList<string> ids)
    {
        var sub = new MenuFlyoutSubItem { Text = "Move to", Icon = Icon("\uE8DE") };
        AutomationProperties.SetAutomationId(sub, "MenuMove");
        // The mailboxes holding any selected thread; unknown ids are skipped. When none are known,
        // every mailbox is offered.
        var mailboxes = ids.Select(Summary).Where(t => t is not null).SelectMany(t => t.MailboxIds).ToHashSet();
        foreach (var box in _s.State.Mailboxes.Where(m => mailboxes.Count == 0 || mailboxes.Contains(m.Id)))
        {
            var boxMenu = new MenuFlyoutSubItem
            {
                Text = box.Email,
                Icon = new FontIcon { Glyph = "\uEA3B", Foreground = Ui.Brush(box.Color) },
            };
            // Only selectable folders, minus drafts, sent, all and starred.
            foreach (var f in _s.State.FoldersOf(box.Id).Where(f => f.Selectable && f.Role != "drafts" && f.Role != "sent" && f.Role != "all" && f.Role != "starred"))
            {
                var item = Item(f.Path.Replace("/", " › ", StringComparison.Ordinal), FolderGlyph(f.Role), () => Move(ids, f), null, "Move-" + f.Id);
                boxMenu.Items.Add(item);
            }

            // With one mailbox its folders go straight into this menu; a list copy is iterated
            // because items are removed while moving.
            if (mailboxes.Count == 1)
                // open on a single mailbox: its folders directly, no further sub-menu level
                foreach (var entry in boxMenu.Items.ToList()) { boxMenu.Items.Remove(entry); sub.Items.Add(entry); }
            else
                sub.Items.Add(boxMenu);
        }

        // Keeps the submenu from opening empty when no mailbox has a folder to move to.
        if (sub.Items.Count == 0) sub.Items.Add(new MenuFlyoutItem { Text = "No folder to move to", IsEnabled = false });
        return sub;
    }

    MenuFlyoutSubItem TagMenu(IReadOnlyList<string> ids)
    {
        var sub = new MenuFlyoutSubItem { Text = "Tags", Icon = Icon("\uE8EC") };
        AutomationProperties.SetAutomationId(sub, "MenuTags");
        foreach (var tag in _s.State.Tags)
        {
            var tagId = tag.Id;
            bool Has(string id) => Summary(id)?.TagIds.Contains(tagId) == true;
            // An empty selection never counts as tagged; the click sets the tag unless every
            // thread already has it, in which case it removes it.
            var all = ids.Count > 0 && ids.All(Has);
            var item = new ToggleMenuFlyoutItem { Text = tag.Name, IsChecked = all };
            AutomationProperties.SetAutomationId(item, "Tag-" + tag.Id);
            item.Click += async (_, _) => await TagThreads(ids, tag, !all);
            sub.Items.Add(item);
        }

        // The separator only appears when tags are listed above it.
        if (_s.State.Tags.Count > 0) sub.Items.Add(new MenuFlyoutSeparator());
        sub.Items.Add(Item("New tag…", "\uE710", () => CreateTagAsync(ids), null, "Tag-new"));
        return sub;
    }

    #endregion
}
