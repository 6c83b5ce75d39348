using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Postern.App.Services;
using Postern.App.Views.Settings;
using Postern.Core;
using Postern.Core.Commands;
using Postern.Core.Compose;
using Postern.Core.Models;
using Postern.Core.State;

namespace Postern.App.Views;

public sealed partial class MailPage
{
    // A draft still in the outbox is shown where it would be sent, with the same placeholder the
    // list uses, so a reply is never missing from a thread.
    private void UpdateSending()
    {
        // Read once into a local, because _detail can change while this runs.
        var detail = _detail;
        SendingList.Children.Clear();
        if (detail is null) { SendingList.Visibility = Visibility.Collapsed; return; }
        // A draft is keyed by its thread straight away, without a fetch, or a reply that has
        // been queued for an hour or heard nothing from the Hub would never be keyed at all.
        var drafts = _draftList
            .Select(x => (x.DraftId, Thread: ThreadOfDraft(x)))
            .Where(x => x.Thread is not null)
            .ToDictionary(x => x.DraftId, x => x.Thread!);
        var items = _outboxItems.Where(o =>
        {
            var status = (string?)o["status"];
            // Only replies actually sending, or still inside the undo window, get a placeholder. A
            // reply scheduled for later is not shown as sending.
            if (status != "sending" && !(status == "scheduled" && (bool?)o["isUndoWindow"] == true)) return false;
            // A missing draftId becomes "" so the lookup just misses, and ReplyBelongsTo then
            // falls back to matching the subject.
            var id = (string?)o["draftId"] ?? "";
            return ListModel.ReplyBelongsTo((string?)o["subject"],
                drafts.TryGetValue(id, out var t), t, detail.Thread.Id, detail.Thread.Subject);
        }).ToList();
        foreach (var o in items)
        {
            var to = string.Join(", ", (o["to"] as JsonArray ?? []).Select(DisplayName).Where(n => n.Length > 0));
            var text = $"Sending your reply to {(to.Length > 0 ? to : "no recipients")}…";
            var card = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
                Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
            };
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            card.ColumnDefinitions.Add(new ColumnDefinition());
            card.Children.Add(new ProgressRing
            {
                IsActive = true, Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center,
            });
            var status = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = SettingsUi.Res("TextFillColorSecondaryBrush") };
            AutomationProperties.SetAutomationId(status, "SendingReply");
            Grid.SetColumn(status, 1);
            card.Children.Add(status);
            SendingList.Children.Add(card);
        }
        SendingList.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A placeholder is logged only when there is one, so an idle reading pane writes nothing.
        if (items.Count > 0) Log.Info($"reading pane: sending {items.Count} replies");
        // A reply sent just now can still be in the outbox. Ask again in a moment, or the placeholder
        // would outlive the send until something else happened to change.
        if (_outboxItems.Any(o => (string?)o["status"] == "sending" || ((string?)o["status"] == "scheduled" && (bool?)o["isUndoWindow"] == true)))
        {
            // One timer is created and then reused. The Tick handler stops it, so it runs once for
            // each Start, and a Start while it is running does nothing.
            if (_sendingTimer is null)
            {
                _sendingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                // LoadDraftCountsAsync refreshes _outboxItems, and that in turn calls
                // UpdateSending again. That loop ends once nothing is sending.
                _sendingTimer.Tick += (_, _) => { _sendingTimer.Stop(); _ = LoadDraftCountsAsync(); };
            }
            if (!_sendingTimer.IsEnabled) _sendingTimer.Start();
        }
    }

    private void UpdateReplyBar()
    {
        var detail = _detail;
        // The bar is hidden while an inline reply is open, and in a thread made only of drafts,
        // since there is nothing to reply to.
        var repliable = detail is not null && _inline is null
            && detail.Messages.Any(m => !m.IsDraft);
        if (!repliable) { ReplyBar.Visibility = Visibility.Collapsed; return; }
        var replyAll = _s.Setting("defaultReply", "reply") == "replyAll";
        var draft = ThreadDraftId(detail!.Thread.Id);
        // An existing draft on the thread wins over the default reply mode.
        ReplyBarText.Text = draft is not null ? "Continue your draft…" : replyAll ? "Reply all…" : "Reply…";
        AutomationProperties.SetName(ReplyBarMain, ReplyBarText.Text);
        var hint = KeyHint(replyAll ? "thread.replyAll" : "thread.reply");
        ReplyBarKeysText.Text = hint;
        ReplyBarKeys.Visibility = hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ReplyBarAltText.Text = replyAll ? "Reply" : "Reply all";
        // The second button always offers whichever mode is not the default, so the two buttons
        // never offer the same thing.
        ReplyBarAltIcon.Glyph = replyAll ? "\uE8CA" : "\uE8C2";
        AutomationProperties.SetName(ReplyBarAlt, ReplyBarAltText.Text);
        ReplyBar.Visibility = Visibility.Visible;
    }

    // Hidden bars are still in the command context, so reply here has to refuse for itself.
    private void OnReplyBarMain(object sender, RoutedEventArgs e) =>
        ReplyHere(_s.Setting("defaultReply", "reply") == "replyAll" ? "replyAll" : "reply");
    private void OnReplyBarAlt(object sender, RoutedEventArgs e) =>
        ReplyHere(_s.Setting("defaultReply", "reply") == "replyAll" ? "reply" : "replyAll");
    private void OnReplyBarForward(object sender, RoutedEventArgs e) => ReplyHere("forward");

    private void ReplyHere(string mode)
    {
        var detail = _detail;
        if (detail is null || _s.Api is null) return;
        // Only one inline reply can be open at a time. Asking again brings the open one forward.
        if (_inline is not null) { _inline.Activate(); return; }
        var draft = ThreadDraftId(detail.Thread.Id);
        ComposeRequest req;
        // Forward always starts a new message, even when the thread has a draft.
        if (draft is not null && mode != "forward")
        {
            // A draft already open somewhere is brought forward instead of opened a second time,
            // because two windows saving over each other would lose a word either way.
            if (ComposeWindow.BringForward(_s, draft)) return;
            req = new ComposeRequest("draft", null, draft, null, null, Thread: detail.Thread.Id);
        }
        else
        {
            var last = detail.Messages.LastOrDefault(m => !m.IsDraft);
            // There is no message to reply to, so nothing opens. UpdateReplyBar already hides the
            // bar in this case.
            if (last is null) return;
            req = new ComposeRequest(mode, last.Id, Thread: detail.Thread.Id);
        }
        // The host is made visible before SizeInline, because SizeInline does nothing while the
        // host is hidden.
        ReplyBar.Visibility = Visibility.Collapsed;
        InlineHost.Visibility = Visibility.Visible;
        SizeInline();
        var window = ComposeWindow.OpenInline(_s, req, InlineHost, _windowHandle);
        // Opening failed, so the host is hidden again and the bar comes back.
        if (window is null)
        {
            InlineHost.Visibility = Visibility.Collapsed;
            UpdateReplyBar();
            return;
        }
        _inline = window;
        _inlineThreadId = detail.Thread.Id;
        window.Closed += (_, _) =>
        {
            // A Closed event from an inline window that has since been replaced must not clear the
            // new window's state.
            if (_inline != window) return;
            _inline = null;
            _inlineThreadId = null;
            InlineHost.Visibility = Visibility.Collapsed;
            UpdateReplyBar();
            _ = LoadDraftCountsAsync();
        };
        window.Activate();
        Log.Info($"reading pane: reply here ({req.Mode})");
    }

    // Keep the reply, unsent.
    private void CloseInline()
    {
        var window = _inline;
        if (window is null) return;
        Log.Info("reading pane: the reply here is kept as a draft");
        // Fire and forget: the draft is saved, and the Closed handler resets the pane.
        _ = window.CloseAndKeepDraftAsync();
    }

    private void SizeInline()
    {
        if (InlineHost.Visibility != Visibility.Visible) return;
        var height = Reader.ActualHeight;
        // Before layout, height is 0 and the pane falls back to 360. Otherwise it takes 55% of the
        // pane, at most 560, and at least 260 or 80% of the pane, whichever is smaller. A 400 tall
        // pane gives 260, and a 1200 tall pane gives 560.
        InlineHost.Height = height <= 0 ? 360 : Math.Clamp(height * 0.55, Math.Min(260, height * 0.8), 560);
    }

    // Same shared gate as the thumbnails, so a large file is a download instead of a preview
    // that hangs. Only ever reached from a click.
    private async Task ShowPreviewAsync(Attachment a)
    {
        var raw = await _s.Api!.GetAttachmentAsync(_shownMessage!.Id, a.PartId);
        if (raw is null) return;
        string? text = null;
        if (Encoding.ASCII.GetString(raw, 0, Math.Min(4, raw.Length)) == "PK\x03\x04")
        {
            using var zip = new ZipArchive(new MemoryStream(raw), ZipArchiveMode.Read);
            using var stream = AttachmentStore.EntryStream(zip, Path.GetFileName(a.Filename)!);
            if (stream is null) return;
            raw = stream.ToArray();
        }
        else text = Encoding.UTF8.GetString(raw);
        // What can't be previewed opens in its own app instead.
        if (!ListModel.Previewable(a.MimeType, a.Filename, text, raw)) { await OpenAttachmentAsync(a); return; }
        if ((Path.GetExtension(a.Filename) ?? "").StartsWith(".png", StringComparison.Ordinal))
        {
            var bitmap = new BitmapImage();
            bitmap.SetSource(new MemoryStream(raw).AsRandomAccessStream());
            PreviewImage.Source = bitmap;
            PreviewImage.Visibility = Visibility.Visible;
            PreviewText.Visibility = Visibility.Collapsed;
        }
        else
        {
            PreviewText.Text = text;
            PreviewText.Visibility = Visibility.Visible;
            PreviewImage.Visibility = Visibility.Collapsed;
        }
        PreviewFileName.Text = a.Filename!;
        // The size is left out when it is unknown or zero, so only the MIME type shows.
        PreviewNote.Text = (a.Size is > 0 ? Ui.Size(a.Size) + "  ·  " : "") + a.MimeType;
        PreviewPanel.Visibility = Visibility.Visible;
    }

    /// <summary>A date and time for a command that needs one, or null if the pick was dropped.</summary>
    private async Task<DateTime?> PickWhenAsync(
        string title, string primary, IReadOnlyList<TimePreset> presets)
    {
        // Only one of these can be open at a time, which is why they are fields rather than
        // locals the handlers would each need a copy of.
        PickTitle.Text = title;
        PickRows.Children.Clear();
        // Clears the Continue handler from the last pick, so an old handler cannot answer this
        // one.
        WhenPrimary.Continue = null;
        WhenPrimary.Label = primary;
        WhenPrimary.Hint = dt => Presets.Describe(dt, DateTime.Now);
        // Rows keep button chrome — aligned, framed lines — rather than the command menus'
        // text-only rows.
        static Button Row(string label, string hint)
        {
            var text = new TextBlock { Text = label };
            AutomationProperties.SetName(text, label);
            var hintText = new TextBlock
            {
                Text = hint,
                Foreground = SettingsUi.Res("TextFillColorTertiaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(hintText, 1);
            var button = new Button
            {
                Background = SettingsUi.Res("ControlFillColorDefaultBrush"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(8),
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new() { Width = GridLength.Auto },
                        new() { Width = new GridLength(1, GridUnitType.Star) },
                    },
                    Children =
                    {
                        text,
                        hintText,
                    },
                },
            };
            return button;
        }
        static void Feel()
        {
            try { ElementSoundPlayer.Play(ElementSoundKind.Invoke); }
            catch (Exception exception) { Log.Warn($"Hold feedback: {exception.Message}"); }
        }
        // The system keeps no hold delay that an app can read, so a hold is one second.
        static TimeSpan HoldTime() => TimeSpan.FromSeconds(1);
        foreach (var preset in presets)
        {
            var (label, hint, value) = (preset.Label, Presets.Hint(preset, DateTime.Now), preset.Local);
            var button = Row(label, hint);
            button.Click += (_, _) => PickDone.TrySetResult(value);
            // Holding any row cancels the pick rather than choosing it.
            HoldRaiser.Attach(button, Feel, () => PickDone.TrySetResult(null), HoldTime);
            PickRows.Children.Add(button);
        }
        PickRows.Children.Add(new Border
        {
            Child = new FilledCircularButton
            {
                Label = "Custom", Hint = _ => "pick exactly when", Horizontal = true,
                Continue = () => PickDone.TrySetResult(WhenPrimary.Value ?? DateTime.Now.AddHours(1)),
            },
            Margin = new Thickness(0, 8, 0, 0),
        });
        HoldRaiser.Attach(WhenPrimary.Ring, Feel, () => PickDone.TrySetResult(null), HoldTime);
        var close = Row("Back", "Esc");
        close.Click += (_, _) => PickDone.TrySetResult(null);
        HoldRaiser.Attach(close, Feel, () => PickDone.TrySetResult(null), HoldTime);
        PickRows.Children.Add(close);
        // This Click handler is added on every pick and never removed. The extra handlers only
        // call TrySetResult on a source that is already finished, so the repeats change nothing.
        PickClose.Click += (_, _) => PickDone.TrySetResult(null);
        HoldRaiser.Attach(PickClose, Feel, () => PickDone.TrySetResult(null), HoldTime);
        PickPanel.Visibility = Visibility.Visible;
        try
        {
            // TrySetResult is used everywhere, so the first answer wins and any later click or
            // hold is ignored.
            return await PickDone.Task;
        }
        finally
        {
            // The panel is hidden in finally, so it closes even if the wait throws.
            PickPanel.Visibility = Visibility.Collapsed;
            // Fresh for the next pick, or this one's answer would be sitting there already.
            PickDone = new();
        }
    }
}
