/*
 * Builds the reader pane's controls for the shown thread: the command bar, the status chips, the
 * sender screener bar and the per-message menu, plus the mark-read-on-open behaviour.
 * UpdateReaderChrome rebuilds the chips and then calls BuildReaderBar and UpdateScreener.
 * BuildReaderBar skips its rebuild while a key built from the thread's state is unchanged. The
 * thread menu's items are moved into the bar's overflow through ToCommand. MarkReadOnOpenAsync
 * compares the shared fields _openedAt and _shownThreadId so that a delayed mark-read is dropped
 * once another open has happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;

namespace Postern.App.Views;

public sealed partial class MailPage
{
    private void BuildReaderBar()
    {
        // With no thread, both command lists are emptied and the cached key is reset, so the next
        // thread always forces a full rebuild.
        if (_detail == null)
        {
            ReaderBar.PrimaryCommands.Clear();
            ReaderBar.SecondaryCommands.Clear();
            _readerBarKey = null;
            return;
        }

        var id = _detail.Thread.Id;
        var ids = new[] { id };
        var t = _detail.Thread;
        var defaultReply = _s.Setting("defaultReply", "reply");
        // Picks the sender of the latest non-draft message whose address is non-empty and not one
        // of the user's own. It is null when no message qualifies, and then the Block item is left
        // out.
        var blockable = _detail.Messages.LastOrDefault(m => !m.IsDraft && m.From.Email.Length > 0 && !IsOwnAddress(m.From.Email))?.From.Email;

        // The key joins every input that changes the bar's contents, including the id and name of
        // every tag. Renaming any tag therefore forces a rebuild, while an identical key means the
        // current bar is already correct.
        var key = string.Join("|", id, t.Flagged, t.Pinned, t.Muted, t.FollowUpAt, t.SnoozedUntil,
            string.Join(",", t.TagIds), string.Join(",", _s.State.Tags.Select(x => x.Id + x.Name)),
            InTrashOrSpam, _query.View, defaultReply,
            blockable,
            _keys.SingleKeysOff);
        if (key == _readerBarKey) return;
        _readerBarKey = key;
        RescueFocusFrom(ReaderBar);

        ReaderBar.PrimaryCommands.Clear();
        ReaderBar.SecondaryCommands.Clear();

        // The default reply action goes first and the other one second. For example, with
        // defaultReply "replyAll" the order is Reply all, then Reply.
        ReaderBar.PrimaryCommands.Add(defaultReply == "replyAll"
            ? Bar("Reply all", "\uE8C2", () => ComposeFromThreadAsync(id, "replyAll"), auto: "ReaderReplyAll", shortcut: "thread.replyAll")
            : Bar("Reply", "\uE8CA", () => ComposeFromThreadAsync(id, "reply"), auto: "ReaderReply", shortcut: "thread.reply"));
        ReaderBar.PrimaryCommands.Add(defaultReply == "replyAll"
            ? Bar("Reply", "\uE8CA", () => ComposeFromThreadAsync(id, "reply"), auto: "ReaderReply", shortcut: "thread.reply")
            : Bar("Reply all", "\uE8C2", () => ComposeFromThreadAsync(id, "replyAll"), auto: "ReaderReplyAll", shortcut: "thread.replyAll"));
        ReaderBar.PrimaryCommands.Add(Bar("Forward", "\uE89C", () => ComposeFromThreadAsync(id, "forward"), auto: "ReaderForward", shortcut: "thread.forward"));
        ReaderBar.PrimaryCommands.Add(new AppBarSeparator());
        // In Trash or Spam this slot becomes Move to Inbox but keeps the ReaderArchive automation
        // id and the thread.archive shortcut. Delete forever gets no shortcut.
        ReaderBar.PrimaryCommands.Add(InTrashOrSpam
            ? Bar("Move to Inbox", "\uE715", () => MoveToInbox(ids), auto: "ReaderArchive", shortcut: "thread.archive")
            : Bar("Archive", "\uE7B8", () => Archive(ids), auto: "ReaderArchive", shortcut: "thread.archive"));
        ReaderBar.PrimaryCommands.Add(InTrashOrSpam
            ? Bar("Delete forever", "\uE74D", () => DeleteForever(ids), auto: "ReaderDelete")
            : Bar("Delete", "\uE74D", () => Trash(ids), auto: "ReaderDelete", shortcut: "thread.trash"));
        ReaderBar.PrimaryCommands.Add(LazyMenu("Snooze", "\uE823", "ReaderSnooze", SnoozeMenu, () => [id]));
        ReaderBar.PrimaryCommands.Add(LazyMenu("Move", "\uE8DE", "ReaderMove", MoveMenu, () => [id]));
        // The label and the toggle target are taken from t.Flagged at build time. They stay
        // correct because Flagged is part of the key, so a changed star state rebuilds the bar.
        ReaderBar.PrimaryCommands.Add(Bar(t.Flagged ? "Unstar" : "Star", t.Flagged ? "\uE735" : "\uE734",
            () => Star(ids, !t.Flagged), auto: "ReaderStar", shortcut: "thread.star"));
        ReaderBar.PrimaryCommands.Add(Bar("Mark as unread", "\uE715",
            () => MarkRead(ids, false), auto: "ReaderUnread", shortcut: "thread.unread"));

        // Each item is removed from the thread menu before its command is added, and the list is
        // copied first because the loop changes the collection it walks.
        var menu = ThreadMenu(ids, includeQuick: false);
        if (blockable != null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Item($"Block {blockable}", "\uF140", () => Block(blockable), null, "MenuBlock"));
        }
        foreach (var item in menu.Items.ToList())
        {
            menu.Items.Remove(item);
            ReaderBar.SecondaryCommands.Add(ToCommand(item));
        }
        foreach (var c in ReaderBar.PrimaryCommands.OfType<ICommandBarElement>())
        {
            var aid = c is DependencyObject element ? AutomationProperties.GetAutomationId(element) : "";
            c.DynamicOverflowOrder = aid switch
            {
                "ReaderStar" => 1,
                "ReaderUnread" => 2,
                "ReaderForward" => 3,
                "ReaderMove" => 4,
                "ReaderSnooze" => 5,
                "ReaderReplyAll" when defaultReply != "replyAll" => 6,
                "ReaderReply" when defaultReply == "replyAll" => 6,
                "" => 7,
                "ReaderDelete" => 8,
                "ReaderArchive" => 9,
                _ => 11
            };
        }
        // Any button whose label is outside this list (Star, Unstar, Mark as unread and any other)
        // is made icon-only and recorded in _iconOnly. The strings must match the labels passed to
        // Bar above, or a renamed button silently becomes icon-only.
        _iconOnly.Clear();
        foreach (var c in ReaderBar.PrimaryCommands.OfType<AppBarButton>())
        {
            if (c.Label is not ("Reply all" or "Reply" or "Forward" or "Archive" or "Delete" or "Move to Inbox" or "Delete forever"))
            {
                _iconOnly.Add(c);
                IconOnly(c, true);
            }
        }
    }

    /// <summary>
    /// Turns a flyout item into a bar command. Separators and unrecognised item types become
    /// AppBarSeparator. Icons are cloned and sub-item children are moved rather than shared,
    /// because a XAML element can have only one parent. The automation id is copied across.
    /// </summary>
    private static ICommandBarElement ToCommand(MenuFlyoutItemBase item)
    {
        AppBarButton c;
        switch (item)
        {
            case MenuFlyoutSeparator:
                return new AppBarSeparator();
            case MenuFlyoutSubItem sub:
                {
                    var menu = new MenuFlyout();
                    foreach (var x in sub.Items.ToList()) { sub.Items.Remove(x); menu.Items.Add(x); }
                    c = new AppBarButton { Label = sub.Text, Icon = CloneIcon(sub.Icon), Flyout = menu };
                    break;
                }
            case MenuFlyoutItem mi:
                {
                    c = new AppBarButton { Label = mi.Text, Icon = CloneIcon(mi.Icon), IsEnabled = mi.IsEnabled };
                    if (!string.IsNullOrEmpty(mi.KeyboardAcceleratorTextOverride))
                        c.KeyboardAcceleratorTextOverride = mi.KeyboardAcceleratorTextOverride;
                    // Only items whose Tag holds a Func<Task> get a click handler; any other item
                    // produces a button that does nothing when pressed.
                    if (mi.Tag is Func<Task> a)
                        c.Click += async (_, _) => await a();
                    break;
                }
            default:
                return new AppBarSeparator();
        }
        AutomationProperties.SetAutomationId(c, AutomationProperties.GetAutomationId(item));
        return c;
    }

    /// <summary>
    /// Compares case-insensitively against every mailbox address and the signed-in user's address.
    /// A null User only makes the second comparison false.
    /// </summary>
    private bool IsOwnAddress(string email)
        => _s.State.Mailboxes.Any(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase))
            || string.Equals(_s.State.User?.Email, email, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The chips are cleared and rebuilt on every call, while the bar rebuild is still gated by its
    /// key.
    /// </summary>
    private void UpdateReaderChrome()
    {
        if (_detail == null) return;
        var t = _detail.Thread;
        var ids = new[] { t.Id };

        ReaderChips.Items.Clear();
        // A snooze time that has already passed shows no chip. A follow-up chip is shown whatever
        // its time.
        if (t.SnoozedUntil is { } snooze && snooze > DateTimeOffset.UtcNow)
            ReaderChips.Items.Add(FolderChip($"Snoozed until {Presets.Describe(snooze.LocalDateTime, DateTime.Now)}",
                "\uE823", "ChipSnoozed", "Unsnooze", () => Unsnooze(ids)));
        if (t.FollowUpAt is { } fu)
            ReaderChips.Items.Add(FolderChip($"Follow-up {Presets.Describe(fu.LocalDateTime, DateTime.Now)}",
                "\uEA8F", "ChipFollowUp", "Remove the follow-up", () => FollowUp(ids, null)));
        if (t.Muted)
            ReaderChips.Items.Add(FolderChip("Muted", "\uE74F", "ChipMuted", "Unmute", () => Mute(ids, false)));
        // Tag ids with no matching tag in state are skipped.
        foreach (var tagId in t.TagIds)
            if (_s.State.Tag(tagId) is { } tag)
                ReaderChips.Items.Add(FolderChip(tag.Name, "", "ChipTag-" + tag.Id, "Remove the tag " + tag.Name, () => TagThreads(ids, tag, false), Ui.Brush(tag.Color)));
        if (_detail.Messages.Any(m => m.ListUnsubscribe != null))
            ReaderChips.Items.Add(FolderChip("Unsubscribe", "\uE8F8", "ChipUnsubscribe", "Unsubscribe from this mailing list", () => UnsubscribeAsync(t.Id)));

        ReaderChips.Visibility = ReaderChips.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        BuildReaderBar();
        UpdateScreener();
    }

    /// <summary>
    /// Maps any theme other than Dark to Light, so the element uses a concrete theme instead of
    /// inheriting one.
    /// </summary>
    private void PinTheme(FrameworkElement e)
        => e.RequestedTheme = ActualTheme == ElementTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;

    private void UpdateScreener()
    {
        var t = _detail?.Thread;
        // The bar opens only for screened threads that have at least one message, and it names the
        // sender of the first message.
        if (t == null || !t.Screened || _detail.Messages.Count == 0)
        {
            ScreenerBar.IsOpen = false;
            return;
        }
        var from = _detail.Messages[0].From;
        // Falls back to the email address when the sender's name is empty.
        ScreenerBar.Title = (string.IsNullOrEmpty(from.Name) ? from.Email : from.Name) + " is writing to you for the first time.";
        ScreenerBar.Message = "Let them into your Inbox, or screen them out: their mail then skips the Inbox.";
        var allow = new Button { Content = "Allow", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        AutomationProperties.SetAutomationId(allow, "ScreenerAllow");
        allow.Click += async (_, _) => await Screen(from.Email, "allow", [t.Id]);
        var block = new Button { Content = "Screen out" };
        AutomationProperties.SetAutomationId(block, "ScreenerBlock");
        block.Click += async (_, _) => await Screen(from.Email, "block", [t.Id]);
        ScreenerBar.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12),
            Children = { allow, block }
        };
        PinTheme(ScreenerBar);
        ScreenerBar.IsOpen = true;
    }

    /// <summary>
    /// Any setting value other than "never" or "delay" marks the thread read at once. In delay
    /// mode, suppose thread A is opened and, within 2 seconds, B is opened or A is reopened. Then
    /// the shown id or _openedAt no longer matches, so this call exits and the later call decides.
    /// </summary>
    private async Task MarkReadOnOpenAsync(ThreadDetail d)
    {
        if (d.Thread.UnreadCount == 0)
            return;
        var mode = _s.Setting("markReadOnOpen", "immediately");
        if (mode == "never")
            return;
        // _openedAt is stamped in immediate mode as well, which also cancels a pending delayed
        // call.
        var opened = _openedAt = DateTimeOffset.UtcNow;
        if (mode == "delay")
        {
            await Task.Delay(2000);
            if (_openedAt != opened || _shownThreadId != d.Thread.Id)
                return;
        }
        await _runner.RunAsync("", [MailCommand.MarkRead([d.Thread.Id], true)]);
    }

    private void OnMessageMore(object sender, RoutedEventArgs e)
    {
        var m = _shownMessage;
        if (m == null) return;
        MessageMenu(m).ShowAt(MsgMore);
    }

    private void OnMessageContextRequested(UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs e)
    {
        // When the source's DataContext is not a MessageItem, the event is left unhandled for
        // other handlers.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not MessageItem mi) return;
        e.Handled = true;
        var menu = MessageMenu(mi.Message);
        // Without a position, as with a keyboard-invoked menu, the menu is anchored to the list
        // itself.
        if (e.TryGetPosition(MessageList, out var point))
            menu.ShowAt(MessageList, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = point });
        else
            menu.ShowAt(MessageList);
    }

    private async void OnReplyMessage(object sender, RoutedEventArgs e)
    {
        var m = _shownMessage;
        if (m != null)
            await ComposeFromMessageAsync(m.Id, _s.Setting("defaultReply", "reply"));
    }

    /// <summary>
    /// The VIP state is read from the shown thread, not from this message. The VIP and Block items
    /// are omitted for the user's own addresses.
    /// </summary>
    private MenuFlyout MessageMenu(Message m)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Item("Reply", "\uE8CA", () => ComposeFromMessageAsync(m.Id, "reply"), null, "MsgMenuReply"));
        menu.Items.Add(Item("Reply all", "\uE8C2", () => ComposeFromMessageAsync(m.Id, "replyAll"), null, "MsgMenuReplyAll"));
        menu.Items.Add(Item("Forward", "\uE89C", () => ComposeFromMessageAsync(m.Id, "forward"), null, "MsgMenuForward"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Mark as unread from here", "\uE715", () => MarkUnreadFrom(m), null, "MsgMenuUnread"));
        menu.Items.Add(Item("Copy sender address", "\uE8C8", () =>
        {
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(m.From.Email);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            ShowNote("Address copied", false);
            // Copying is synchronous, so it returns a completed task to fit the Func<Task> that
            // Item takes.
            return Task.CompletedTask;
        }, null, "MsgMenuCopy"));
        if (!IsOwnAddress(m.From.Email))
        {
            var vip = _detail?.Thread.IsVip ?? false;
            menu.Items.Add(Item(vip ? "Remove VIP" : $"Mark {m.From.Email} as VIP", "\uE734",
                () => Vip(m.From.Email, !vip), null, "MsgMenuVip"));
        }
        menu.Items.Add(Item("View source", "\uE943", () => ShowSourceAsync(m), null, "MsgMenuSource"));
        menu.Items.Add(Item("Print conversation…", "\uE749", () => OpenConversationWindowAsync(m.ThreadId, true), null, "MsgMenuPrint"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Move this message to Trash", "\uE74D", () => TrashMessage(m), null, "MsgMenuTrash"));
        if (!IsOwnAddress(m.From.Email))
            menu.Items.Add(Item($"Block {m.From.Email}", "\uF140", () => Block(m.From.Email), null, "MsgMenuBlock"));
        return menu;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_', uses "message" for blank input and
    /// truncates to 80 characters. On Windows, "Q3: plan" becomes "Q3_ plan".
    /// </summary>
    private static string SafeName(string s)
    {
        var n = string.Concat((string.IsNullOrWhiteSpace(s) ? "message" : s).Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return n.Length > 80 ? n[..80] : n;
    }

    private Task OpenConversationWindowAsync(string threadId, bool print)
    {
        // Without an API client nothing opens. A completed task is returned either way so that the
        // method fits Item's Func<Task>.
        if (_s.Api == null) return Task.CompletedTask;
        ConversationWindow.Open(_s, threadId, print);
        return Task.CompletedTask;
    }
}
