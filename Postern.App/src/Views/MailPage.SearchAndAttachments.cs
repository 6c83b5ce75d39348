using System.IO;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Models;
using Postern.App.Services;
using Postern.App.Services.Desktop;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Search;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    private void OnThreadContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers are recycled, so every reuse re-runs swipe setup and the row's automation
        // name.
        if (args.ItemContainer?.ContentTemplateRoot is Microsoft.UI.Xaml.Controls.SwipeControl swipe)
        {
            ConfigureSwipe(swipe);
        }

        if (args.Item is ThreadItem ti && args.ItemContainer is { } container)
        {
            AutomationProperties.SetName(container, ti.AutomationName);
            PrepareRow(container, ti);
        }
    }

    /// <summary>Runs when a swipe fires: archive / trash / read / flag / snooze the thread
    /// the row belongs to.</summary>
    private async Task OnSwipeAsync(string action, Microsoft.UI.Xaml.Controls.SwipeControl sc)
    {
        if (sc.DataContext is not ThreadItem ti) return;
        Log.Info($"swipe: {action} on a conversation");

        // Snooze picks where to show, from the same menu the command path uses.
        if (action == "snooze")
        {
            var flyout = new MenuFlyout();
            var menu = SnoozeMenu([ti.Id]);
            // The list is copied because items are moved while iterating. A menu item can only
            // have one parent, so each one is removed before being added to the flyout.
            foreach (var mi in menu.Items.ToList())
            {
                menu.Items.Remove(mi);
                flyout.Items.Add(mi);
            }

            flyout.ShowAt(sc);
            return;
        }

        IReadOnlyList<string> ids = [ti.Id];
        switch (action)
        {
            case "archive": await Archive(ids); break;
            case "trash": await Trash(ids); break;
            // The row's current unread state goes along with the ids.
            case "read": await MarkRead(ids, ti.IsUnread); break;
            case "flag": await Star(ids); break;
        }
    }

    private void UpdateSplitTabs()
    {
        // Hidden until Connect has actually run: before that the setting reads as its
        // false default and the tabs would show against an unfiltered list.
        if (!_readingInit) return;
        // Tabs show only with the setting on, outside a search, in Inbox, and with at least one
        // split loaded.
        var show = _s.SettingBool("splitInbox") && _searchText == null && _query.View == "inbox" && _splits.Count > 0;
        SplitTabs.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            // Split applies to Inbox only; a left-over filter must not ride into another view.
            if (_query.Split != null && _query.View == "inbox" && _searchText == null)
            {
                _query = _query with { Split = null };
                _ = ReloadListAsync(false);
            }
            return;
        }

        // Clearing, adding and selecting items all raise SelectionChanged. The flag keeps
        // OnSplitTabChanged from treating them as user choices and reloading.
        _suppressSplit = true;
        try
        {
            // "Everything" first, then each split by its label.
            var want = new List<(string? Id, string Name)> { (null, "Everything") };
            want.AddRange(_splits.Select(x => (x.Id, FolderLabel(x.Name, x.Id))));

            // Items are compared by Tag id in order. When the ids match, only labels are refreshed
            // and the existing items stay in place.
            var same = SplitTabs.Items.Count == want.Count &&
                       SplitTabs.Items.Select((it, i) => (it.Tag as string) == want[i].Id).All(x => x);
            if (!same)
            {
                SplitTabs.Items.Clear();
                foreach (var (id, name) in want)
                {
                    var it = new SelectorBarItem { Text = name, Tag = id };
                    AutomationProperties.SetAutomationId(it, "SplitTab-" + (id ?? "all"));
                    AutomationProperties.SetName(it, name);
                    SplitTabs.Items.Add(it);
                }
            }
            else
            {
                for (var i = 0; i < want.Count; i++)
                {
                    SplitTabs.Items[i].Text = want[i].Name;
                    AutomationProperties.SetName(SplitTabs.Items[i], want[i].Name);
                }
            }

            // If the current split is no longer among the tabs, "Everything" is selected.
            SplitTabs.SelectedItem = SplitTabs.Items.FirstOrDefault(i => (i.Tag as string) == _query.Split)
                                     ?? SplitTabs.Items[0];
        }
        finally { _suppressSplit = false; }
    }

    private void OnSplitTabChanged(SelectorBar sender, Microsoft.UI.Xaml.Controls.SelectorBarSelectionChangedEventArgs args)
    {
        if (_suppressSplit || sender.SelectedItem is not { } item) return;
        var id = item.Tag as string;
        // Reselecting the current tab does nothing, so no reload happens.
        if (id == _query.Split) return;
        Log.Info($"splits: tab {id ?? "everything"}");
        // The cursor belongs to the previous filter's paging, so it restarts from the top.
        _query = _query with { Split = id, Cursor = null };
        ReloadListAsync(false);
    }

    // --- Search ---------------------------------------------------------------------

    /// <summary>Placeholder names where the search will run.</summary>
    private void UpdateSearchPlaceholder()
    {
        if (_searchText != null) return; // results show in the heading already
        var view = _query.View;
        // A probe query of "x" that comes back unchanged means the current view adds no scope
        // prefix. In that case the placeholder names a space or all mail instead of the list
        // title.
        var scoped = SearchModel.ScopedQuery("x", view, ScopeOverride()) != "x";
        string? spaceName = _query.Space is { } sid ? _s.State.Space(sid)?.Name : null;
        _search.PlaceholderText = scoped ? "Search " + _listTitle
            : spaceName != null ? "Search " + spaceName
            : "Search all mail";
        AutomationProperties.SetName(_search, spaceName != null ? "Search mail in " + spaceName : "Search mail");
    }

    /// <summary>The folder or tag scope override for the current view, or null.</summary>
    private string? ScopeOverride()
    {
        // "folder:" is 7 characters long, so the slice from 7 is the folder id. The same applies
        // to the 4-character "tag:" below. A view whose id no longer resolves gives no scope.
        if (_query.View.StartsWith("folder:", StringComparison.Ordinal) && _s.State.Folder(_query.View[7..]) is { } f)
        {
            // Folders without a path fall back to their name. Both are quoted so names with spaces
            // stay one token.
            return "in:" + SearchModel.Quote(string.IsNullOrEmpty(f.Path) ? f.Name : f.Path);
        }
        if (_query.View.StartsWith("tag:", StringComparison.Ordinal) && _s.State.Tag(_query.View[4..]) is { } t)
        {
            return "tag:" + SearchModel.Quote(t.Name);
        }
        return null;
    }

    private void OnSearchFocus(object sender, RoutedEventArgs e)
    {
        // Turn off spellcheck without firing red squiggles for every search word.
        if (e.OriginalSource is TextBox tb && tb.IsSpellCheckEnabled)
        {
            tb.IsSpellCheckEnabled = false;
        }

        // Following a prefilled suggestion (`from:` and the like) refocuses the box from code —
        // reopening recents over the suggestions would read as having cleared the query.
        if (e.OriginalSource is Microsoft.UI.Xaml.Controls.Control c && c.FocusState == Microsoft.UI.Xaml.FocusState.Programmatic)
        {
            return;
        }

        // Recents open only on an empty box. Focusing with text keeps the current query untouched.
        if (_search.Text.Trim().Length == 0)
        {
            ShowRecentSearches();
        }
    }

    private void ShowRecentSearches()
    {
        var recents = DesktopSettings.RecentSearches.Select(r => new SearchSuggestion("recent", r, r)).ToList();
        _search.ItemsSource = recents.Count > 0 ? recents : null;
        _search.IsSuggestionListOpen = recents.Count > 0;
    }

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing suggests; text set from code or by choosing a suggestion does not.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }

        // Emptying the box while results show ends the search instead of leaving stale results.
        if (sender.Text.Length == 0 && _searchText != null)
        {
            EndSearch();
        }

        _ = UpdateSuggestionsAsync(sender.Text);
    }

    private async Task UpdateSuggestionsAsync(string value)
    {
        // Any earlier suggestion request is cancelled first, including when the text becomes
        // empty, so a late answer cannot replace the recents.
        _suggestCts?.Cancel();
        if (value.Trim().Length == 0)
        {
            ShowRecentSearches();
            return;
        }

        var cts = _suggestCts = new CancellationTokenSource();
        var local = SearchModel.LocalSuggestions(value);
        // Local suggestions show at once; server ones merge in after the delay.
        _search.ItemsSource = local.Count > 0 ? local : null;

        // The token check in CurrentToken decides "is this a suggestible position".
        var (_, bare) = SearchModel.CurrentToken(value);
        if (bare.Length < 1 || _s.Api is not { } api)
        {
            return;
        }

        try
        {
            // A 140 ms pause means fast typing cancels the request before it is sent.
            await Task.Delay(140, cts.Token);
            var serverItems = await api.SuggestAsync(value, cts.Token);
            // The text may have changed during the await. Results for older text are dropped.
            if (cts.IsCancellationRequested || _search.Text != value)
            {
                return;
            }

            var merged = SearchModel.Merge(local, serverItems);
            _search.ItemsSource = merged.Count > 0 ? merged : null;
            _search.IsSuggestionListOpen = merged.Count > 0;
            Log.Info($"search: {merged.Count} suggestions");
        }
        catch (OperationCanceledException)
        {
        }
        catch (PosternApiException ex)
        {
            Log.Info("search suggest: " + ex.Message);
        }
    }

    private void OnSearchSubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Recent searches run as they are. Other suggestions are spliced into the current token.
        if (args.ChosenSuggestion is SearchSuggestion suggestion)
        {
            if (suggestion.Kind == "recent")
            {
                SubmitSearch(suggestion.Insert);
                return;
            }

            // Splice the insert at the cursor, preserving the rest of the query.
            var newText = SearchModel.ReplaceCurrentToken(sender.Text, suggestion.Insert);
            sender.Text = newText;
            if (SearchModel.Completes(suggestion))
            {
                SubmitSearch(newText);
                return;
            }

            // A prefilled `from:` / `in:` / `tag:` / `has:` needs the user's own text —
            // keep editing instead of searching for the bare prefix.
            sender.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
            _ = UpdateSuggestionsAsync(newText);
            return;
        }

        var typed = args.QueryText.Trim();
        if (typed.Length == 0)
        {
            EndSearch();
            return;
        }

        SubmitSearch(typed);
    }

    private void SubmitSearch(string typed)
    {
        var queryText = typed.Trim();
        if (queryText.Length == 0)
        {
            return;
        }

        DesktopSettings.RecentSearches = SearchModel.Remember(DesktopSettings.RecentSearches, queryText);
        // A search started from within results searches unscoped. From a folder or tag view, that
        // view's scope is added to the query.
        var view = _searchText != null ? "search" : _query.View;
        // A folder view searches the mailbox that owns the folder, falling back to the current
        // mailbox if the folder is unknown.
        var mailbox = _searchText == null
            ? _query.View.StartsWith("folder:", StringComparison.Ordinal)
                ? _s.State.Folder(_query.View[7..])?.MailboxId ?? _query.Mailbox
                : _query.Mailbox
            : _query.Mailbox;
        var scoped = SearchModel.ScopedQuery(queryText, view, view == "search" ? null : ScopeOverride());
        _search.Text = queryText;
        _search.IsSuggestionListOpen = false;
        _searchText = queryText;
        _query = new ThreadListQuery { View = "search", Q = scoped, Mailbox = mailbox, Space = _query.Space };
        _listTitle = "Search: " + queryText;
        Log.Info("search: submitted" + (scoped != queryText ? " (scoped)" : ""));
        // Clearing the nav selection would otherwise navigate and replace the search query.
        _suppressNav = true;
        NavList.SelectedItem = null;
        _suppressNav = false;
        ReloadListAsync(false);
        ThreadList.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
    }

    /// <summary>Fills the attachment strip for the open message: inline parts are skipped
    /// (they render in the body), images show as thumbnails and the rest as files.</summary>
    private void ShowAttachments(Message m)
    {
        // A whole conversation shows the attachments of every message but drafts; with an
        // invite on the message, its calendar file is left out.
        IEnumerable<Postern.Core.Models.Attachment> source = ShowsWholeConversation
            && _detail is { } d
            ? d.Messages.Where(x => !x.IsDraft).SelectMany(x => x.Attachments)
            : m.Attachments;
        // Inline parts and, on invites, calendar files are left out. The count, size and Save all
        // below all use this filtered list.
        _shownAttachments = source.Where(a => !a.Inline && (m.Invite == null || !IsCalendar(a))).ToList();
        var items = _shownAttachments.Select(a => new AttachmentItem(a)).ToList();
        var images = items.Where(i => i.IsImage).ToList();
        AttachmentThumbs.ItemsSource = images;
        AttachmentThumbs.Visibility = images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var files = items.Where(i => !i.IsImage).ToList();
        Attachments.ItemsSource = files;
        Attachments.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var image in images)
        {
            // Thumbnails load without being awaited, so the strip shows before images arrive.
            _ = LoadThumbAsync(image, m.Id);
        }

        var n = _shownAttachments.Count;
        var size = _shownAttachments.Sum(a => a.Size);
        // One estimated size makes the total approximate, for example "3 attachments · about 2
        // MB".
        var est = _shownAttachments.Any(a => a.SizeEstimated == true) ? "about " : "";
        AttachmentsTitle.Text = n == 1
            ? "1 attachment · " + est + Ui.Size(size)
            : $"{n} attachments · {est}{Ui.Size(size)}";
        // Save all appears only when there is more than one attachment.
        SaveAllButton.Visibility = n > 1 ? Visibility.Visible : Visibility.Collapsed;
        AttachmentsArea.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool IsCalendar(Postern.Core.Models.Attachment a) =>
        a.ContentType.StartsWith("text/calendar", StringComparison.OrdinalIgnoreCase)
        || a.ContentType.Equals("application/ics", StringComparison.OrdinalIgnoreCase)
        || a.Filename.EndsWith(".ics", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where a downloaded attachment lives: one folder per attachment id under the
    /// per-user local cache — the id keeps same-named attachments from the same message apart.</summary>
    private static string CachePath(Postern.Core.Models.Attachment a) =>
        System.IO.Path.Combine(AppPaths.AttachmentCache, SafeName(a.Id), SafeFile(a.Filename));

    /// <summary>A filename safe to write under the cache — invalid characters replaced, trailing dots trimmed.</summary>
    private static string SafeFile(string name)
    {
        // Blank or whitespace names become "attachment". Trailing dots are dropped because Windows
        // does not keep them on file names. A name made only of dots trims to empty and falls back
        // below.
        var s = new string((string.IsNullOrWhiteSpace(name) ? "attachment" : name)
            .Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // Names are capped at 120 characters, so a 300-character name keeps its first 120. The cut
        // can drop the extension.
        return s.Length > 0 ? s[..Math.Min(s.Length, 120)] : "attachment";
    }

    /// <summary>Opens through the cache when it already holds the download AND the size matches, otherwise fetches and caches.
    /// Size is checked so a truncated download is replaced rather than opened.</summary>
    private async Task<StorageFile> CachedAsync(Postern.Core.Models.Attachment a)
    {
        var path = CachePath(a);
        var info = new FileInfo(path);
        // Reuse only a non-empty file whose length matches the attachment size. A size of 0 is
        // taken as unknown and accepts any non-empty file. A 5,000-byte attachment with a
        // 3,200-byte cached file falls through and downloads again.
        if (info.Exists && info.Length > 0 && (a.Size == 0 || info.Length == a.Size)
            && await StorageFile.GetFileFromPathAsync(path) is { } cached)
        {
            return cached;
        }

        // The per-attachment folder may not exist yet, or may have been removed by the cache
        // cleanup, so it is created on every download.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // FileMode.Create truncates whatever was left at this path, so a short or mismatched copy
        // is overwritten rather than appended to.
        await using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await _s.Api.DownloadAttachmentAsync(a.Id, fs);
        }

        return await StorageFile.GetFileFromPathAsync(path);
    }

    /// <summary>Deletes cached attachment folders that have not been written to for two days.</summary>
    private static async Task CleanAttachmentCacheAsync() => await System.Threading.Tasks.Task.Run(() =>
    {
        try
        {
            if (!Directory.Exists(AppPaths.AttachmentCache))
            {
                return;
            }

            foreach (var dir in Directory.GetDirectories(AppPaths.AttachmentCache))
            {
                // The folder's own last-write time is compared against now minus two days. A
                // folder written 47 hours ago stays and one written 49 hours ago goes.
                if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-2))
                {
                    Directory.Delete(dir, recursive: true);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best-effort: the folder is re-created on demand, a little disk used is not a fault.
            Log.Info("attachments: clean: " + ex.Message);
        }
    });

    /// <summary>Item click previews what can be previewed and opens everything else.</summary>
    private async void OnAttachmentClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (e.ClickedItem is not AttachmentItem item)
        {
            return;
        }

        if (item.IsPreviewable)
        {
            await ShowPreviewAsync(item.Attachment);
        }
        else
        {
            await OpenAttachmentAsync(item.Attachment);
        }
    }

    private async Task SaveAttachmentAsAsync(Postern.Core.Models.Attachment a)
    {
        // Files without an extension get ".bin" so the picker still has a file type to offer.
        var ext = System.IO.Path.GetExtension(a.Filename);
        if (string.IsNullOrEmpty(ext))
        {
            ext = ".bin";
        }

        string? path;
        try
        {
            path = await Pickers.SaveAsync(_windowHandle(),
                System.IO.Path.GetFileNameWithoutExtension(a.Filename),
                ext.TrimStart('.').ToUpperInvariant() + " file", ext);
        }
        catch (Exception ex)
        {
            // A cancelled dialog is null, never an exception; a thrown one here is Windows
            // itself refusing.
            Log.Info("attachment: save as: " + ex.Message);
            ShowNote("Couldn't save the attachment. " + ex.Message, true);
            return;
        }

        // A null path means the user cancelled the dialog. That case is silent.
        if (path == null)
        {
            return;
        }

        try
        {
            await using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await _s.Api.DownloadAttachmentAsync(a.Id, fs);
            }

            Log.Info("attachment: saved as " + System.IO.Path.GetExtension(path));
            ShowNote("Saved " + System.IO.Path.GetFileName(path), false);
        }
        catch (Exception ex) when (ex is Postern.Core.Api.PosternApiException or IOException or UnauthorizedAccessException)
        {
            Log.Info("attachment: " + ex.Message);
            ShowNote("Couldn't save the attachment. " + ex.Message, true);
        }
    }

    private async void OnSaveAllAttachments(object sender, RoutedEventArgs e)
    {
        // Snapshot now — the picker is async and the open message could change under it.
        var list = _shownAttachments.ToList();
        if (list.Count == 0)
        {
            return;
        }

        try
        {
            var dir = await Pickers.FolderAsync(_windowHandle());
            if (dir == null) { Log.Info("attachments: save all cancelled"); return; }
            await SaveAllToAsync(list, dir);
        }
        catch (Exception ex)
        {
            // Failing silently makes this look like a non-event. The type and HRESULT join
            // the reason for diagnosis.
            Log.Info($"attachments: save all: {ex.GetType().Name} 0x{ex.HResult:x8} {ex.Message}");
            ShowNotice("The attachments weren't saved. " + ex.Message, true);
        }
    }

    private async Task SaveAllToAsync(IReadOnlyList<Postern.Core.Models.Attachment> list, string dir)
    {
        // The note is flagged as an error whenever fewer were saved than listed. One failed item
        // does not stop the rest.
        var saved = 0;
        foreach (var a in list)
        {
            try
            {
                var name = SafeFile(a.Filename);
                var target = System.IO.Path.Combine(dir, name);
                // Numbering starts at 2 and climbs until a free name is found. With "report.pdf"
                // and "report (2).pdf" both present, the third copy lands as "report (3).pdf".
                for (var i = 2; File.Exists(target); i++) // "file (2).pdf", the platform's convention
                {
                    target = System.IO.Path.Combine(dir,
                        $"{System.IO.Path.GetFileNameWithoutExtension(name)} ({i}){System.IO.Path.GetExtension(name)}");
                }

                // File.Create here means the name just picked is written even if another file
                // appeared between the check and the create.
                await using var fs = File.Create(target);
                await _s.Api.DownloadAttachmentAsync(a.Id, fs);
                saved++;
            }
            catch (Exception ex) when (ex is Postern.Core.Api.PosternApiException or IOException or UnauthorizedAccessException)
            {
                Log.Info("attachment: save all: " + ex.Message);
            }
        }

        Log.Info($"attachments: saved {saved} of {list.Count}");
        ShowNote(saved == list.Count
            ? $"Saved {saved} attachments"
            : $"Saved {saved} of {list.Count} attachments", saved < list.Count);
    }

    /// <summary>
    /// Right-click an attachment: Open, Save as and, with more than one attachment, Save all.
    /// </summary>
    private void OnAttachmentContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        var item = (e.OriginalSource as FrameworkElement)?.DataContext as AttachmentItem;
        if (item == null) return;

        // Marking the event handled keeps parents from opening their own context menu.
        e.Handled = true;
        var flyout = new MenuFlyout();
        flyout.Items.Add(Item("Open", "\uE8A7", () => OpenAttachmentAsync(item.Attachment),
            null, "AttachmentOpen"));
        flyout.Items.Add(Item("Save as…", "\uE74E", () => SaveAttachmentAsAsync(item.Attachment),
            null, "AttachmentSaveAs"));
        // Save all only appears in the menu when it has more than one attachment to act on.
        if (_shownAttachments.Count > 1)
        {
            flyout.Items.Add(Item("Save all…", "\uE74E", () =>
            {
                OnSaveAllAttachments(this, new RoutedEventArgs());
                return Task.CompletedTask;
            }, null, "AttachmentSaveAll"));
        }

        // Keyboard-invoked context menus have no pointer position. The flyout then anchors to the
        // element itself.
        if (e.TryGetPosition(sender, out var anchor))
        {
            flyout.ShowAt(sender, anchor);
        }
        else
        {
            flyout.ShowAt(e.OriginalSource as FrameworkElement ?? sender as FrameworkElement);
        }
    }
}
