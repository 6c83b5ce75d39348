using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Postern.Core.Rendering;
using Postern.Core.Search;
using Postern.Core.State;

namespace Postern.App.Views;

// The mail workspace: folders, search, the thread list, the reader and
// the keyboard model (brief para. 22).
public sealed partial class MailPage : UserControl, ICommandContext
{
    // Highlights the search terms in a text block made of one or more parts.
    private void Mark(TextBlock? tb, params (string Text, int Offset)[] parts)
    {
        if (tb is null) return;
        // Old highlights are cleared before the empty-terms check, so clearing the search also
        // removes them.
        tb.TextHighlighters.Clear();
        if (_terms.Count == 0) return;
        TextHighlighter? h = null;
        foreach (var (text, offset) in parts)
            foreach (var (start, length) in SearchModel.HighlightRanges(text, _terms))
            {
                h ??= new TextHighlighter { Background = HighlightBrush };
                // Each part's ranges are shifted by its offset into the block's whole text. A part
                // at offset 10 with a match at 3 marks index 13. One highlighter collects every
                // range and is added only if at least one match was found.
                h.Ranges.Add(new TextRange { StartIndex = start + offset, Length = length });
            }
        if (h is not null) tb.TextHighlighters.Add(h);
    }

    private static FrameworkElement? FindRowGrid(FrameworkElement hover) => hover.Parent as FrameworkElement;

