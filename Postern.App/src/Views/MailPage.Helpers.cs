using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.App.Views.Settings;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Postern.Core.State;

namespace Postern.App.Views;

/// <summary>
/// The page's smaller parts that its other pieces call and none of them holds: the list's
/// chrome, empty state and paging, the nav's view rows and favourites, the handlers the markup
/// hooks, and the ways out to the pickers and settings.
/// </summary>
public sealed partial class MailPage
{
    /// <summary>The pick-a-time panel's answer; a fresh source for every pick.</summary>
    private TaskCompletionSource<DateTime?> PickDone = new();

    /// <summary>The reading-pane layout the palette last chose, laid out by CollapseReader.</summary>
    private string _readingPane = "right";

    /// <summary>
    /// The nav rows BuildNav gathers, with the view rows it adds by name: each opens its view,
    /// counting the view's unread from the counts, or the number it is given.
    /// </summary>
    private sealed class NavEntries(MailPage page) : List<NavItem>
    {
        public void Add(string view, string label, string glyph, int unreadText = 0, string countKind = "unread", bool unread = false) =>
            Add(new NavItem
            {
                Kind = NavKind.View,
                Key = "view:" + view,
                Label = label,
                Title = label,
                Glyph = glyph,
                Unread = page.UnreadText(unread ? page._counts?.Views.GetValueOrDefault(view)?.Unread ?? 0 : unreadText),
                CountKind = countKind,
                Query = new ThreadListQuery { View = view },
            });
    }

    /// <summary>The folders marked as favourites, under their own heading above the spaces.</summary>
    private void AddFavorites(List<NavItem> items)
    {
        var favorites = _s.State.AllFolders.Where(f => f.Favorite && f.Selectable)
            .OrderBy(f => f.SortOrder).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (favorites.Count == 0) return;
        items.Add(new NavItem { Kind = NavKind.Section, Key = "section:favorites", Label = "Favorites" });
        foreach (var f in favorites)
        {
            var mailbox = _s.State.Mailbox(f.MailboxId);
            items.Add(new NavItem
            {
                Kind = NavKind.Favorite,
                Key = "favorite:" + f.Id,
                FolderId = f.Id,
                MailboxId = f.MailboxId,
                Label = f.Name,
                Title = mailbox is null ? f.Name : f.Name + " · " + mailbox.Email,
                Glyph = FolderGlyph(f.Role ?? ""),
                Marker = Ui.Brush(mailbox?.Color ?? ""),
                Unread = f.Role is "inbox" or "custom" or "important" ? UnreadText(f.UnreadCount) : "",
                Query = new ThreadListQuery { View = "folder:" + f.Id },
            });
        }
    }

    /// <summary>The first element of a type under another, depth first.</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T hit) return hit;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    // ---- the list ----

    /// <summary>One page of the list's query, from a cursor ("" or null for the first); the last
    /// page carries no cursor, which is where the list ends.</summary>
    private static async Task<ThreadPage> LoadPageAsync(PosternApiClient api, ThreadListQuery query, string? cursor, CancellationToken ct) =>
        (await api.GetThreadsAsync(query with { Cursor = string.IsNullOrEmpty(cursor) ? null : cursor }, ct)).EndingInNull();

    /// <summary>The current view's first page, as the store lists rows.</summary>
    private async Task<List<ThreadRow>> LoadCurrentViewAsync()
    {
        if (_s.Api is not { } api) return [];
        var page = await api.GetThreadsAsync(_query with { Cursor = null });
        return page.Threads.Select(t => new ThreadRow(t.Id)).ToList();
    }

    /// <summary>Keeps the list's scroller, so a new list can start at the top and a scroll can put
    /// away the hover strip of the row that moved from under the pointer.</summary>
    private void HookListScroll()
    {
        if (_listScroll is not null) return;
        _listScroll = FindChild<ScrollViewer>(ThreadList);
        if (_listScroll is null) return;
        _listScroll.ViewChanging += (_, _) =>
        {
            if (_hoverRow is null) return;
            ShowHover(_hoverRow, false);
            _hoverRow = null;
            _hoverId = null;
            _hoverTimer?.Stop();
        };
    }

    private void ScrollListToTop() =>
        (_listScroll ?? FindChild<ScrollViewer>(ThreadList))?.ChangeView(null, 0, null, true);

    /// <summary>The line under the list while the next page loads, or why it didn't.</summary>
    private void UpdatePaging()
    {
        var loading = _threads?.LoadingMore == true;
        var error = _threads?.LoadMoreError;
        ListMore.Visibility = loading || error is not null ? Visibility.Visible : Visibility.Collapsed;
        ListMoreRing.IsActive = loading;
        ListMoreRing.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ListMoreText.Text = error is not null ? "Couldn't load more. " + error.Message : loading ? "Loading more…" : "";
        ListMoreRetry.Visibility = error is not null ? Visibility.Visible : Visibility.Collapsed;
        UpdatePosition();
    }

