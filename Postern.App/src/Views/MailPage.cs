/*
 * Builds the side navigation of views, favorites, spaces, tags and mailboxes with their folders,
 * and turns a picked entry into the query that drives the thread list. It also reloads that list,
 * fills the message reader and folds bursts of change notifications into a single refresh. The
 * parts share state: _query and _currentNav say what is shown, _suppressNav and _suppressThread
 * mute selection handlers during programmatic changes, and _listCts and _readerCts let a newer
 * load cancel an older one. Selecting a nav entry sets the query and then calls ReloadListAsync.
 * BuildNav reads _counts, so LoadCountsAsync rebuilds the nav after each fetch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Microsoft.Win32;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Postern.Core.Search;
using Postern.Core.State;

namespace Postern.App.Views;

public sealed partial class MailPage
{
    /// <summary>Rebuild the view list in place, matching by key so the live scroll position and
    /// selection survive.</summary>
    private void BuildNav()
    {
        var s = _s.State;
        var items = new NavEntries(this);

        items.Add("inbox", "Inbox", "\uE715", unread: true);
        items.Add("starred", "Starred", "\uE734", unread: true);
        items.Add("snoozed", "Snoozed", "\uE823", unread: true);
        items.Add("followups", "Follow-ups", "\uEA8F", unread: true);
        // The Screener entry is listed only when the "screener" setting is on, and that setting
        // defaults to off.
        if (_s.SettingBool("screener", false))
        {
            items.Add("screener", "Screener", "\uE8FA", unread: true);
        }
        items.Add("drafts", "Drafts", "\uE70F", unreadText: _draftCount, countKind: "items");
        // Scheduled is listed while the outbox holds queued or failed items, and also while it is
        // the current view, so it stays visible even after its count drops to zero.
        if (_outboxCount + _outboxFailed > 0 || _query.View == "scheduled")
        {
            // Failures take precedence over the queued count: with 2 failed and 5 queued the badge
            // shows 2 with kind "failed", which UpdateListSubtitle renders as "2 not sent".
            items.Add("scheduled", "Scheduled", "\uE916",
                _outboxFailed > 0 ? _outboxFailed : _outboxCount,
                _outboxFailed > 0 ? "failed" : "items");
        }
        items.Add("sent", "Sent", "\uE724");
        items.Add("all", "All mail", "\uE8F1");
        items.Add("archive", "Archive", "\uE7B8");
        items.Add("spam", "Spam", "\uE7BA");
        items.Add("trash", "Trash", "\uE74D");

        AddFavorites(items);

        if (s.Spaces.Count > 0)
        {
            // The Spaces header is added only when at least one space exists.
            items.Add(new NavItem { Kind = NavKind.Section, Key = "section:spaces", Label = "Spaces" });
            foreach (var space in s.Spaces)
            {
                items.Add(new NavItem
                {
                    Kind = NavKind.Space,
                    Key = "space:" + space.Id,
                    Label = space.Name,
                    Title = space.Name,
                    Marker = Ui.Brush(space.Color),
                    Query = new ThreadListQuery { View = "inbox", Space = space.Id },
                });
            }
        }

        // Tags are shortcuts too, so they sit above the accounts they cut across.
        if (s.Tags.Count > 0)
        {
            items.Add(new NavItem { Kind = NavKind.Section, Key = "section:tags", Label = "Tags" });
            foreach (var t in s.Tags)
            {
                items.Add(new NavItem
                {
                    Kind = NavKind.Tag,
                    Key = "tag:" + t.Id,
                    TagId = t.Id,
                    Label = t.Name,
                    Title = t.Name,
                    Marker = Ui.Brush(t.Color),
                    Unread = UnreadText(_counts?.Tags.GetValueOrDefault(t.Id)?.Unread ?? 0),
                    Query = new ThreadListQuery { View = "tag:" + t.Id },
                });
            }
        }

        // The Mailboxes header is always added, even with no mailboxes, because it carries the
        // "Add a mailbox" action.
        items.Add(new NavItem { Kind = NavKind.Section, Key = "section:mailboxes", Label = "Mailboxes", SectionAction = "Add a mailbox" });
        if (s.Mailboxes.Count > 0)
        {
            foreach (var m in s.Mailboxes)
            {
                // Mailboxes start expanded, and _collapsed holds only the ids the user has folded.
                var expanded = !_collapsed.Contains(m.Id);
                items.Add(new NavItem
                {
                    Kind = NavKind.Mailbox,
                    Key = "mailbox:" + m.Id,
                    MailboxId = m.Id,
                    Label = m.Email,
                    Title = "Inbox",
                    Marker = Ui.Brush(m.Color),
                    Unread = UnreadText(_counts?.Mailboxes.GetValueOrDefault(m.Id)?.InboxUnread ?? 0),
                    Expandable = true,
                    Expanded = expanded,
                    Query = new ThreadListQuery { View = "inbox", Mailbox = m.Id },
                });

                // A collapsed mailbox contributes its own row but none of its folders.
                if (!expanded) continue;

                foreach (var f in s.FoldersOf(m.Id))
                {
                    items.Add(new NavItem
                    {
                        Kind = NavKind.Folder,
                        Key = "folder:" + f.Id,
                        MailboxId = m.Id,
                        Label = f.Name,
                        Title = f.Name + " · " + m.Email,
                        Glyph = FolderGlyph(f.Role),
                        Indent = new Thickness(14 + Math.Max(0, f.Path.Count(c => c == '/')) * 14, 0, 0, 0),
                        Unread = f.Role is "inbox" or "custom" or "important" ? UnreadText(f.UnreadCount) : "",
                        Query = f.Selectable ? new ThreadListQuery { View = "folder:" + f.Id } : null,
                    });
                }
            }
        }

        // Reconcile rather than recreate while the key sequence is unchanged, so the live scroll
        // position, viewport and selection survive.
        if (NavList.ItemsSource == _nav
            && _nav.Select(i => i.Key).SequenceEqual(items.Select(i => i.Key)))
        {
            for (var i = 0; i < items.Count; i++) _nav[i].Take(items[i]);
        }
        else
        {
            // Any change in keys, such as an added tag or an expanded mailbox, replaces the
            // contents and rebinds the list.
            _nav.Clear();
            _nav.AddRange(items);
            // Suppression keeps the ItemsSource reset and the selection restore from firing
            // OnNavSelectionChanged and reloading the thread list.
            _suppressNav = true;

            var scroll = FindChild<ScrollViewer>(NavList);
            // The offset is read before ItemsSource is reset, because rebinding scrolls the list
            // back to the top.
            var offset = scroll?.VerticalOffset ?? 0;
            NavList.ItemsSource = null;
            NavList.ItemsSource = _nav;
            // During a search no nav entry is reselected, which leaves the list without a
            // highlighted view.
            if (_currentNav != null && _searchText == null)
            {
                NavList.SelectedItem = _nav.FirstOrDefault(i => i.Key == _currentNav.Key);
            }
            _suppressNav = false;

            // Enqueued at low priority, after the rebuilt list has laid out.
            if (scroll != null && offset > 0)
            {
                // The final true passed to ChangeView turns off the scroll animation.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                    scroll.ChangeView(null, offset, null, true));
            }
        }

        UpdateConnectionBar();
        UpdateAccountLine();
        AccountAvatar.Address = _s.State.User is { } u ? new Address { Name = u.Name, Email = u.Email } : null;

        UpdateListChrome();

        // When the current mailbox, folder, space or tag has vanished, for example because it was
        // deleted, the page falls back to the Inbox. The switch is queued so it runs after this
        // rebuild returns.
        if (_currentNav is { Kind: NavKind.Mailbox or NavKind.Folder or NavKind.Space or NavKind.Tag }
            && _nav.All(i => i.Key != _currentNav.Key))
        {
            Log.Info($"nav: {_currentNav.Kind} '{_currentNav.Label}' is gone, showing the Inbox");
            _currentNav = null;
            DispatcherQueue.TryEnqueue(() => SelectNav("view:inbox"));
        }
    }

    /// <summary>Select a nav entry by key, for example after a command.</summary>
    private void SelectNav(string key)
    {
        // An unknown key changes nothing. A found key sets SelectedItem, which fires
        // OnNavSelectionChanged and reloads the list.
        var item = _nav.FirstOrDefault(i => i.Key == key);
        if (item != null) NavList.SelectedItem = item;
    }

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while code changes the selection itself, so those changes do not trigger a reload.
        if (_suppressNav) return;
        if (NavList.SelectedItem is not NavItem item) return;
        // Section headers and folders that cannot be selected have no Query.
        if (item.Query == null)
        {
            // Entries without a view fall back to wherever the list actually is rather than
            // parking on nothing.
            _suppressNav = true;
            NavList.SelectedItem = _currentNav == null ? null : _nav.FirstOrDefault(i => i.Key == _currentNav.Key);
            _suppressNav = false;
            return;
        }

        // Picking a view ends a running search.
        if (_searchText != null) { _searchText = null; _search.Text = ""; }
        // _query and _listTitle must be set before the reload, because ReloadListAsync reads both.
        _currentNav = item;
        _query = item.Query;
        _listTitle = item.Title;
        // A new view does not keep the old selection, so the reader is cleared as well.
        _ = ReloadListAsync(false);
    }

    /// <summary>Expand or collapse a mailbox's folders, remembering it across rebuilds.</summary>
    private void OnToggleMailbox(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not NavItem { MailboxId: { } id }) return;
        // Add returns false when the id is already collapsed, and in that case the id is removed,
        // which toggles the mailbox.
        if (!_collapsed.Add(id)) _collapsed.Remove(id);
        // The folder rows appear or disappear, so the keys change and BuildNav rebinds the list
        // while restoring the scroll offset.
        BuildNav();
    }

    private void EndSearch()
    {
        _searchText = null;
        // The key is captured before _currentNav is cleared, and it falls back to the Inbox when
        // no view was current.
        var key = _currentNav?.Key ?? "view:inbox";
        _currentNav = null;
        // The selection is cleared first so that SelectNav always produces a real selection
        // change, even for the entry that was already selected, and so that the reload actually
        // happens.
        _suppressNav = true;            // do not reload while clearing
        NavList.SelectedItem = null;
        _suppressNav = false;
        SelectNav(key);                 // restores the view and reloads
    }

    /// <summary>The find shortcut moves the focus to the search box.</summary>
    private void OnFindAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        FocusSearch();
    }

    /// <summary>Move the cursor into the search box.</summary>
    private void FocusSearch()
    {
        // The flag is true only for the duration of the synchronous Focus call, which lets
        // OnSearchGettingFocus tell this request apart from stray focus. The finally block resets
        // it even if Focus throws.
        _searchFocusRequested = true;
        try { _search.Focus(FocusState.Keyboard); }
        finally { _searchFocusRequested = false; }
    }

    /// <summary>Focus that reaches the search box unasked and without a direction goes to the
    /// list instead while the list is showing.</summary>
    private void OnSearchGettingFocus(UIElement sender, GettingFocusEventArgs e)
    {
        // Requested focus, pointer clicks and directional moves such as Tab or the arrow keys all
        // reach the search box unchanged.
        if (_searchFocusRequested || e.FocusState == FocusState.Pointer) return;
        if (e.Direction != FocusNavigationDirection.None) return;
        // The event is marked handled only when the list is visible and the redirection succeeds,
        // and otherwise the search box keeps the focus.
        if (ThreadList.Visibility == Visibility.Visible
            && e.TrySetNewFocusedElement(ThreadList))
            e.Handled = true;
    }

    private ThreadItem Wrap(ThreadSummary t)
    {
        // The first of the thread's mailbox ids that resolves to a mailbox supplies the email
        // shown. When none resolves, the email is an empty string.
        var mailbox = t.MailboxIds.Select(_s.State.Mailbox).FirstOrDefault(m => m != null);
        // Tag ids that do not resolve are skipped, and at most two chips are made.
        var tags = t.TagIds.Select(_s.State.Tag).Where(x => x != null)
            .Take(2).Select(x => new TagChip(x!.Name, Ui.Brush(x.Color, 0.18), Ui.Brush(x.Color))).ToList();

        // The row colour comes from all of the thread's mailbox ids together, not only from the
        // first one.
        var item = new ThreadItem(t, Ui.Brush(_s.State.ColorFor(t.MailboxIds)), mailbox?.Email ?? "")
        {
            TagChips = tags,
        };
        // Snoozed rows show when they come back, in local time.
        if (_query.View == "snoozed" && t.SnoozedUntil is { } until)
            item.DateOverride = Presets.Describe(until.LocalDateTime, DateTime.Now);
        return item;
    }

    /// <summary>
    /// Loads the thread list for _query. Each call cancels the previous load, and keepSelection
    /// refreshes the existing collection in place and restores the selected row.
    /// </summary>
    private async Task ReloadListAsync(bool keepSelection)
    {
        var api = _s.Api;
        if (api == null) return;

        _listCts?.Cancel();
        var cts = _listCts = new CancellationTokenSource();
        // The query is captured once so the page loader below keeps using this query even after
        // _query changes.
        var query = _query;

        ListTitle.Text = _listTitle;
        UpdateListSubtitle();
        PlaceChanged?.Invoke(_searchText == null ? _listTitle : "Search");

        UpdateSearchPlaceholder();

        UpdateSplitTabs();
        // Special views load through LoadSpecialAsync and skip the thread list entirely.
        if (IsSpecialView)
        {
            await LoadSpecialAsync();
            return;
        }

        SpecialList.Visibility = Visibility.Collapsed;
        ThreadList.Visibility = Visibility.Visible;
        UpdateListChrome();
        // The selected id is read before anything is rebuilt, so the same conversation can be
        // selected again afterwards.
        var selectedId = keepSelection ? (ThreadList.SelectedItem as ThreadItem)?.Id : null;

        // A new collection is built unless a refresh keeps the selection and a collection already
        // exists. If keepSelection is true but _threads is null, the list is built anyway while
        // the reader is left open.
        if (!keepSelection || _threads == null)
        {
            // Only the search view derives terms from the query text, and every other view gets an
            // empty set.
            _terms = query.View == "search" ? SearchModel.SearchTerms(query.Q) : new();

            _threads = new ThreadCollection(
                (cursor, ct) => LoadPageAsync(api, query, cursor, ct), Wrap, query.View == "inbox");
            _threads.LoadFailed += e => Log.Info("threads: " + e.Message);
            _threads.PagingChanged += UpdatePaging;

            // The thread selection handler is muted while the source is swapped, so clearing the
            // selection does not close or open a conversation.
            _suppressThread = true;
            ThreadList.SelectionMode = ListViewSelectionMode.Extended;
            ThreadList.ItemsSource = _threads;
            _suppressThread = false;
            _anchorId = null;

            ScrollListToTop();
            UpdatePaging();

            UpdateSelectionUi();

            ListBusy.IsActive = true;
            ListEmpty.Visibility = Visibility.Collapsed;

            if (!keepSelection) ShowReaderEmpty();
        }

        try
        {
            await _threads!.RefreshAsync(cts.Token);

            // A load that a newer call has superseded leaves the list, the focus and the selection
            // to that newer call.
            if (cts.IsCancellationRequested) return;
            _lastListIds = _threads.Rows.Select(t => t.Id).ToList();

            // Focus the list once on first load, unless something else was focused by the
            // user or the search box already holds text.
            if (!_listFocused && _threads.RowCount > 0 && XamlRoot != null)
            {
                // The flag is set before the checks, so focus is tried only on the first load that
                // has rows, whether or not it moves.
                _listFocused = true;
                var focused = FocusManager.GetFocusedElement(XamlRoot);
                // A Control focused by pointer or keyboard was put there by the user, and that
                // focus is left alone.
                var control = focused is Control c && c.FocusState is FocusState.Pointer or FocusState.Keyboard;
                var typing = control || !string.IsNullOrEmpty(_search.Text);
                // Focus moves to the list when nothing is focused, or when a text box holds focus
                // that the user did not give it and has no text.
                if (focused == null || (focused is TextBox or AutoSuggestBox && !typing))
                {
                    _search.IsSuggestionListOpen = false;
                    ThreadList.Focus(FocusState.Programmatic);
                }
            }

            UpdateEmpty();
            UpdatePaging();

            // The previous row is reselected by id under suppression, so the reader is not
            // reopened. If that row is gone, the selection becomes null.
            if (selectedId != null)
            {
                _suppressThread = true;
                ThreadList.SelectedItem = _threads.FirstOrDefault(t => t.Id == selectedId);
                _suppressThread = false;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (PosternApiException e)
        {
            Log.Info("threads: " + e.Message);
            // After a failure the rows already shown stay in place, and the error view appears
            // only when the list is empty.
            if (_threads.RowCount == 0)
            {
                SetEmpty("\uE783", "Couldn't load this list", e.Message);
                ListEmpty.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Only the latest load clears the spinner, so an older load that ends late cannot hide
            // the busy state of a newer one.
            if (ReferenceEquals(_listCts, cts)) ListBusy.IsActive = false;
        }
    }

    /// <summary>The count under the list title, or for a search the place it covers.</summary>
    private void UpdateListSubtitle()
    {
        if (_query.View == "search") { ListSubtitle.Text = "All mailboxes"; return; }
        var n = _currentNav?.Unread;
        // The text follows the current entry's badge and kind. For example, drafts "1" gives "1
        // draft", drafts "3" gives "3 drafts", scheduled "4" gives "4 waiting", and an inbox "5"
        // gives "5 unread".
        ListSubtitle.Text = string.IsNullOrEmpty(n) ? "" : _currentNav!.CountKind switch
        {
            "failed" => n + " not sent",
            "items" when _query.View == "drafts" => n == "1" ? "1 draft" : n + " drafts",
            "items" => n + " waiting",
            _ => n + " unread",
        };
    }

    private async Task LoadCountsAsync()
    {
        var api = _s.Api;
        if (api == null) return;

        try
        {
            // After fresh counts the nav is rebuilt. Its keys are normally unchanged, so the
            // badges update in place without losing the scroll position.
            _counts = await api.GetCountsAsync();
            _s.SetInboxUnread(_counts.Views.GetValueOrDefault("inbox")?.Unread ?? 0);
            BuildNav();
            UpdateSplitTabs();
            UpdateListSubtitle();

            UpdateListChrome();

            UpdatePosition();
        }
        catch (PosternApiException e) { Log.Info("counts: " + e.Message); }
    }

    private void OnMailChanged(ChangeSummary c)
    {
        // Changed threads make any prefetched data stale, so it is dropped.
        if (c.Threads) _prefetched.Clear();
        if (c.Counts) _ = LoadCountsAsync();

        if (c.Threads) _ = LoadDraftCountsAsync();
        if (c.Threads)
        {
            // Summaries collect in _burst, and each new one restarts the 300 ms wait. Changes at
            // 0, 100 and 250 ms therefore produce one reload at about 550 ms that carries all
            // three summaries.
            _burst.Add(c);
            _refreshDebounce?.Cancel();
            var cts = _refreshDebounce = new CancellationTokenSource();
            // OnlyOnRanToCompletion skips the continuation when the delay was cancelled by a newer
            // change.
            _ = Task.Delay(300, cts.Token).ContinueWith(
                _ => DispatcherQueue.TryEnqueue(async () =>
                {
                    // This check catches a cancellation that lands after the delay finished but
                    // before the dispatcher ran the callback.
                    if (cts.IsCancellationRequested) return;
                    // The burst is copied and cleared before the await, so summaries that arrive
                    // during the reload start the next burst.
                    var burst = _burst.ToArray();
                    _burst.Clear();
                    await ReloadListAsync(true);
                    // Every summary of the burst counts, and an empty ThreadIds is taken as
                    // "anything may have changed", so the open conversation is reloaded as well.
                    if (_shownThreadId != null && burst.Any(b => b.ThreadIds.Contains(_shownThreadId) || b.ThreadIds.Count == 0))
                    {
                        await ShowThreadAsync(_shownThreadId, true);
                    }
                }),
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await CheckMailAsync();

    private async void OnRefreshAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        await CheckMailAsync();
    }

    private async Task CheckMailAsync()
    {
        var api = _s.Api;
        if (api == null) return;

        // The button stays disabled for the whole check, so checks do not overlap, and the finally
        // block re-enables it even after an error.
        RefreshButton.IsEnabled = false;
        try
        {
            // The check is limited to the current query's mailbox, and the list is refreshed
            // afterwards with the selection kept.
            await api.CheckMailAsync(_query.Mailbox);
            await ReloadListAsync(keepSelection: true);
        }
        catch (PosternApiException e)
        {
            Log.Info("check mail: " + e.Message);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private void OnThreadSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressThread) return;

        // Group headers are not conversations, so they never stay selected.
        foreach (var header in e.AddedItems.OfType<ThreadItem>().Where(x => x.IsHeader).ToList())
        {
            ThreadList.SelectedItems.Remove(header);
        }
        UpdateSelectionUi();

        // A conversation opens only for exactly one selected row and never in Multiple selection
        // mode.
        if (ThreadList.SelectionMode == ListViewSelectionMode.Multiple || ThreadList.SelectedItems.Count != 1) return;
        if (ThreadList.SelectedItem is not ThreadItem item || item.IsHeader) return;

        // The anchor follows the single selection even when that conversation is already open.
        _anchorId = item.Id;
        if (item.Id == _shownThreadId) return;
        _ = ShowThreadAsync(item.Id, false);
    }

    private void ShowReaderEmpty()
    {
        // Cancelling first stops a reader load still in flight from filling the reader after it
        // has been emptied.
        _readerCts?.Cancel();
        _shownThreadId = null;
        _detail = null;
        _shownMessage = null;
        Reader.Visibility = Visibility.Collapsed;
        ReaderEmpty.Visibility = Visibility.Visible;
        ReaderEmptyText.Text = "Select a conversation to read it";
        OnThreadClosed();
        UpdatePaneVisibility();
    }

    private void OnMessageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressMessage) return;
        // A fold row is never shown as a message. Selecting it unfolds the hidden messages
        // instead.
        if (MessageList.SelectedItem is FoldItem)
        {
            UnfoldMessages();
            return;
        }
        if (MessageList.SelectedItem is MessageItem item && item.Message.Id != _shownMessage?.Id)
        {
            // The opened message's id is recorded in _foldOpen.
            _foldOpen.Add(item.Message.Id);
            _ = ShowMessageAsync(item.Message, null);
        }
    }

    /// <summary>
    /// Fills the reader header for m and then loads its body, asking for remote content when remote
    /// is set. Results are dropped if the user has moved to another message by the time they
    /// arrive.
    /// </summary>
    private async Task ShowMessageAsync(Message m, string? remote)
    {
        var api = _s.Api;
        if (api == null) return;

        // _shownMessage is set first, and each step after an await compares it with m.Id to
        // discard results that are out of date.
        _shownMessage = m;
        MsgFrom.Text = string.IsNullOrEmpty(m.From.Name) ? m.From.Email : m.From.Name + " <" + m.From.Email + ">";
        MsgAvatar.Address = m.From;
        var recipients = new List<string>();
        if (m.To.Count > 0) recipients.Add("To " + Ui.People(m.To));
        if (m.Cc.Count > 0) recipients.Add("Cc " + Ui.People(m.Cc));
        MsgTo.Text = string.Join("  ·  ", recipients);
        MsgDate.Text = Ui.LongDate(m.Date);

        PinTheme(WarningBar);
        WarningBar.IsOpen = m.Warnings.Count > 0;
        if (m.Warnings.Count > 0)
        {
            WarningBar.Title = "Be careful with this message";
            WarningBar.Message = string.Join(" ", m.Warnings.Select(w => w.Message));
        }

        ShowAttachments(m);
        ShowInvite(m);
        ImagesShown = false;

        // Without a reader token, a fresh source is used that nothing else cancels.
        var cts = _readerCts ?? new CancellationTokenSource();
        // The conversation may already carry this message's body, unless remote content was asked for.
        var cached = remote == null && _detail?.NewestBody is { } newest && newest.MessageId == m.Id ? newest : null;
        // The skeleton appears only for a fetch of the plain body. A cached body or a
        // remote-content request keeps what is on screen.
        if (cached == null && remote == null) ShowBodySkeleton(true);

        try
        {
            if (cached == null) await DevReadingHookAsync("body", cts.Token);
            var body = cached ?? await api.GetMessageBodyAsync(m.Id, remote, cts.Token);
            if (cts.IsCancellationRequested || _shownMessage?.Id != m.Id) return;

            // ImagesShown becomes true when the body reports its remote content as "blocked", and
            // then the images bar is built.
            ImagesShown = body.RemoteContent == "blocked";
            if (ImagesShown) BuildImagesBar(m);

            // In whole-conversation mode the full conversation is rendered instead of this single
            // body.
            if (ShowsWholeConversation)
            {
                await RenderConversationAsync(remote, cts.Token);
                return;
            }
            await RenderAsync(body);
        }
        catch (OperationCanceledException)
        {
        }
        catch (PosternApiException e)
        {
            Log.Info("body: " + e.Message);
            // The error is shown only if this message is still the one being read and the load was
            // not cancelled.
            if (!cts.IsCancellationRequested && _shownMessage?.Id == m.Id) ShowBodyError(m, e);
        }
        finally
        {
            // The skeleton is hidden only while this message is still current, so it does not hide
            // the loading state of a newer message.
            if (_shownMessage?.Id == m.Id) ShowBodySkeleton(false);
        }
    }

    /// <summary>
    /// The first call starts InitBodyCoreAsync and stores its task, and every later call awaits
    /// that same task, so the setup runs only once.
    /// </summary>
    private Task InitBodyAsync() => _bodyInit ??= InitBodyCoreAsync();
}
