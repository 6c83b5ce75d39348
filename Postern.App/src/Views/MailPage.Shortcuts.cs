/*
 * Turns key presses on the mail page into shortcut ids and carries them out, and keeps the list's
 * look in step with settings. Key-down events handle named keys, function keys and Ctrl/Alt
 * combinations, while character events handle printed characters; both skip input while a popup is
 * open or a text control has focus, and both build a combo string for Dispatch. Dispatch asks
 * _keys to match the combo and hands any resulting id to RunShortcutAsync, which maps it to
 * navigation, selection, conversation actions, compose windows or a view change. The rest builds
 * the images bar, list previews and the empty-list text for each view.
 */
using System.Text.Json.Nodes;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Postern.Core.Compose;
using Postern.Core.Models;
using Postern.Core.Settings;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views;

/// <summary>
/// The mail itself: thread list, message reader, search, selection, and the
/// actions you can take on a conversation.
/// </summary>
public sealed partial class MailPage : UserControl, ICommandContext
{
    // ---- Compose ----
    // Reply/Reply all/Forward open a compose window for the conversation's
    // most recent non-draft message.

    private Task ComposeFromThreadAsync(string threadId, string mode)
    {
        // The loaded detail is used only when it belongs to the same conversation; otherwise last
        // stays null and the conversation is fetched fresh.
        var last = _detail?.Thread.Id == threadId
            ? _detail.Messages.LastOrDefault(m => !m.IsDraft)
            : null;
        return last is null ? ComposeForThreadAsync(threadId, mode) : ComposeFromMessageAsync(last.Id, mode);
    }

    private async Task ComposeForThreadAsync(string threadId, string mode)
    {
        try
        {
            // A failed fetch shows a note instead of throwing. If the conversation has no
            // non-draft message, nothing opens and no note appears.
            var t = await _s.Api.GetThreadAsync(threadId);
            if (t.Messages.LastOrDefault(m => !m.IsDraft) is { } last)
                await ComposeFromMessageAsync(last.Id, mode);
        }
        catch (PosternApiException e) { ShowNote("Couldn't open the conversation. " + e.Message, true); }
    }

    /// <summary>
    /// Opening the window is synchronous; returning a completed Task lets ComposeFromThreadAsync
    /// hand back either path as one Task.
    /// </summary>
    private Task ComposeFromMessageAsync(string messageId, string mode)
    {
        ComposeWindow.Open(_s, new ComposeRequest(Mode: mode, MessageId: messageId));
        return Task.CompletedTask;
    }

    public void NewMessage() => ComposeWindow.Open(_s, new ComposeRequest(Mode: "new"));

    // ---- shortcuts ----

    private static bool Typing(object? focused) => focused is TextBox or AutoSuggestBox or PasswordBox
        or RichEditBox or Microsoft.UI.Xaml.Controls.WebView2 or ComboBox;

    /// <summary>
    /// Tooltips count as open popups, so they are excluded here; otherwise a hovering tooltip would
    /// swallow every shortcut.
    /// </summary>
    private bool PopupOpen() => XamlRoot is not null &&
        VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Any(p => p.IsOpen && p.Child is not ToolTip);

