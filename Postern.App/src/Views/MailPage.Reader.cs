using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Models;
using Postern.Core.State;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl
{
    // Dragging attachments out of the message packages them as files.
    private void OnAttachmentDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        var items = e.Items.OfType<AttachmentItem>().ToList();
        // With nothing draggable or no API connection the drag is cancelled before any data is
        // offered.
        if (items.Count == 0 || _s.Api == null)
        {
            e.Cancel = true;
            return;
        }
        e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.Data.Properties.Title = items[0].Name;
        e.Data.SetDataProvider(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems,
            async request =>
            {
                // The deferral holds the drop open while attachments are fetched; finally
                // completes it even when a fetch throws, leaving the drop with no data.
                var deferral = request.GetDeferral();
                try
                {
                    var files = new List<Windows.Storage.IStorageItem>();
                    foreach (var item in items) files.Add(await CachedAsync(item.Attachment));
                    request.SetData(files);
                    Log.Info($"attachment: dragged out {files.Count}");
                }
                catch (Exception ex)
                {
                    Log.Info("attachment: drag: " + ex.Message);
                }
                finally
                {
                    deferral.Complete();
                }
            });
    }

    public void ShowNotice(string text, bool error = false, int? ms = null,
        string actionLabel = null, Func<Task> action = null) => ShowNote(text, error, ms, actionLabel, action);

    // A notification for this window: a failed send shows as an error, anything
    // else offers to open what it is about.
    public void ShowNotification(MailNotification n, Func<Task> open)
    {
        var text = string.IsNullOrWhiteSpace(n.Body) ? n.Title : $"{n.Title}: {n.Body}";
        if (n.Kind == "sendFailed")
            ShowNote(text, true, ms: 5000);
        else
            ShowNote(text, ms: 5000, actionLabel: open == null ? null : "Open", action: open);
    }

    // A conversation opened from elsewhere that isn't in the current list: go
    // back to the inbox first, unless a search is running.
    public async Task ShowThreadAsync(string threadId)
    {
        // Only a conversation absent from the loaded list forces the switch; a running search or
        // the inbox itself is left as it is.
        if (_threads?.FirstOrDefault(t => t.Id == threadId) == null && _searchText == null &&
            _query.View != "inbox")
        {
            SelectNav("view:inbox");
        }
        await OpenThreadAsync(threadId);
    }

    // Reply or Reply all, as the account's default reply setting says.
    public Task ReplyToThreadAsync(string threadId) =>
        ComposeForThreadAsync(threadId,
            _s.Setting("defaultReply", "reply") == "replyAll" ? "replyAll" : "reply");

    public void GoInbox()
    {
        if (_searchText != null) EndSearch();
        SelectNav("view:inbox");
    }

    private void InitThread()
    {
        _s.SettingsChanged += OnThreadSettingsChanged;
        // Unhooked on unload so the settings service does not keep calling into a removed page.
        Unloaded += (_, _) => _s.SettingsChanged -= OnThreadSettingsChanged;
        Reader.SizeChanged += (_, _) => SizeInline();
        // With system animations off no storyboard is made, and ShowBodySkeleton's null checks
        // leave the bars still.
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled) return;
        var pulse = new DoubleAnimation
        {
            From = 0.45, To = 0.9,
            Duration = TimeSpan.FromMilliseconds(900),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        Storyboard.SetTarget(pulse, BodySkeletonBars);
        Storyboard.SetTargetProperty(pulse, "Opacity");
        _skeletonPulse = new Storyboard { Children = { pulse } };
    }

    // A settings change may switch the summary feature and the reply bar.
    private void OnThreadSettingsChanged() => DispatcherQueue.TryEnqueue(() => { UpdateAi(); UpdateReplyBar(); });

    private void OnThreadShown(ThreadDetail d)
    {
        ReaderFailed.Visibility = Visibility.Collapsed;
        _failedThreadId = null;
        // Another thread took the pane while the inline copy's request was
        // still out: there is one reading pane.
        if (_inline != null && _inlineThreadId != d.Thread.Id) CloseInline();
        // Summaries belong to the thread they were made for.
        if (_aiThreadId != d.Thread.Id)
        {
            _aiThreadId = d.Thread.Id;
            _aiRun++;
            ResetAi();
        }
        UpdateAi();
        UpdatePosition();
        UpdateSending();
        UpdateReplyBar();
        // Neighbours of the opened conversation are fetched ahead so stepping to them is quick.
        foreach (var n in ListModel.Neighbours(ListIds(), d.Thread.Id)) Prefetch(n);
    }

    private void OnThreadClosed()
    {
        // The failed-open notice (and the scrim under it) must leave with the
        // thread, or the next open lands in ReaderEmpty behind a leftover
        // scrim with ReaderFailedSubject still naming the old conversation.
        ReaderFailed.Visibility = Visibility.Collapsed;
        _failedThreadId = null;
        if (_inline != null) CloseInline();
        UpdatePosition();
    }

    // Does nothing in this build.
    private static async Task DevReadingHookAsync(string part, CancellationToken ct) =>
        await Task.CompletedTask;

    private List<string> ListIds() => _threads?.Rows.Select(t => t.Id).ToList() ?? new();

    // Position among the loaded rows, "of N" while N is known to be honest.
    private void UpdatePosition()
    {
        if (ReaderPos == null) return;
        var cur = _shownThreadId;
        var items = _threads;
        if (cur == null || items == null || IsSpecialView)
        {
            ReaderPos.Text = "";
            ReaderNewer.IsEnabled = ReaderOlder.IsEnabled = false;
            return;
        }
        var ids = ListIds();
        var idx = ids.IndexOf(cur);
        // The total exists exactly when the loaded list is the whole answer:
        // a space with no more pages queued is complete, anything else is an
        // honest "of many".
        var complete = items.Complete;
        // In a space the total is known only once the list is complete; for views
        // ListModel.ViewTotal decides from the folder counts, and null means "of many".
        int? total = _query.Space != null
            ? (complete ? ids.Count : null)
            : ListModel.ViewTotal(_query.View, _query.Split, _query.Mailbox, _counts,
                ids.Count, complete);
        var pos = ListModel.PositionOf(idx, ids.Count, total, complete);
        var text = pos is { } p ? ListModel.PositionText(p) : "";
        ReaderPos.Text = text;
        // The visible label, as it's read aloud.
        AutomationProperties.SetName(ReaderPos, text.Length > 0 ? $"Conversation {text}" : "");
        ReaderNewer.IsEnabled = idx > 0;
        // Older stays enabled on the last loaded row while more pages may exist, because pressing
        // it then loads the next page; it is disabled only at the settled end or while a load
        // runs.
        ReaderOlder.IsEnabled = idx >= 0 && !(idx >= ids.Count - 1 && complete) && !_loadingOlder;
        // While the next page loads, a ring stands in for the arrow and the
        // button reports "Loading".
        ReaderOlderIcon.Visibility = _loadingOlder ? Visibility.Collapsed : Visibility.Visible;
        ReaderOlderRing.Visibility = _loadingOlder ? Visibility.Visible : Visibility.Collapsed;
        ReaderOlderRing.IsActive = _loadingOlder;
        AutomationProperties.SetItemStatus(ReaderOlder, _loadingOlder ? "Loading" : "");
        // A missing key hint leaves the plain label.
        ToolTipService.SetToolTip(ReaderNewer, KeyHint("nav.prev") is { Length: > 0 } prev ? $"Newer ({prev})" : "Newer");
        ToolTipService.SetToolTip(ReaderOlder, KeyHint("nav.next") is { Length: > 0 } next ? $"Older ({next})" : "Older");
    }

    // Step to a neighbouring conversation, when the step is through a
    // conversation actually on screen.
    private void GoToThread(string id)
    {
        if (id == null) return;
        var item = _threads?.Rows.FirstOrDefault(t => t.Id == id);
        if (item == null) return;
        // Multiple mode keeps earlier picks when one item is set, so it drops to Extended to leave
        // a single selection.
        if (ThreadList.SelectionMode == ListViewSelectionMode.Multiple)
            ThreadList.SelectionMode = ListViewSelectionMode.Extended;
        ThreadList.SelectedItems.Clear();
        ThreadList.SelectedItem = item;
        ThreadList.ScrollIntoView(item);
        // Selecting the row may already load it; the load is started only when that conversation
        // isn't the one shown.
        if (_shownThreadId != id) _ = ShowThreadAsync(id, false);
    }

    private void OnReaderNewer(object sender, RoutedEventArgs e)
    {
        var ids = ListIds();
        // -1 when nothing is shown, so the idx > 0 test also covers a conversation missing from
        // the list.
        var idx = _shownThreadId == null ? -1 : ids.IndexOf(_shownThreadId);
        if (idx > 0) GoToThread(ids[idx - 1]);
    }

    // Past the end of the loaded list, loading the next page is what "older"
    // means, and the step follows it once the rows are there; the list's
    // settled end is where the control does nothing.
    private async void OnReaderOlder(object sender, RoutedEventArgs e)
    {
        var items = _threads;
        var current = _shownThreadId;
        if (items == null || current == null) return;
        var ids = ListIds();
        var idx = ids.IndexOf(current);
        if (idx < 0) return;
        if (idx < ids.Count - 1)
        {
            GoToThread(ids[idx + 1]);
            return;
        }
        if (items.Complete) return;
        _loadingOlder = true;
        UpdatePosition();
        Log.Info("reading pane: older loads the next page");
        try
        {
            // Three cases share one wait: a failed page load is retried, a load already in flight
            // is polled every 50 ms until it ends, and otherwise the next 50 rows are requested.
            if (items.LoadMoreError != null) await items.RetryLoadMoreAsync();
            else if (items.LoadingMore) while (items.LoadingMore) await Task.Delay(50);
            else await items.LoadMoreItemsAsync(50).AsTask();
        }
        finally
        {
            // Cleared in finally so a throwing load can't leave the Older button disabled with its
            // ring spinning.
            _loadingOlder = false;
        }
        UpdatePosition();
        // The page may have switched lists or conversations during the await; stepping then would
        // move a selection the user has already changed, so the step only follows when both are
        // unchanged.
        if (items != _threads || _shownThreadId != current) return;
        // The list is read again because the page just loaded may have added rows after the
        // current one; with none added, the control stays put.
        ids = ListIds();
        idx = ids.IndexOf(current);
        if (idx >= 0 && idx + 1 < ids.Count) GoToThread(ids[idx + 1]);
    }

    // A conversation that couldn't be opened: the notice says what happened,
    // and the conversation's subject is named where the pane would have been.
    private void ShowReaderFailed(string threadId, PosternApiException e)
    {
        _failedThreadId = threadId;
        _detail = null;
        _shownMessage = null;
        Reader.Visibility = Visibility.Collapsed;
        ReaderEmpty.Visibility = Visibility.Collapsed;
        ReaderFailed.Visibility = Visibility.Visible;
        var subject = _threads?.Rows.FirstOrDefault(t => t.Id == threadId)?.Subject;
        // A blank subject hides the label instead of showing whitespace.
        ReaderFailedSubject.Text = string.IsNullOrWhiteSpace(subject) ? "" : subject;
        ReaderFailedSubject.Visibility = string.IsNullOrWhiteSpace(subject)
            ? Visibility.Collapsed : Visibility.Visible;
        PinTheme(ReaderErrorBar);
        ReaderErrorBar.Message = "Couldn't open this conversation. " + e.Message;
        ReaderErrorRetry.IsEnabled = true;
        UpdatePaneVisibility();
        Log.Info("reading pane: couldn't open the conversation: " + e.Message);
    }

    // The message strip's "Retry" beside a failed open.
    private void OnReaderRetry(object sender, RoutedEventArgs e)
    {
        if (_failedThreadId is not { } id) return;
        // Disabled until the reload finishes, so repeated clicks start one load at a time.
        ReaderErrorRetry.IsEnabled = false;
        _ = ShowThreadAsync(id, false);
    }

    // ---- Generate a summary ----

    // The hub advertises the ai capability and the account setting is on.
    private bool AiAvailable =>
        (_s.State.Hub?.Capabilities ?? new()).Contains("ai") && _s.SettingBool("aiEnabled");

    // The summarize button is shown while the account has the service on, a
    // conversation is open, and what is there is neither a summary nor on its
    // way to one.
    private void UpdateAi()
    {
        if (!AiAvailable || _detail == null)
        {
            AiSummarize.Visibility = AiSummary.Visibility = Visibility.Collapsed;
            return;
        }
        // While a summary or its spinner is showing, the button stays hidden.
        if (AiSummary.Visibility == Visibility.Collapsed)
            AiSummarize.Visibility = Visibility.Visible;
    }

    // A fresh pane state: no summary, button present when available.
    private void ResetAi()
    {
        AiSummary.Visibility = Visibility.Collapsed;
        AiSummaryRing.IsActive = false;
        AiSummarize.Visibility = _detail != null && AiAvailable
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnAiSummarize(object sender, RoutedEventArgs e)
    {
        if (_s.Api is not { } api || _detail is not { } d) return;
        // Each request takes a fresh run number; opening another conversation or dismissing bumps
        // _aiRun, so a late reply from this request is dropped at the check after the await.
        var run = ++_aiRun;
        var threadId = d.Thread.Id;
        AiSummarize.Visibility = Visibility.Collapsed;
        AiSummary.Visibility = Visibility.Visible;
        AiSummaryRing.Visibility = Visibility.Visible;
        AiSummaryRing.IsActive = true;
        AiSummaryText.Visibility = Visibility.Collapsed;
        AiSummaryRetry.Visibility = Visibility.Collapsed;
        Log.Info("ai: summarize " + threadId);
        string text; bool failed = false;
        try
        {
            // A long conversation can take over a minute.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var json = await api.SendJsonAsync(HttpMethod.Post, "/api/v1/ai/summarize",
                new JsonObject { ["threadId"] = threadId }, cts.Token);
            // A reply with no "summary" field shows as an empty summary rather than a failure.
            text = json?["summary"]?.GetValue<string>() ?? "";
            Log.Info("ai: summary " + text.Length + " characters");
        }
        catch (Exception ex) when (ex is PosternApiException or OperationCanceledException)
        {
            failed = true;
            // A cancellation here can only come from the two-minute timeout, so it is reported as
            // taking too long.
            var why = ex is PosternApiException pe ? pe.Message : "It took too long.";
            text = "Couldn't summarize this conversation. " + why;
            Log.Info("ai: summarize failed: " + (ex is PosternApiException p ? p.Code + " " : "") + why);
        }
        // Both the run and the shown thread must still match, or the text would land in a pane
        // that has moved on.
        if (run != _aiRun || _detail?.Thread.Id != threadId) return;
        AiSummaryRing.IsActive = false;
        AiSummaryRing.Visibility = Visibility.Collapsed;
        AiSummaryText.Text = text;
        AiSummaryText.Visibility = Visibility.Visible;
        // A failure offers Retry; a summary that came back doesn't.
        AiSummaryRetry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAiDismiss(object sender, RoutedEventArgs e)
    {
        // Bumping the run number is what discards an outstanding summary request.
        _aiRun++; // a request still out comes back to nothing
        ResetAi();
    }

    // The skeleton: paragraph-shaped bars across the message card while its
    // body is still coming.
    private void ShowBodySkeleton(bool on)
    {
        if (on)
        {
            Body.Visibility = Visibility.Collapsed;
            BodyMessagePanel.Visibility = Visibility.Collapsed;
            BodySkeleton.Visibility = Visibility.Visible;
            _skeletonPulse?.Begin();
        }
        else
        {
            _skeletonPulse?.Stop();
            BodySkeleton.Visibility = Visibility.Collapsed;
        }
    }

    // A body that won't load: the message strip's "Retry", offered unless the
    // provider no longer has the content.
    private void ShowBodyError(Message m, PosternApiException e)
    {
        // "unavailable" means the provider no longer has the content, so Retry would not help and
        // is hidden.
        var gone = m.BodyState == "unavailable";
        ShowBodyMessage(gone
            ? "This message's content isn't available from your mail provider."
            : "Couldn't load this message. " + e.Message);
        BodyRetry.Visibility = gone ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnBodyRetry(object sender, RoutedEventArgs e)
    {
        if (_shownMessage is { } m) _ = ShowMessageAsync(m, null);
    }

    // The body's host shrinking or widening is what fits the scaled HTML: 150 ms
    // of quiet waits, so dragging the sash runs one pass at the end, and the
    // width guard keeps height-only changes (a skeleton, a notice) out.
    private void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Changes under one pixel of width are ignored, so height-only changes never restart the
        // fit.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1) return;
        _fitTimer ??= NewFitTimer();
        // Stop then Start restarts the 150 ms interval, so a run of resizes yields one tick after
        // the last.
        _fitTimer.Stop();
        _fitTimer.Start();
    }

    private DispatcherTimer NewFitTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The timer stops itself so each burst of resizing fits once, not every 150 ms.
        t.Tick += (_, _) => { t.Stop(); _ = FitBodyAsync(); };
        return t;
    }

    // After each navigation: the width and the height settle a beat apart, so a
    // height-only settle re-fits once more.
    private async Task FitBodyAsync()
    {
        await FitOnceAsync();
        // The second pass catches a height that settles after the first fit.
        await Task.Delay(250);
        await FitOnceAsync();
    }

    // The message list, with the folding applied: stretches of read messages
    // fold behind a row. Unread messages and a row opened by hand stay visible.
    private List<object> FoldMessages(ThreadDetail d, List<MessageItem> items, MessageItem pick)
    {
        _messageItems = items;
        // Fold state is reset only when the thread changes; reloading the same thread keeps what
        // was opened and the show-all choice.
        if (_foldThreadId != d.Thread.Id)
        {
            _foldThreadId = d.Thread.Id;
            _foldShowAll = false;
            // Initially only unread messages are open; every read message is foldable.
            _foldOpen = items.Where(i => !i.Message.Seen).Select(i => i.Message.Id).ToHashSet();
        }
        // A message picked by hand joins the open set and stays visible on later folds of the same
        // thread.
        if (pick != null) _foldOpen.Add(pick.Message.Id);

        var hidden = items.Select(i => !_foldOpen.Contains(i.Message.Id)).ToList();
        var rows = new List<object>();
        foreach (var e in ListModel.Fold(hidden, _foldShowAll))
            rows.Add(e.IsMore ? new FoldItem(e.More) : items[e.Index]);
        return rows;
    }

    private void UnfoldMessages()
    {
        _foldShowAll = true;
        var current = _messageItems.FirstOrDefault(i => i.Message.Id == _shownMessage?.Id);
        // Raised while swapping ItemsSource and restoring the selection so the selection change
        // doesn't reopen the message.
        _suppressMessage = true;
        MessageList.ItemsSource = _messageItems.Cast<object>().ToList();
        MessageList.SelectedItem = current;
        _suppressMessage = false;
        Log.Info($"reading pane: unfolded {_messageItems.Count} messages");
    }

    // The drafts with an id, each with the thread it started from and the
    // message it answers or forwards; the sending state and reply bar follow.
    private void SetDraftsAndOutbox(JsonArray drafts, List<JsonObject> outbox)
    {
        // Drafts without an id are dropped; the tuple is (id, threadId, inReplyToMessageId,
        // forwardOfMessageId).
        _draftList = (drafts ?? new JsonArray()).OfType<JsonObject>()
            .Select(o => ((string)o["id"] ?? "", (string)o["threadId"],
                (string)o["inReplyToMessageId"], (string)o["forwardOfMessageId"]))
            .Where(x => x.Item1.Length > 0).ToList();
        _outboxItems = outbox;
        UpdateSending();
        UpdateReplyBar();
    }

    // The thread the draft answers, else the thread id the draft was started
    // from.
    private string ThreadOfDraft((string id, string threadId, string inReply, string forward) draft)
    {
        // A draft answering or forwarding a message of the open conversation belongs to it even if
        // its own threadId differs.
        if (_detail is { } d && d.Messages.Any(m => m.Id == draft.inReply || m.Id == draft.forward))
            return d.Thread.Id;
        // An empty threadId is treated as none, so such a draft matches no thread.
        return string.IsNullOrEmpty(draft.threadId) ? null : draft.threadId;
    }

    // The first draft that belongs to the thread.
    private string ThreadDraftId(string threadId) =>
        _draftList.FirstOrDefault(x => ThreadOfDraft(x) == threadId).Item1;

    // A display name when the address has one, else the part before the @.
    private static string DisplayName(JsonNode a)
    {
        var name = ((string)a?["name"])?.Trim();
        if (!string.IsNullOrEmpty(name)) return name;
        var addr = (string)a?["email"] ?? "";
        var at = addr.IndexOf('@');
        return at > 0 ? addr[..at] : addr;
    }
}
