using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Postern.Core.Api;
using Postern.Core.Models;
using Postern.Core.State;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Windows.Foundation;

namespace Postern.App.Views;

/// <summary>Newest-first threads with the server's keyset cursor driving
/// `ListView` load-more.  Refresh merges by identity and keeps the loaded depth
/// rather than resetting a long list.</summary>
public sealed class ThreadCollection : ObservableCollection<ThreadItem>, ISupportIncrementalLoading
{
/// <summary>Newest-first list with the server's keyset cursor driving
/// `ListView` load-more.  `sections` interleaves the pinned rows ahead
/// of the rest behind section headers.</summary>
public ThreadCollection(Func<string?, CancellationToken, Task<ThreadPage>> load,
                        Func<ThreadSummary, ThreadItem> wrap, bool sections = false)
{
    _load = load;
    _wrap = wrap;
    Sections = sections;
}

private readonly Func<string?, CancellationToken, Task<ThreadPage>> _load;
private readonly Func<ThreadSummary, ThreadItem> _wrap;
// Section fixes are queued on the creating thread's dispatcher.
private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
private readonly ThreadItem _pinnedHeader = ThreadItem.Header("pinned", "Pinned");
private readonly ThreadItem _restHeader = ThreadItem.Header("rest", "Everything else");
private string? _next;
private bool _loading;
private bool _fixing;
private bool _fixQueued;
public bool Sections { get; }

public bool Loaded { get; private set; }
public event Action<Exception>? LoadFailed;

// Ready = first page loaded; not exhausted while there is a cursor (or a
// failed more-load to retry).
public bool LoadingMore => _loading;
public PosternApiException? LoadMoreError { get; private set; }
public bool Complete => Loaded && _next == null && LoadMoreError == null;
public bool HasMoreItems => Loaded && _next != null && !_loading && LoadMoreError == null;
public event Action? PagingChanged;

public IEnumerable<ThreadItem> Rows => this.Where(t => !t.IsHeader);
public int RowCount => this.Count(t => !t.IsHeader);


// Refresh always starts at the first page.
public async Task RefreshAsync(CancellationToken ct)
{
    var page = await _load(null, ct);
    ct.ThrowIfCancellationRequested();
    var rows = page.Threads.Select(_wrap).ToList();
    // A first load, a single-page server result, or a list no deeper than page one is simply
    // replaced and takes the new cursor; otherwise the old cursor is kept because the extended
    // list still ends where it did.
    if (!Loaded || page.NextCursor == null || RowCount <= page.Threads.Count)
    {
        _next = page.NextCursor;
        // A successful refresh clears a stale load-more error.
        if (LoadMoreError is { } ) { LoadMoreError = null; PagingChanged?.Invoke(); }
    }
    else
    {
        // Extend the same list forward rather than starting over: loaded rows
        // past page one that sort at or before the page's last key stay.
        var have = rows.Select(f => f.Id).ToHashSet();
        // The last row of page one bounds the merge; its sort key falls back to the last-message
        // time when absent.
        var cursorItem = page.Threads[^1];
        var lastKey = cursorItem.SortKey ?? cursorItem.LastMessageAt;
        // Loaded rows past the fresh page's last key stay, including old page-one rows pushed
        // down; rows already in the fresh page are dropped, so no id appears twice.
        rows.AddRange(Rows
            .Where(x => !have.Contains(x.Id)
                && (x.Summary.SortKey ?? x.Summary.LastMessageAt) <= lastKey));
    }
    // The headers are part of the merged sequence, so no separate section
    // fix is queued for the merge's own changes.
    _fixing = true;
    try { Merge(WithSections(rows)); }
    finally { _fixing = false; }
    Loaded = true;
}

private List<ThreadItem> WithSections(List<ThreadItem> rows)
{
    if (!Sections) return rows;
    var boundary = ListModel.PinnedPrefix(rows, r => r.Summary.Pinned);
    var result = new List<ThreadItem>(rows);
    foreach (var (index, kind) in ListModel.SectionHeaders(rows.Count, boundary))
        result.Insert(index, kind == "pinned" ? _pinnedHeader : _restHeader);
    return result;
}

/// <summary>In-place reconcile keeping row identity — wholesale replacement
/// tears the ListView's realized containers down and snaps it to the top,
/// losing the scroll position.  An unchanged row keeps its very item
/// instance; only fresh arrivals and changed rows become new items.</summary>
private void Merge(List<ThreadItem> fresh)
{
    // Fingerprint, NOT reference, comparison: an equal fingerprint is the
    // same row, so an idle refresh changes nothing.
    for (var f = 0; f < fresh.Count; f++)
    {
        var item = fresh[f];
        // Same id at the same index: replace only when the fingerprint differs, so an unchanged
        // row keeps its instance.
        if (f < Count && this[f].Id == item.Id)
        {
            if (this[f].Fingerprint != item.Fingerprint) this[f] = item;
        }
        else
        {
            var old = -1;
            // Only later positions are searched, since everything before f already matches the
            // fresh sequence.
            for (var i = f + 1; i < Count; i++) if (this[i].Id == item.Id) { old = i; break; }
            if (old >= 0)
            {
                // Moving rather than removing and re-inserting keeps the realized container for
                // the row.
                Move(old, f);
                if (this[f].Fingerprint != item.Fingerprint) this[f] = item;
            }
            else Insert(f, item);
        }
    }
    while (Count > fresh.Count) RemoveAt(Count - 1);
}

protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
{
    base.OnCollectionChanged(e);
    // One fix is queued per burst of changes; the merge and the fix itself set _fixing so their
    // own edits don't queue another.
    if (!Sections || _fixing || _fixQueued || _ui == null) return;
    _fixQueued = true;
    _ui.TryEnqueue(FixSections);
}

public void FixSections()
{
    _fixQueued = false;
    if (!Sections) return;
    var rows = Rows.ToList();
    var desired = WithSections(rows);
    // The committed sequence usually already IS the desired one: one linear
    // compare, zero collection operations.
    if (desired.Count == Count && desired.Select((x, i) => ReferenceEquals(x, this[i])).All(x => x))
        return;
    _fixing = true;
    try
    {
        // Single collection operations only: evaporated headers go with a
        // Remove, survivors move into place via their current index.
        for (var i = Count - 1; i >= 0; i--)
            if (this[i].IsHeader && !desired.Contains(this[i])) RemoveAt(i);
        // Rows are already in order after header removal, so only headers need placing; each Move
        // or Insert shifts later rows into their desired slots.
        for (var i = 0; i < desired.Count; i++)
        {
            if (!desired[i].IsHeader) continue;
            var at = IndexOf(desired[i]);
            if (at != i)
            {
                if (at >= 0) Move(at, i); else Insert(i, desired[i]);
            }
        }
    }
    finally { _fixing = false; }
}

// ISupportIncrementalLoading.
public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count) =>
    AsyncInfo.Run(async ct =>
    {
        // `count` is advisory — the server page size drives the real cursor.
        if (_loading || _next == null || LoadMoreError != null) return new LoadMoreItemsResult { Count = 0 };
        _loading = true;
        PagingChanged?.Invoke();
        var cursor = _next;
        try
        {
            var page = await _load(cursor, ct);
            // Ids already present are skipped, so a row that shifted onto the next page during a
            // refresh isn't shown twice.
            var have = this.Select(t => t.Id).ToHashSet();
            uint added = 0;
            foreach (var thread in page.Threads)
            {
                if (!have.Add(thread.Id)) continue;
                Add(_wrap(thread));
                added++;
            }
            // The cursor only advances on success, so a failed page is fetched again on retry.
            _next = page.NextCursor;
            return new LoadMoreItemsResult { Count = added };
        }
        catch (OperationCanceledException) { return new LoadMoreItemsResult { Count = 0 }; }
        catch (PosternApiException e)
        {
            // Count 0 ends the framework's loading; the error holds further
            // loads until a retry or refresh.
            LoadMoreError = e;
            LoadFailed?.Invoke(e);
            return new LoadMoreItemsResult { Count = 0 };
        }
        finally
        {
            _loading = false;
            PagingChanged?.Invoke();
        }
    });

public async Task RetryLoadMoreAsync()
{
    if (LoadMoreError is null || _loading) return;
    // Clearing the error first is required: LoadMoreItemsAsync returns nothing while an error is
    // set.
    LoadMoreError = null;
    // The count argument is ignored by the loader; the server's page size decides how many rows
    // arrive.
    await LoadMoreItemsAsync(50).AsTask();
}
}