    private void OnShortcutKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (PopupOpen()) return; // the recorder and the palette catch their own keys
        VirtualKey key = e.Key;
        // A modifier pressed on its own returns here; the shortcut is read when the next,
        // non-modifier key arrives with the modifier still down.
        if (Settings.ShortcutRecorderDialog.Modifiers.Contains(key)) return; // wait for the real key
        bool ctrl = Settings.ShortcutRecorderDialog.Down(VirtualKey.Control);
        bool alt = Settings.ShortcutRecorderDialog.Down(VirtualKey.Menu);
        bool shift = Settings.ShortcutRecorderDialog.Down(VirtualKey.Shift);
        // AltGr arrives as ctrl+alt. It is someone typing, not a shortcut.
        if (ctrl && alt) return;
        // Without Ctrl or Alt, only named keys and F1 to F24 are handled here. Any other plain or
        // Shift-only key returns and reaches OnShortcutCharacter as a character instead.
        bool reserved = Settings.ShortcutRecorderDialog.Named.ContainsKey(key) || (key >= VirtualKey.F1 && key <= VirtualKey.F24);
        if (!reserved && !ctrl && !alt) return;
        string? name = Settings.ShortcutRecorderDialog.KeyName(key);
        if (name is null) return; // keys past F24 and anything else the strings don't know
        // The focused element decides whether the user is typing, which changes both Escape
        // handling and what _keys will match.
        object? focused = FocusManager.GetFocusedElement(XamlRoot);
        bool typing = Typing(focused);
        // esc clears a multiple selection, or else leaves the reader.
        if (key == VirtualKey.Escape && !typing)
        {
            // A multiple selection takes priority: with two rows selected, or multiselect mode on,
            // Escape clears the selection and leaves the reader as it is.
            if (ThreadList.SelectedItems.Count > 1 || ThreadList.SelectionMode == ListViewSelectionMode.Multiple)
            { ClearSelection(); e.Handled = true; return; }
            // With no selection to clear, Escape closes the shown conversation, clears
            // _leftThreadId and returns keyboard focus to the list.
            if (_shownThreadId is { } idToStop)
            { LeaveReader(idToStop); _leftThreadId = null; ThreadList.Focus(FocusState.Keyboard); e.Handled = true; return; }
            return;
        }
        // enter falls through to the focused control unless a conversation
        // row has the focus, not just whichever is selected.
        if (key == VirtualKey.Enter && !ctrl && !alt && !shift && FocusedThread(focused) is not null)
        {
            _ = RunShortcutAsync("nav.open");
            e.Handled = true;
            return;
        }
        // Up, Down and Enter without Ctrl are left to the focused control even when Alt or Shift
        // is held; with Ctrl they go through Dispatch.
        if (key is VirtualKey.Up or VirtualKey.Down or VirtualKey.Enter && !ctrl) return;
        if (Dispatch(ShortcutModel.Combo(name, ctrl, alt, shift), typing)) e.Handled = true;
    }

    private void OnShortcutCharacter(UIElement sender, Microsoft.UI.Xaml.Input.CharacterReceivedRoutedEventArgs e)
    {
        char ch = e.Character;
        // Control characters, whitespace and lone surrogate halves never count as shortcuts, so a
        // character outside the basic plane is never dispatched.
        if (char.IsControl(ch) || char.IsWhiteSpace(ch) || char.IsSurrogate(ch)) return;
        if (PopupOpen()) return;
        bool ctrl = Settings.ShortcutRecorderDialog.Down(VirtualKey.Control);
        bool alt = Settings.ShortcutRecorderDialog.Down(VirtualKey.Menu);
        // Ctrl or Alt alone means OnShortcutKeyDown already handled the key; both together is
        // AltGr, which still produces a character and passes on.
        if ((ctrl || alt) && !(ctrl && alt)) return; // altgr is both, and is still writing
        if (Typing(FocusManager.GetFocusedElement(XamlRoot))) return;
        // The last argument marks AltGr, so a character typed with AltGr gets a combo distinct
        // from the same character typed plainly.
        string combo = ShortcutModel.Combo(ch.ToString(), ctrl, alt,
            Settings.ShortcutRecorderDialog.Down(VirtualKey.Shift), ctrl && alt);
        if (Dispatch(combo, false)) e.Handled = true;
    }

    // Shift with a single-key selection toggle extends the selection instead,
    // as long as nobody is typing.
    private bool Dispatch(string combo, bool typing)
    {
        // While single-key shortcuts are on and nobody is typing, Shift with a one-character
        // toggle key extends the selection. For example, with toggle bound to x, the combo shift+x
        // runs select.extend and never reaches _keys.
        if (!typing && !_keys.SingleKeysOff)
        {
            string? toggle = _keys.KeysFor("select.toggle");
            if (toggle is { Length: 1 } && combo == "shift+" + toggle)
            { _ = RunShortcutAsync("select.extend"); return true; }
        }
        // Feed returns null when the combo is not a shortcut, so the event stays unhandled. It
        // returns an empty id when the key is taken without running anything, which still marks
        // the event handled.
        string? id = _keys.Feed(combo, DateTimeOffset.UtcNow, typing);
        if (id is null) return false;
        if (id.Length == 0) return true;
        _ = RunShortcutAsync(id);
        return true;
    }

    /// <summary>Run one shortcut by its id.</summary>
    public async Task RunShortcutAsync(string id)
    {
        // The targets are read once before the switch, so every action in this call works on the
        // same set of conversations.
        var ids = Targets();
        // An id with no matching case, including a reply, reply all or forward without exactly one
        // target, does nothing.
        switch (id)
        {
            case "nav.next": MoveFocus(1); break;
            case "nav.prev": MoveFocus(-1); break;
            case "nav.open": OpenFocused(); break;
            case "nav.back":
                if (_shownThreadId is { } idToStop)
                { LeaveReader(idToStop); _leftThreadId = null; ThreadList.Focus(FocusState.Keyboard); }
                break;
            case "nav.search": FocusSearch(); break;
            case "select.toggle":
            {
                // The conversation the focus is on, else the selected one; turning
                // multiselect on keeps what was already selected.
                var item = FocusedThread(FocusManager.GetFocusedElement(XamlRoot))
                    ?? ThreadList.SelectedItem as ThreadItem;
                // off records whether multiselect was off before this press; it decides below
                // whether an already selected row is removed.
                bool off = ThreadList.SelectionMode != ListViewSelectionMode.Multiple;
                // _suppressThread is raised only while the mode and selection change, and lowered
                // again before UpdateSelectionUi runs.
                _suppressThread = true;
                if (off) ThreadList.SelectionMode = ListViewSelectionMode.Multiple;
                if (item is not null)
                {
                    // Turning multiselect on never deselects: a row that is already selected stays
                    // selected. Once the mode is on, pressing again on a selected row removes it.
                    if (!ThreadList.SelectedItems.Contains(item)) ThreadList.SelectedItems.Add(item);
                    else if (!off) ThreadList.SelectedItems.Remove(item);
                    // The toggled row becomes the anchor, whether it was added or removed.
                    _anchorId = item.Id;
                }
                _suppressThread = false;
                UpdateSelectionUi();
                break;
            }
            case "select.all":
                ThreadList.SelectionMode = ListViewSelectionMode.Multiple;
                SelectAllRows();
                UpdateSelectionUi();
                break;
            case "select.extend": ExtendSelectionByKey(); break;
            case "thread.archive": await Archive(ids); break;
            case "thread.trash":
                // Inside trash or spam the same key deletes permanently rather than moving to
                // trash again.
                if (InTrashOrSpam) await DeleteForever(ids);
                else await Trash(ids);
                break;
            // The flag is true outside the spam view and false inside it, so one key marks
            // conversations as spam or takes them back out.
            case "thread.spam": await Spam(ids, _query.View != "spam"); break;
            case "thread.star": await Star(ids, null); break;
            case "thread.snooze": ShowMenuFor("ReaderSnooze", () => SnoozeMenu(ids)); break;
            case "thread.followUp": ShowMenuFor("ReaderBar", () => FollowUpMenu(ids)); break;
            case "thread.pin": await Pin(ids, null); break;
            case "thread.mute": await Mute(ids, null); break;
            case "thread.move": ShowMenuFor("ReaderMove", () => MoveMenu(ids)); break;
            case "thread.tag": ShowMenuFor("ReaderBar", () => TagMenu(ids)); break;
            case "thread.read": await MarkRead(ids, true); break;
            case "thread.unread": await MarkRead(ids, false); break;
            case "app.undo": await UndoLastAsync(); break;
            // Reply, reply all and forward need exactly one target; with several selected the
            // guard fails and the shortcut does nothing.
            case "thread.reply" when ids.Count == 1: await ComposeFromThreadAsync(ids[0], "reply"); break;
            case "thread.replyAll" when ids.Count == 1: await ComposeFromThreadAsync(ids[0], "replyAll"); break;
            case "thread.forward" when ids.Count == 1: await ComposeFromThreadAsync(ids[0], "forward"); break;
            case "compose.new": NewMessage(); break;
            case "go.inbox": SelectNav("view:inbox"); break;
            case "go.starred": SelectNav("view:starred"); break;
            case "go.snoozed": SelectNav("view:snoozed"); break;
            case "go.sent": SelectNav("view:sent"); break;
            case "go.drafts": SelectNav("view:drafts"); break;
            case "go.archive": SelectNav("view:archive"); break;
            case "go.all": SelectNav("view:all"); break;
            case "go.settings": Settings.SettingsWindow.Open(_s, null); break;
            case "app.palette": await OpenPaletteAsync(); break;
            case "app.help": await ShowShortcutsAsync(); break;
            case "app.sidebar": ToggleSidebar(); break;
        }
    }

    /// <summary>The conversation row the focus is on, if any.</summary>
    private ThreadItem? FocusedThread(object? focused) => focused is ListViewItem row
        && ThreadList.ItemFromContainer(row) is ThreadItem { IsHeader: false } t ? t : null;

    private void OpenFocused()
    {
        // The focused row wins over the selected one; header rows are never opened.
        var item = FocusedThread(FocusManager.GetFocusedElement(XamlRoot)) ?? ThreadList.SelectedItem as ThreadItem;
        if (item is null || item.IsHeader) return;
        // Opening a row leaves multiselect mode and returns the list to Extended selection.
        if (ThreadList.SelectionMode == ListViewSelectionMode.Multiple) ThreadList.SelectionMode = ListViewSelectionMode.Extended;
        // Reopening the conversation already shown leaves it as it is.
        if (_shownThreadId == item.Id) return;
        // The selection is reduced to just this row before the conversation loads.
        ThreadList.SelectedItems.Clear();
        ThreadList.SelectedItem = item;
        if (_shownThreadId != item.Id) _ = ShowThreadAsync(item.Id, false);
    }

    private void MoveFocus(int delta)
    {
        if (_threads is null) { return; }
        var rows = _threads.Rows.ToList();
        if (rows.Count == 0) { return; }
        // With no selected row i is -1, so next lands on the first row, and previous also clamps
        // to the first. On the last row, next stays on the last row because of the clamp.
        int i = ThreadList.SelectedItem is ThreadItem cur ? rows.IndexOf(cur) : -1;
        var t = rows[Math.Clamp(i + delta, 0, rows.Count - 1)];
        ThreadList.SelectedItems.Clear();
        ThreadList.SelectedItem = t;
        ThreadList.ScrollIntoView(t);
    }

    /// <summary>
    /// Shows a submenu's items as a flyout, anchored to the reader bar (or one of
    /// its visible buttons) while the reader is shown, else to the list.
    /// </summary>
    private void ShowMenuFor(string anchorId, Func<MenuFlyoutSubItem> build)
    {
        // With no target conversations no menu is shown at all.
        if (Targets().Count == 0) { return; }
        var flyout = new MenuFlyout();
        var sub = build();
        // The items are moved rather than shared, since a XAML element can have only one parent;
        // the list is copied first so removing items does not disturb the loop.
        foreach (var item in sub.Items.ToList()) { sub.Items.Remove(item); flyout.Items.Add(item); }
        // A button that is missing or sitting in the overflow area yields null, as does a hidden
        // reader, and the flyout then opens at the thread list.
        FrameworkElement? anchor = Reader.Visibility == Visibility.Visible
            ? (anchorId == "ReaderBar"
                ? ReaderBar
                : ReaderBar.PrimaryCommands.OfType<AppBarButton>()
                    .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == anchorId && !b.IsInOverflow))
            : null;
        flyout.ShowAt(anchor ?? ThreadList);
    }

    private void ToggleSidebar()
    {
        var nav = RootGrid.ColumnDefinitions[0];
        // Any nonzero width collapses the sidebar to 0; a zero width restores it to 264.
        nav.Width = nav.Width.Value > 0 ? new GridLength(0) : new GridLength(264);
    }

    // ---- appearance ----

    /// <summary>
    /// Switches the list between the compact and the comfortable row template
    /// when the density setting changes.
    /// </summary>
    private void ApplyDensity()
    {
        // A missing density setting counts as comfortable. The template selector is rebuilt only
        // when the value actually changes.
        bool compact = _s.Setting("density", "comfortable") == "compact";
        if (_compact == compact) return;
        _compact = compact;
        ThreadList.ItemTemplateSelector = new ThreadTemplateSelector
        {
            Row = (DataTemplate)Resources[compact ? "ThreadTemplateCompact" : "ThreadTemplate"],
            Header = (DataTemplate)Resources["ThreadHeaderTemplate"],
        };
    }

    private bool ImagesShown
    {
        get => ImagesBar.Visibility == Visibility.Visible;
        set { if (value) { PinTheme(ImagesBar); } ImagesBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    }

    private void OnHideImagesBar(object sender, RoutedEventArgs e) => ImagesShown = false;

    private void BuildImagesBar(Message m)
    {
        Microsoft.UI.Xaml.Controls.HyperlinkButton Link(string label, string auto, Func<Task> act)
        {
            var h = new Microsoft.UI.Xaml.Controls.HyperlinkButton { Content = label, Padding = new Thickness(6, 3, 6, 3) };
            AutomationProperties.SetAutomationId(h, auto);
            h.Click += async (_, _) => await act();
            return h;
        }
        var panel = new Postern.App.Views.Compose.WrapPanel { HorizontalSpacing = 2, VerticalSpacing = 0, StretchLast = false };
        var label = new TextBlock { Text = "Images from the internet are hidden, so the sender can't tell you opened this.", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(label);
        // Show images reloads whichever message is shown at click time, not necessarily m.
        panel.Children.Add(Link("Show images", "ImagesShow", async () => { if (_shownMessage is { } msg) await ShowMessageAsync(msg, "load"); }));
        string sender = m.From.Email;
        // No allow links are offered when the sender address is empty or belongs to the user.
        if (sender.Length > 0 && !IsOwnAddress(sender))
        {
            panel.Children.Add(Link($"Always from {sender}", "ImagesAlwaysSender", () => AllowImages(sender)));
            string domain = sender.Contains('@') ? sender[(sender.IndexOf('@') + 1)..] : "";
            // Domains on the FreeMail list get no domain link, so only the single sender can be
            // allowed for them. The domain rule is passed with a leading '@'.
            if (domain.Length > 0 && !FreeMail.Contains(domain))
                panel.Children.Add(Link($"Always from {domain}", "ImagesAlwaysDomain", () => AllowImages("@" + domain)));
        }
        ImagesContent.Content = panel;
    }

    /// <summary>
    /// What the list shows under the subject: the body as plain text, with
    /// whitespace collapsed to single spaces and cut to 160 characters.
    /// </summary>
    private static string Preview(string html)
    {
        // A null or empty body gives an empty preview without parsing.
        if (string.IsNullOrEmpty(html)) { return ""; }
        string text = DraftHtml.ToText(DraftHtml.Split(html, true).Body);
        // Splitting on the four whitespace characters and dropping empty parts collapses runs of
        // them: "Hi\r\n  there\tyou" becomes "Hi there you".
        text = string.Join(' ', text.Split(['\r', '\n', '\t', ' '], StringSplitOptions.RemoveEmptyEntries));
        // The cut is a hard slice at 160 characters with no ellipsis added.
        return text.Length > 160 ? text[..160] : text;
    }

    // ---- Empty states ----

    private void SetEmpty(string glyph, string title, string body = "")
    {
        ListEmptyIcon.Glyph = glyph;
        ListEmptyText.Text = title;
        ListEmptyBody.Text = body;
        // The body line is collapsed when empty, so a title-only empty state takes no extra space.
        ListEmptyBody.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetEmptyFor(ThreadListQuery q)
    {
        string Key(string id, string with, string without)
        {
            string? key = KeyHint(id);
            // The hint is used only when the shortcut has a bound key, with {key} replaced by that
            // key; otherwise the key-free text is shown.
            return key is { Length: > 0 } ? with.Replace("{key}", key, StringComparison.Ordinal) : without;
        }
        var viewKey = q.View;
        // Folder and tag views carry an id after their prefix, so they are matched by prefix
        // before the exact view names.
        if (viewKey.StartsWith("folder:", StringComparison.Ordinal)) { SetEmpty("\uE8B7", "This folder is empty", "Conversations you move here show up in this list."); return; }
        if (viewKey.StartsWith("tag:", StringComparison.Ordinal)) { SetEmpty("\uE8EC", "Nothing tagged yet", Key("thread.tag", "Press {key} on a conversation to tag it.", "Tag a conversation to find it here.")); return; }
        switch (viewKey)
        {
            case "inbox":
                SetEmpty("\uE73E", "Nothing left to sort",
                    _s.State.Mailboxes.Count <= 1 ? "Your inbox is clear."
                    : $"Every inbox is clear, all {_s.State.Mailboxes.Count} of them.");
                break;
            case "starred":
                SetEmpty("\uE734", "No starred conversations",
                    Key("thread.star", "Press {key} on a conversation to keep it close.", "Star a conversation to keep it close."));
                break;
            case "snoozed":
                SetEmpty("\uE823", "Nothing snoozed",
                    Key("thread.snooze", "Press {key} to hide a conversation until you need it.", "Snooze a conversation to hide it until you need it."));
                break;
            case "followups":
                SetEmpty("\uEA8F", "No follow-ups", "Set a follow-up when you send, and you'll be reminded if nobody replies.");
                break;
            case "screener":
                SetEmpty("\uE8FA", "No new senders waiting", "People who write to you for the first time wait here until you let them in.");
                break;
            case "sent": SetEmpty("\uE724", "Nothing sent yet", "Messages you send from any mailbox show up here."); break;
            case "archive": SetEmpty("\uE7B8", "Archive is empty", "Archived conversations stay here and can be searched."); break;
            case "all": SetEmpty("\uE8F1", "No mail yet", "Mail from every mailbox you connect shows up here."); break;
            case "spam": SetEmpty("\uE7BA", "No spam", "Nothing in your spam folders."); break;
            case "trash": SetEmpty("\uE74D", "Trash is empty", "Deleted conversations stay here until your mail provider clears them."); break;
            case "search":
                // The search text is quoted only when it is not empty; the tips about narrowing a
                // search always follow.
                SetEmpty("\uE721", "No results", (_searchText is { Length: > 0 } s ? "Nothing matches “" + s + "”. " : "")
                    + "Try fewer words, or narrow it down with from:, has:attachment or older_than:30d.");
                break;
            default: SetEmpty("\uE715", "Nothing here", "No conversations in this list."); break;
        }
    }
}
