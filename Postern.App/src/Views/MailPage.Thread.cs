/*
 * Loads a thread into the reader pane, fetches attachment thumbnails, creates tags from a dialog,
 * confirms sign-out and opens attachments in the default app. ShowThreadAsync cancels any earlier
 * reader load through the shared _readerCts, fetches the thread, fills the header, picks a target
 * message and either selects it in the message list or shows it directly. After each await, the
 * loads check cancellation or the currently shown message and drop results that no longer apply.
 * Failures are logged and, where the user needs to know, reported through ShowNote or the reader's
 * failure state.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Postern.App.Services;
using Postern.Core;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.Core.Settings;
using Postern.Core.State;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    private async Task ShowThreadAsync(string threadId, bool keepMessage)
    {
        PosternApiClient? api = _s.Api;
        if (api is null) return;

        // Cancelling the previous source lets an older, slower load see cancellation after its
        // await and return, instead of overwriting this thread's view.
        _readerCts?.Cancel();
        CancellationTokenSource cts = _readerCts = new CancellationTokenSource();
        // Captured before any await, because _shownMessage can change while the fetch runs.
        string? keepId = keepMessage ? _shownMessage?.Id : null;
        _shownThreadId = threadId;
        // An inline view for a different thread is closed, while one for this same thread stays
        // open.
        if (_inline is not null && _inlineThreadId != threadId) CloseInline();

        try
        {
            await DevReadingHookAsync("thread", cts.Token);
            ThreadDetail detail = await FetchThreadAsync(api, threadId, cts.Token);
            // A newer call may have replaced _readerCts during the fetch, and this check stops the
            // stale result from being drawn.
            if (cts.IsCancellationRequested) return;

            _detail = detail;
            ReaderEmpty.Visibility = Visibility.Collapsed;
            ReaderFailed.Visibility = Visibility.Collapsed;
            Reader.Visibility = Visibility.Visible;
            UpdatePaneVisibility();

            ReaderSubject.Text = string.IsNullOrWhiteSpace(detail.Thread.Subject) ? "(no subject)" : detail.Thread.Subject;
            // Uses the first of the thread's mailbox ids that resolves in local state, and hides
            // the chip when none resolve.
            Mailbox? mailbox = detail.Thread.MailboxIds.Select(_s.State.Mailbox).FirstOrDefault(m => m is not null);
            ReaderMailbox.Text = mailbox?.Email ?? "";
            ReaderMailboxChip.Background = Ui.Brush(mailbox?.Color);
            ReaderMailboxChip.Visibility = mailbox is null ? Visibility.Collapsed : Visibility.Visible;
            ReaderCount.Text = detail.Messages.Count > 1 ? $"{detail.Messages.Count} messages" : "";
            UpdateReaderChrome();

            // Started without awaiting, and only when keepMessage is false.
            if (!keepMessage) MarkReadOnOpenAsync(detail);

            List<MessageItem> items = detail.Messages.Select(m => new MessageItem(m, Ui.Brush(_s.State.Mailbox(m.MailboxId)?.Color))).ToList();
            // keepId wins if it is still in the thread. Otherwise the last non-draft is used, and
            // then the last item. For example, with [A, B, draft C] and no keepId, the target is
            // B.
            MessageItem? target = items.FirstOrDefault(i => i.Message.Id == keepId)
                ?? items.LastOrDefault(i => !i.Message.IsDraft)
                ?? items.LastOrDefault();
            // In whole-conversation mode the kept message is ignored, and the latest non-draft, or
            // else the last item, is always the target.
            if (ShowsWholeConversation && items.Count > 0)
                target = items.LastOrDefault(i => !i.Message.IsDraft) ?? items[items.Count - 1];

            // _suppressMessage is true only while the list's source is swapped, so code that
            // checks it can tell this change apart from a user selection.
            _suppressMessage = true;
            MessageList.ItemsSource = FoldMessages(detail, items, target);
            _suppressMessage = false;
            MessageList.Visibility = items.Count > 1 && !ShowsWholeConversation ? Visibility.Visible : Visibility.Collapsed;
            OnThreadShown(detail);

            if (target is null) return;
            // With a visible list the target is selected there rather than shown here. A single
            // message, or whole-conversation mode, shows it directly.
            if (items.Count > 1 && !ShowsWholeConversation)
            {
                MessageList.SelectedItem = target;
                MessageList.ScrollIntoView(target);
            }
            else
            {
                await ShowMessageAsync(target.Message, null);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (PosternApiException ex)
        {
            Log.Info("thread: " + ex.Message);
            // Errors after cancellation are ignored. When keepMessage is set and this thread's
            // detail is already on screen, other errors leave that view in place instead of
            // replacing it with the failure state.
            if (cts.IsCancellationRequested) return;
            if (ex.Code == "not_found") ShowReaderEmpty();
            else if (!keepMessage || _detail?.Thread.Id != threadId) ShowReaderFailed(threadId, ex);
        }
    }

    private async Task LoadThumbAsync(AttachmentItem item, string messageId)
    {
        PosternApiClient? api = _s.Api;
        if (api is null) return;

        int size = ListModel.ThumbSize(132, XamlRoot?.RasterizationScale ?? 1);
        try
        {
            await DevReadingHookAsync("thumb", CancellationToken.None);
            using var stream = new MemoryStream();
            // Uses no cancellation token, so the download runs on even after the reader moves on.
            // The check below discards its result in that case.
            await api.DownloadAsync($"/api/v1/attachments/{Uri.EscapeDataString(item.Attachment.Id)}?thumb={size}", stream, default);
            // The reader may have moved on to another message while the thumbnail loaded.
            if (_shownMessage?.Id != messageId && !ShowsWholeConversation) return;

            // The download leaves the position at the end of the stream, so it is rewound before
            // decoding.
            stream.Position = 0;
            var bitmap = new BitmapImage { DecodePixelWidth = size, DecodePixelType = DecodePixelType.Physical };
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            item.Thumb = bitmap;
            Log.Info($"attachment: thumb {Path.GetExtension(item.Name)} {size}px");
        }
        catch (Exception ex)
        {
            // Any failure, including a decode error, marks the item as failed rather than
            // propagating.
            Log.Info("attachment: thumb " + Path.GetExtension(item.Name) + " failed: " + ex.Message);
            item.Failed = true;
        }
    }

    private async Task CreateTagAsync(IReadOnlyList<string> ids)
    {
        var name = new TextBox { Header = "Name", PlaceholderText = "Tag name" };
        AutomationProperties.SetAutomationId(name, "NewTagName");
        var swatches = new GridView { SelectionMode = ListViewSelectionMode.Single, Header = "Colour" };
        foreach (string swatch in TagSwatches)
        {
            swatches.Items.Add(new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = Ui.Brush(swatch),
                Tag = swatch,
            });
        }
        // Index 3 is the default swatch, matching the fallback used when nothing is selected.
        swatches.SelectedIndex = 3;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "New tag",
            Content = new StackPanel { Spacing = 12, Width = 320, Children = { name, swatches } },
            PrimaryButtonText = ids.Count > 0 ? "Create and tag" : "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ActualTheme,
        };
        // Cancelling, or a name that is empty after trimming, ends without any request.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || name.Text.Trim().Length == 0) return;

        string color = (swatches.SelectedItem as Border)?.Tag as string ?? TagSwatches[3];
        try
        {
            JsonNode? created = await _s.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/tags",
                new JsonObject { ["name"] = name.Text.Trim(), ["color"] = color }, default);
            // A null response leaves tag null, so only the "Created" note is shown.
            Tag? tag = created is null ? null : JsonSerializer.Deserialize(created.ToJsonString(), PosternJsonContext.Default.Tag);

            // Wait for the new tag to reach local state before tagging with it.
            for (int i = 0; tag is not null && i < 100 && _s.State.Tag(tag.Id) is null; i++)
                await Task.Delay(100);

            // Tagging proceeds even if the tag never appeared in local state during the roughly
            // ten seconds (100 × 100 ms) of polling.
            if (tag is not null && ids.Count > 0) await TagThreads(ids, tag, true);
            else ShowNote("Created the tag " + name.Text.Trim(), false, null, null, null);
        }
        catch (PosternApiException ex)
        {
            ShowNote("Couldn't create the tag. " + ex.Message, true, null, null, null);
        }
    }

    private async void ConfirmSignOut()
    {
        // Cancel is the default button, so pressing Enter does not sign out.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Sign out of this computer?",
            Content = "Postern removes the copy of your mail on this computer. Your mail stays in your mailboxes and on your other devices.",
            PrimaryButtonText = "Sign out",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // The event is raised only when the user chooses Sign out.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) SignOutRequested?.Invoke();
    }

    private async Task OpenAttachmentAsync(Attachment attachment)
    {
        try
        {
            StorageFile file = await CachedAsync(attachment);
            // Opens with the default app without asking. A false result means no app launched, and
            // the user is told to save the file instead.
            bool opened = await Launcher.LaunchFileAsync(file, new LauncherOptions { DisplayApplicationPicker = false });
            Log.Info($"attachment: open {Path.GetExtension(attachment.Filename)} -> {opened}");
            if (!opened)
                ShowNote("Windows couldn't open " + attachment.Filename + ". Save it and open it from there.", true, null, null, null);
        }
        catch (Exception ex) when (ex is PosternApiException or IOException or UnauthorizedAccessException)
        {
            // Only API, IO and access errors are caught here, and other exceptions propagate to
            // the caller.
            Log.Info("attachment: " + ex.Message);
            ShowNote("Couldn't open the attachment. " + ex.Message, true, null, null, null);
        }
    }
}