    private void OnRowPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse
            || sender is not FrameworkElement row || row.DataContext is not ThreadItem t || t.IsHeader)
            return;
        if (_hoverRow is not null && !ReferenceEquals(_hoverRow, row)) ShowHover(_hoverRow, false);
        _hoverRow = row;
        _hoverId = t.Id;
        ShowHover(row, true);
        // Prefetch while the pointer hovers: if it stays, the thread is
        // already fetched when the click comes.
        _hoverTimer ??= DispatcherQueue.CreateTimer();
        _hoverTimer.Stop();
        _hoverTimer.Interval = TimeSpan.FromMilliseconds(120);
        _hoverTimer.IsRepeating = false;
        _hoverTimer.Tick -= OnHoverTick;
        _hoverTimer.Tick += OnHoverTick;
        _hoverTimer.Start();
    }

    private void OnHoverTick(DispatcherQueueTimer sender, object args)
    {
        // Checked again here: the row may have been re-bound or its
        // pointer may have left while the timer ran.
        if (_hoverRow?.DataContext is ThreadItem t && !t.IsHeader) Prefetch(t.Id);
    }

    private void OnRowPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement row) return;
        // This also fires when the pointer moves onto the revealed strip,
        // which draws over the row. So: keep the strip while a mouse
        // pointer is still inside the row.
        var p = e.GetCurrentPoint(row).Position;
        // The bounds are exclusive at width and height. A point exactly on the right or bottom
        // edge counts as outside.
        var inRow = p.X >= 0 && p.Y >= 0 && p.X < row.ActualWidth && p.Y < row.ActualHeight;
        if (inRow && e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse) return;
        // A row being torn down (its list just scrolled away, or an empty
        // search result collapsing the whole list) can no longer resolve
        // RowHover.
        if (!row.IsLoaded || row.ActualWidth <= 0) return;
        ShowHover(row, false);
        // The id comparison also clears hover state when the row element was recycled for the same
        // thread.
        if (ReferenceEquals(row, _hoverRow) || (row.DataContext as ThreadItem)?.Id == _hoverId)
        {
            _hoverRow = null; _hoverId = null; _hoverTimer?.Stop();
        }
    }

    private void ShowHover(FrameworkElement row, bool show)
    {
        // The strip is found by name rather than a field: it lives in the
        // row template.
        if (row.FindName("RowHover") is not FrameworkElement hover) return;
        hover.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show || hover is not Border { Child: Panel p }) return;
        // The read action depends on the row's current state, so each
        // button's tooltip is set again on every reveal.
        foreach (var btn in p.Children.OfType<Button>())
        {
            var command = (btn.Tag as string) switch
            {
                "archive" => "thread.archive",
                "trash" => "thread.trash",
                "read" => (row.DataContext as ThreadItem)?.IsUnread == true ? "thread.read" : "thread.unread",
                "snooze" => "thread.snooze",
                _ => "thread.star"
            };
            var name = AutomationProperties.GetName(btn);
            var hint = KeyHint(command);
            ToolTipService.SetToolTip(btn, hint.Length > 0 ? $"{name} ({hint})" : name);
        }
    }

    private async void OnRowQuickAction(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ThreadItem t } b || t.IsHeader) return;
        // A quick action always applies to the row's own thread, never to the current selection.
        IReadOnlyList<string> ids = [t.Id];
        // Logged so the keyboard model can be checked against what a
        // button under the pointer actually did.
        Log.Info($"list: quick action {b.Tag}");
        switch (b.Tag as string)
        {
            case "archive": await Archive(ids); break;
            case "trash": await Trash(ids); break;
            // IsUnread is passed as the new read state, so the button toggles: an unread thread
            // becomes read.
            case "read": await MarkRead(ids, t.IsUnread); break;
            case "star": await Star(ids, !t.Summary.Flagged); break;
            case "snooze":
                // The snooze submenu's items move into a flyout shown at
                // the button.
                var flyout = new MenuFlyout();
                var items = SnoozeMenu(ids);
                // The items are copied first because the submenu's collection is changed inside
                // the loop. Each item is removed before it is added, since a menu item can belong
                // to only one parent.
                foreach (var item in items.Items.ToList()) { items.Items.Remove(item); flyout.Items.Add(item); }
                flyout.ShowAt(b);
                break;
        }
    }

    // Fetch a thread in the background: by the time the pointer dwells on it
    // (or its row is pressed) the detail is already held, so opening shows
    // the reader at once instead of a skeleton.
    private void Prefetch(string id)
    {
        var api = _s.Api;
        if (api is null || id == _shownThreadId) return;
        if (_prefetched.TryGetValue(id, out var held) && DateTime.UtcNow - held.FetchedAt < TimeSpan.FromSeconds(30)) return;
        var task = api.GetThreadAsync(id);
        _prefetched[id] = (DateTime.UtcNow, task);
        Log.Info("prefetch: thread " + id);
        // Bound it: keep the most recent eight.
        foreach (var stale in _prefetched.OrderByDescending(x => x.Value.FetchedAt).Skip(8).Select(x => x.Key).ToList())
            _prefetched.Remove(stale);
        _ = task.ContinueWith(_ => { }, TaskScheduler.Default);
    }

    // Claim the fetch the pointer started rather than issuing a second
    // request for the same thread. Held thirty seconds: enough to absorb a
    // momentary glance, not a memory cache to outlive the window.
    private Task<ThreadDetail> FetchThreadAsync(PosternApiClient api, string id, CancellationToken ct)
    {
        if (_prefetched.Remove(id, out var held) && DateTime.UtcNow - held.FetchedAt < TimeSpan.FromSeconds(30)
            && !held.Task.IsFaulted && !held.Task.IsCanceled)
        {
            Log.Info("prefetch: used for " + id);
            // Remove always takes the entry out, even when it is stale or failed, so a stale or
            // failed fetch is never offered twice. A faulted or cancelled task falls through to a
            // fresh request.
            return held.Task.WaitAsync(ct);
        }
        return api.GetThreadAsync(id, ct);
    }

    // ------------------------------------------------------------- bulk ops

    // The native SelectAll would select headers too. When none are present
    // - search, folders, filters - it covers the whole list; otherwise the
    // runs between headers are selected.
    private void OnBulkSelectAll(object sender, RoutedEventArgs e)
    {
        ThreadList.SelectionMode = ListViewSelectionMode.Multiple;
        SelectAllRows();
        UpdateSelectionUi();
    }

    private void SelectAllRows()
    {
        if (_threads is not { } list) return;
        // With no headers, the native SelectAll is used directly.
        if (!list.Any(t => t.IsHeader)) { ThreadList.SelectAll(); return; }
        int? runStart = null;
        for (int i = 0; i <= list.Count; i++)
        {
            bool row = i < list.Count && !list[i].IsHeader;
            if (row && runStart is null) runStart = i;
            // The loop runs one index past the end, so a run of rows that reaches the last item is
            // still closed and selected. With headers at 0 and 4 in seven items, the ranges are
            // (1, 3) and (5, 2).
            if (!row && runStart is { } s)
            {
                ThreadList.SelectRange(new ItemIndexRange(s, (uint)(i - s)));
                runStart = null;
            }
        }
    }

    // Shift+X extends the selection to the focused row - the keyboard
    // equivalent of Shift+Click (brief para. 30.6). The anchor is the row
    // the extension started from (else the open message); everything
    // between the anchor and the target is selected.
    private void ExtendSelectionByKey()
    {
        if (_threads is not { } list) return;
        var target = FocusedThread(FocusManager.GetFocusedElement(XamlRoot))
            ?? ThreadList.SelectedItem as ThreadItem;
        // Header rows are never a target, so an extension cannot end on a header.
        if (target is null || target.IsHeader) return;
        var ids = list.Rows.Select(t => t.Id).ToList();
        var next = ListModel.ExtendSelection(ids, SelectedThreads.Select(t => t.Id),
            _anchorId ?? _shownThreadId, target.Id);
        _anchorId ??= target.Id;
        // The flag is held only while rows are added, and the finally block clears it even if
        // adding fails.
        _suppressThread = true;
        try
        {
            ThreadList.SelectionMode = ListViewSelectionMode.Multiple;
            // Only the missing rows are added.
            foreach (var t in list.Rows.Where(t => next.Contains(t.Id) && !ThreadList.SelectedItems.Contains(t)).ToList())
                ThreadList.SelectedItems.Add(t);
        }
        finally { _suppressThread = false; }
        Log.Info($"list: Shift+X, {next.Count} selected");
        UpdateSelectionUi();
    }

    // ------------------------------------------------- reading pane (para. 20)

    // Once, before the first data load. Reads the synced settings and
    // subscribes; everything else is applied by Apply/ApplyReading.
    private void InitReading()
    {
        _readingInit = true;
        _search.UpdateTextOnSelect = false;
        _search.GotFocus += OnSearchFocus;
        _s.MailChanged += c => { if (c.Splits) LoadSplitsAsync(); };
        ApplyReading();
        CleanAttachmentCacheAsync();
    }

    // Idempotent, and safe to call before InitReading.
    private void ApplyReading()
    {
        if (!_readingInit) return;
        ApplyPaneMode(_s.Setting("readingPane", "right"));
        ApplySwipe(_s.Setting("swipeLeft", "archive"), _s.Setting("swipeRight", "read"));
        // Splits load at most once here; later changes arrive through MailChanged.
        if (_s.SettingBool("splitInbox", false) && !_splitsLoaded) LoadSplitsAsync();
        UpdateSplitTabs();
    }

    // With conversation view off, a thread of more than one non-draft
    // message shows as one document.
    private bool ShowsWholeConversation => !_s.SettingBool("conversationView", true)
        && _detail?.Messages.Count(m => !m.IsDraft) > 1;

    private void ApplyPaneMode(string mode)
    {
        // Any unknown setting falls back to "right". An unchanged mode returns before any layout
        // work, which makes repeated calls cheap.
        if (mode is not ("right" or "bottom" or "off")) mode = "right";
        if (mode == _paneMode) return;
        _paneMode = mode;
        Log.Info("reading pane: " + mode);
        switch (mode)
        {
            case "bottom":
                // In bottom mode the list takes two fifths of the height and the reader three
                // fifths, both spanning the two columns.
                ListRow.Height = new GridLength(2, GridUnitType.Star);
                ReaderRow.Height = new GridLength(3, GridUnitType.Star);
                Place(ListPane, 1, 1, 2, new Thickness(0, 0, 8, 4));
                Place(ReaderPane, 2, 1, 2, new Thickness(0, 4, 8, 8));
                break;
            case "off":
                ListRow.Height = new GridLength(1, GridUnitType.Star);
                ReaderRow.Height = new GridLength(0);
                Place(ListPane, 1, 1, 2, new Thickness(0, 0, 8, 8));
                // Both panes share one cell in off mode. UpdatePaneVisibility shows only one of
                // them at a time.
                Place(ReaderPane, 1, 1, 2, new Thickness(0, 0, 8, 8)); // hidden below
                break;
            default: // right
                ListRow.Height = new GridLength(1, GridUnitType.Star);
                ReaderRow.Height = new GridLength(0);
                Place(ListPane, 1, 1, 1, new Thickness(0, 0, 4, 8));
                Place(ReaderPane, 1, 2, 1, new Thickness(4, 0, 8, 8));
                break;
        }
        UpdatePaneVisibility();
    }

    private static void Place(FrameworkElement e, int row, int col, int span, Thickness margin)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        Grid.SetColumnSpan(e, span);
        e.Margin = margin;
    }

    // Side-by-side UI has no use for the back button.
    private void UpdatePaneVisibility()
    {
        if (_paneMode != "off")
        {
            ListPane.Visibility = Visibility.Visible;
            ReaderPane.Visibility = Visibility.Visible;
            ReaderBack.Visibility = Visibility.Collapsed;
            return;
        }
        // In off mode the reader replaces the list whenever a message or its failure panel is
        // showing.
        bool showReader = Reader.Visibility == Visibility.Visible
            || ReaderFailed.Visibility == Visibility.Visible;
        ListPane.Visibility = showReader ? Visibility.Collapsed : Visibility.Visible;
        ReaderPane.Visibility = showReader ? Visibility.Visible : Visibility.Collapsed;
        ReaderBack.Visibility = showReader ? Visibility.Visible : Visibility.Collapsed;
    }

    // "Go back to the list": leave the opened message and put focus back
    // on the list.
    private void OnReaderBack(object sender, RoutedEventArgs e)
    {
        if (_shownThreadId is not { } id) return;
        LeaveReader(id);
        // The left id is cleared as well, so nothing treats the thread as one to return to.
        _leftThreadId = null;
        ThreadList.Focus(FocusState.Programmatic);
    }

    // One document for the whole thread (brief para. 6.5): every body is
    // fetched first, then the composed document is handed to the WebView
    // in one navigation.
    private async Task RenderConversationAsync(string? remote, CancellationToken ct)
    {
        if (_s.Api is not { } api || _detail is not { } detail) return;
        var messages = detail.Messages.Where(m => !m.IsDraft).ToList();
        // A body that fails to load becomes null rather than being dropped. This keeps bodies[i]
        // aligned with messages[i] when the parts are built.
        var bodies = await Task.WhenAll(messages.Select(async m =>
        {
            try
            {
                // The newest body is already held unless remote content
                // was asked for.
                if (remote is null && detail.NewestBody is { } b && b.MessageId == m.Id) return b;
                return await api.GetMessageBodyAsync(m.Id, remote, ct);
            }
            catch (PosternApiException e) { Log.Info($"conversation: body {m.Id}: {e.Message}"); return (MessageBody?)null; }
        }));
        // The user may have left the thread while those arrived.
        if (ct.IsCancellationRequested || _detail != detail) return;
        // The images bar is offered only on a fetch without remote content, and only if some body
        // reported blocked content.
        ImagesShown = remote is null && bodies.Any(b => b?.RemoteContent == "blocked");
        if (ImagesShown && _shownMessage is { } shown) BuildImagesBar(shown);
        var parts = messages.Select((m, i) => new MailDocument.ConversationPart(
            DisplayAddress(m.From), m.To.Count > 0 ? string.Join(", ", m.To.Select(DisplayAddress)) : null,
            m.Cc.Count > 0 ? string.Join(", ", m.Cc.Select(DisplayAddress)) : null,
            Ui.LongDate(m.Date), bodies[i], m.Attachments.Where(a => !a.Inline).Select(a => a.Filename).ToList())).ToList();

        await InitBodyAsync();
        if (!_bodyReady) return; // view gone
        bool dark = ActualTheme == ElementTheme.Dark;
        var html = MailDocument.BuildConversation(detail.Thread.Subject, parts, api.BaseUrl, dark);
        // A null document means the composed conversation is too large. The message panel is shown
        // instead of navigating.
        if (html is null)
        {
            ShowBodyMessage("This conversation is too large to show at once.");
            return;
        }
        BodyMessagePanel.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;
        // This is set just before navigating, so the navigation handlers can tell the composed
        // document from a link the user followed.
        _internalNavigation = true;
        Body.CoreWebView2.NavigateToString(html);
        Log.Info($"reading pane: whole conversation ({messages.Count} messages)");
    }

    // ------------------------------------------------------ swipe gestures

    // Per-action look for a list-row swipe: label, glyph and colour; null
    // for an action with no swipe.
    private static (string Label, string Glyph, string Color)? SwipeLook(string action) => action switch
    {
        "archive" => ("Archive", "\uE7B8", "#169873"),
        "trash" => ("Trash", "\uE74D", "#d13438"),
        "read" => ("Read / unread", "\uE8C3", "#2f5fe8"),
        "flag" => ("Star", "\uE734", "#c98a06"),
        "snooze" => ("Snooze", "\uE823", "#7a5af8"),
        _ => null
    };

    // Idempotent on the swipe settings.
    private void ApplySwipe(string left, string right)
    {
        if (left == _swipeLeft && right == _swipeRight && _leftItems is not null) return;
        _swipeLeft = left; _swipeRight = right;
        _rightItems = BuildSwipe(left);
        _leftItems = BuildSwipe(right);
        // The early return needs _leftItems to be set, so the first call always builds both sides
        // even when the settings match the initial field values.
        Log.Info("swipe: left=" + left + " right=" + right);
        // Visuals already created on realised rows track the new settings.
        if (ThreadList.ItemsPanelRoot is { } root)
            foreach (var item in root.Children.OfType<ListViewItem>())
                if (item.ContentTemplateRoot is SwipeControl sc) ConfigureSwipe(sc);
    }

    private SwipeItems BuildSwipe(string action)
    {
        var items = new SwipeItems { Mode = SwipeMode.Execute };
        var look = SwipeLook(action);
        // An unknown action still yields an empty SwipeItems. ConfigureSwipe then gives that side
        // null, so it cannot be swiped.
        if (look is null) return items; // "none"
        var item = new SwipeItem
        {
            Text = look.Value.Label,
            IconSource = new FontIconSource { Glyph = look.Value.Glyph },
            Background = Ui.Brush(look.Value.Color),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            BehaviorOnInvoked = SwipeBehaviorOnInvoked.Close
        };
        item.Invoked += (_, e) => OnSwipeAsync(action, e.SwipeControl);
        items.Add(item);
        return items;
    }

    // Applied at realisation: only a side that has items gets them.
    private void ConfigureSwipe(SwipeControl sc)
    {
        // A side with no items is set to null instead of an empty collection.
        sc.LeftItems = _leftItems?.Count > 0 ? _leftItems : null;
        sc.RightItems = _rightItems?.Count > 0 ? _rightItems : null;
    }
}