    private async void OnRetryPage(object sender, RoutedEventArgs e)
    {
        if (_threads is not { } threads) return;
        ListMoreRetry.IsEnabled = false;
        try { await threads.RetryLoadMoreAsync(); }
        finally { ListMoreRetry.IsEnabled = true; }
        UpdatePaging();
    }

    /// <summary>
    /// The empty list's text and way out, once the list has loaded with no rows: the Inbox says
    /// why it is empty (no mailboxes, still downloading, signed out, a split, a mailbox filter),
    /// every other view says what would show there.
    /// </summary>
    private void UpdateEmpty()
    {
        if (IsSpecialView || _threads is null) return;
        _emptyAction = null;
        ListEmptyAction.Visibility = Visibility.Collapsed;
        ListEmptyProgress.Visibility = Visibility.Collapsed;
        if (!_threads.Loaded || _threads.RowCount > 0)
        {
            ListEmpty.Visibility = Visibility.Collapsed;
            return;
        }
        var kind = ListModel.EmptyKindFor(_query.View, _query.Split, _threads.Loaded,
            _s.State.Mailboxes.Select(m => m.Status).ToList(), _query.Mailbox is not null);
        switch (kind)
        {
            case EmptyKind.NoMailboxes:
                SetEmpty("\uE715", "No mailboxes yet", "Add a mailbox, and its mail shows up here.");
                EmptyAction("Add a mailbox", () => _ = AddPersonalMailboxAsync());
                break;
            case EmptyKind.Syncing:
                SetEmpty("\uE896", "Your mail is on its way", "Postern is downloading your mailboxes. Conversations show up here as they arrive.");
                ListEmptyProgress.Visibility = Visibility.Visible;
                break;
            case EmptyKind.Reconnect:
                SetEmpty("\uE783", "Your mailboxes need you to sign in again", "Their mail providers stopped accepting the saved sign-in. Fix it in your Hub.");
                EmptyAction("Open the Hub", OpenHub);
                break;
            case EmptyKind.Split:
                SetEmpty("\uE8A9", "Nothing in this split", "Mail that this split picks out of your Inbox shows up here.");
                EmptyAction("Show everything", () => { _query = _query with { Split = null, Cursor = null }; _ = ReloadListAsync(false); });
                break;
            case EmptyKind.Filtered:
                SetEmpty("\uE71C", "Nothing in this mailbox's Inbox", "Your other mailboxes may still have mail waiting.");
                EmptyAction("Show every mailbox", () => OnClearMailboxFilter(this, new RoutedEventArgs()));
                break;
            default:
                SetEmptyFor(_query);
                break;
        }
        ListEmpty.Visibility = Visibility.Visible;
    }

    private void EmptyAction(string label, Action run)
    {
        _emptyAction = run;
        ListEmptyAction.Content = label;
        ListEmptyAction.Visibility = Visibility.Visible;
    }

    private void OnEmptyAction(object sender, RoutedEventArgs e) => _emptyAction?.Invoke();

    /// <summary>
    /// Above the list: the chip naming the mailbox the list is narrowed to, and in the unified
    /// Inbox the spectrum, one bar per mailbox sized by its unread mail; a bar narrows the list
    /// to its mailbox.
    /// </summary>
    private void UpdateListChrome()
    {
        var filtered = _query.Mailbox is { } id ? _s.State.Mailbox(id) : null;
        FilterChip.Visibility = filtered is not null && _searchText is null ? Visibility.Visible : Visibility.Collapsed;
        if (filtered is not null)
        {
            FilterChipDot.Fill = Ui.Brush(filtered.Color);
            FilterChipText.Text = filtered.Email;
        }

        var mailboxes = _s.State.Mailboxes;
        var show = _query.View == "inbox" && _query.Mailbox is null && _query.Space is null && _searchText is null
            && mailboxes.Count > 1 && _counts is not null;
        if (!show)
        {
            Spectrum.Visibility = Visibility.Collapsed;
            _spectrumKey = "";
            return;
        }
        var names = ListModel.SpectrumNames(mailboxes);
        var unread = mailboxes.Select(m => _counts!.Mailboxes.GetValueOrDefault(m.Id)?.InboxUnread ?? 0).ToList();
        var total = unread.Sum();
        // Repainted only when the theme, a colour, a name or a count changed.
        var key = string.Join("|", mailboxes.Select((m, i) => m.Id + m.Color + names[m.Id] + unread[i])) + ActualTheme;
        Spectrum.Visibility = Visibility.Visible;
        if (key == _spectrumKey) return;
        _spectrumKey = key;
        Spectrum.Children.Clear();
        var weights = unread.Select(u => ListModel.SpectrumWeight(u, total)).ToList();
        var sum = weights.Sum();
        for (var i = 0; i < mailboxes.Count; i++)
        {
            var m = mailboxes[i];
            var bar = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = Ui.Brush(m.Color),
                Width = Math.Max(8, 240 * weights[i] / sum),
            };
            var tip = $"{names[m.Id]}: {(unread[i] == 0 ? "nothing unread" : UnreadText(unread[i]) + " unread")}";
            ToolTipService.SetToolTip(bar, tip);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(bar, tip);
            var mailboxKey = "mailbox:" + m.Id;
            bar.Tapped += (_, _) => SelectNav(mailboxKey);
            Spectrum.Children.Add(bar);
        }
    }

    /// <summary>The filter chip: back to every mailbox.</summary>
    private void OnClearMailboxFilter(object sender, RoutedEventArgs e)
    {
        if (_query.Mailbox is null) return;
        if (_currentNav?.Kind == NavKind.Mailbox && _searchText is null)
        {
            SelectNav("view:inbox");
            return;
        }
        _query = _query with { Mailbox = null, Cursor = null };
        _ = ReloadListAsync(false);
    }

    /// <summary>
    /// A row being shown, new or recycled: its hover strip put away unless the pointer is on it,
    /// and the search terms marked in its subject and snippet.
    /// </summary>
    private void PrepareRow(SelectorItem container, ThreadItem t)
    {
        if (t.IsHeader || container.ContentTemplateRoot is not FrameworkElement root) return;
        if (root.FindName("RowHover") is UIElement hover && t.Id != _hoverId) hover.Visibility = Visibility.Collapsed;
        var subject = root.FindName("RowSubject") as TextBlock;
        if (root.FindName("RowSnippet") is TextBlock snippet)
        {
            Mark(subject, (t.Subject, 0));
            Mark(snippet, (t.Snippet, 0));
        }
        else
        {
            // One block holding both: the snippet starts after the subject and a space.
            Mark(subject, (t.Subject, 0), (t.Snippet, t.Subject.Length + 1));
        }
    }

    /// <summary>The rules' sending queue: how many messages wait for the user, beside the nav.</summary>
    private async Task LoadRuleAttentionAsync()
    {
        if (_s.Api is not { } api) return;
        var n = await RuleQueuePage.AttentionCountAsync(api);
        RuleQueueCount.Text = UnreadText(n);
        RuleQueueLink.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRuleQueueLink(object sender, RoutedEventArgs e) => OpenSettingsSection("rule-queue");

    // ---- the nav ----

    /// <summary>A nav heading's action: the Mailboxes heading adds a mailbox.</summary>
    private void OnNavSectionAction(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is NavItem { Key: "section:mailboxes" })
            _ = AddPersonalMailboxAsync();
    }

    /// <summary>A place in the rail by its key, ending a search first; null is the Inbox across
    /// every mailbox, out of any space.</summary>
    private void Go(string? key)
    {
        if (_searchText is not null) EndSearch();
        SelectNav(key ?? "view:inbox");
    }

    // ---- settings and the rest of the app ----

    private void OpenSettingsSection(string id) => SettingsWindow.Open(_s, id);

    /// <summary>Settings, Mailboxes, with the add-a-mailbox step open.</summary>
    private Task AddPersonalMailboxAsync()
    {
        OpenSettingsSection("mailboxes/add");
        return Task.CompletedTask;
    }

    /// <summary>Settings, Devices, with the pairing step open.</summary>
    private Task ConnectDeviceAsync()
    {
        OpenSettingsSection("devices/pair");
        return Task.CompletedTask;
    }

    /// <summary>A new message written from one of the user's identities.</summary>
    private void OpenCompose(string identityId) =>
        ComposeWindow.Open(_s, new ComposeRequest(Mode: "new", IdentityId: identityId));

    /// <summary>Lays the reader out as the palette chose; with the pane off, an open conversation
    /// is closed so the list shows.</summary>
    private void CollapseReader()
    {
        if (_readingPane == "off" && _shownThreadId is { } open)
        {
            LeaveReader(open);
            _leftThreadId = null;
        }
        ApplyPaneMode(_readingPane);
    }

    // ---- pick a time ----

    private async Task PickSnoozeAsync(IReadOnlyList<string> ids)
    {
        if (await PickWhenAsync("Snooze until…", "Snooze", Presets.Snooze(DateTime.Now)) is { } when)
            await Snooze(ids, when);
    }

    private async Task PickFollowUpAsync(IReadOnlyList<string> ids)
    {
        if (await PickWhenAsync("Remind me if nobody has replied by…", "Set reminder", Presets.FollowUp(DateTime.Now)) is { } when)
            await FollowUp(ids, when);
    }

    // ---- the attachment preview ----

    private void OnPreviewClose(object sender, RoutedEventArgs e)
    {
        RescueFocusFrom(PreviewPanel);
        PreviewPanel.Visibility = Visibility.Collapsed;
        PreviewImage.Source = null;
        PreviewText.Text = "";
    }
}
