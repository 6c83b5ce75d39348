/*
 * Handles the attachment strip, inline pictures, the send path and the Send later and reminder
 * menus of the compose window. Picked files are read and uploaded, one picture at a time or
 * several files at once; UploadAsync keeps each running task in _uploadTasks, and UploadCoreAsync
 * keeps a pending count and a key and name list in _uploading, which RebuildAttachments draws as
 * progress chips. SendAsync checks the recipients through ComposeRules and asks about a missing
 * attachment or subject. It then sets _sending, stops the save and retry timers, waits for uploads
 * still running and calls SendNowAsync. The menus build their items from Presets and pass a chosen
 * time to SendAsync or SetFollowUp.
 */
namespace Postern.App.Views;

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Compose;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using AppWindow = Microsoft.UI.Windowing.AppWindow;

/// <summary>Attachments, send and the send menus of Postern compose.</summary>
public sealed partial class ComposeWindow
{
    // -- keeping a page of its own -------------------------------------------

    private async Task RefetchQuoteAsync(JsonObject prefill)
    {
        try
        {
            // The prefill request repeats the kept copy's mode and message id. The html it returns
            // is split as a reply so that only its quote part is kept.
            JsonNode? back = await Api.SendJsonAsync(HttpMethod.Post, "/api/v1/compose/prefill", new JsonObject
            {
                ["mode"] = (string?)prefill["mode"],
                ["messageId"] = (string?)prefill["messageId"],
            });
            // A null reply or a missing html field gives an empty string, so the quote is empty
            // and the state becomes "none".
            _quote = DraftHtml.Split((string?)back?["html"] ?? "", reply: true).Quote;
            _quoteState = _quote.Length > 0 ? "ready" : "none";
        }
        catch (PosternApiException e)
        {
            // the send is then stopped, with the reason, rather than the words going unquoted.
            Log.Info($"compose: quote of a kept copy: {e.Message}");
            // SendAsync reads this state as the quote-failed flag it passes to ComposeRules.Check.
            _quoteState = "failed";
        }

        // PushQuote and Bump run whether the request succeeded or not.
        PushQuote();
        Bump();
    }

    // -- attachments ---------------------------------------------------------

    /// <summary>
    /// The system file dialog, for any number of files.
    /// </summary>
    private async Task PickAttachmentsAsync()
    {
        // An empty list comes back both when the dialog is cancelled and when PickAsync failed,
        // because that failure has already been shown.
        IReadOnlyList<string> paths = await PickAsync(multiple: true, types: null, pictures: false);
        if (paths.Count == 0)
        {
            return;
        }

        List<StorageFile> files = await FilesAsync(paths);
        await AttachFilesAsync(files);
    }

    /// <summary>A picture from disk, put into the message.</summary>
    private async Task PickPictureAsync()
    {
        // Only one file, limited to these picture extensions, in the dialog's picture mode.
        IReadOnlyList<string> paths = await PickAsync(
            multiple: false,
            types: [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"],
            pictures: true);
        if (paths.Count == 0)
        {
            return;
        }

        List<StorageFile> files = await FilesAsync(paths);
        // If no file came back for the path, nothing happens.
        if (files.FirstOrDefault() is not { } file)
        {
            return;
        }

        // A null read ends the insertion quietly here.
        byte[]? data = await ReadAsync(file);
        if (data is null)
        {
            return;
        }

        // Unlike AttachFilesAsync, this awaits the upload and passes the content type as it is.
        // UploadCoreAsync makes it a picture only if that type is in PictureTypes; otherwise it is
        // added as an ordinary upload.
        await UploadAsync(file.Name, file.ContentType, data, inline: true);
    }

    /// <summary>
    /// The native file dialog. <paramref name="types"/> is the list of extensions allowed, with dots.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickAsync(bool multiple, string[]? types, bool pictures)
    {
        try
        {
            // Any exception becomes an error bar and an empty list, so callers handle it as a
            // cancel.
            return await Services.Desktop.Pickers.OpenAsync(Hwnd, multiple, types: types, pictures: pictures);
        }
        catch (Exception e)
        {
            Log.Info($"compose: file dialog: {e.Message}");
            ShowInfo("Couldn't open the file dialog. " + e.Message, InfoBarSeverity.Error);
            return [];
        }
    }

    /// <summary>
    /// Several at a time. A failure about one file doesn't hold back the rest, and each names itself.
    /// </summary>
    private async Task AttachFilesAsync(IReadOnlyList<StorageFile> files)
    {
        // Files are read one after another, but their uploads are not awaited, so they run side by
        // side. Each failed upload shows its own error naming the file.
        foreach (StorageFile file in files)
        {
            byte[]? data = await ReadAsync(file);
            if (data is not null)
            {
                // An empty content type is sent as application/octet-stream.
                _ = UploadAsync(
                    file.Name,
                    string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
                    data,
                    inline: false);
            }
        }
    }

    /// <summary>
    /// One upload, reported in the strip at once.
    /// </summary>
    private Task<bool> UploadAsync(string name, string contentType, byte[] data, bool inline)
    {
        // The list is locked because the continuation below removes the task on a thread-pool
        // thread.
        Task<bool> task = UploadCoreAsync(name, contentType, data, inline);
        lock (_uploadTasks)
        {
            _uploadTasks.Add(task);
        }

        // A finished upload leaves the list, so a later Send waits only for the ones still running.
        _ = task.ContinueWith(t => { lock (_uploadTasks) { _uploadTasks.Remove(t); } }, TaskScheduler.Default);

        return task;
    }

    private async Task<bool> UploadCoreAsync(string name, string contentType, byte[] data, bool inline)
    {
        // The type is lowercased before the lookup, so the case the file reports doesn't matter.
        bool asPicture = inline && PictureTypes.Contains(contentType.ToLowerInvariant());
        // The key identifies this entry in _uploading, so two uploads of files with the same name
        // are removed separately.
        string key = Guid.NewGuid().ToString("N");
        // The count rises before the first await, so a Send started right after sees the upload as
        // pending.
        Interlocked.Increment(ref _pendingUploads);
        lock (_uploading)
        {
            _uploading.Add((key, name));
        }

        // Shows the pending chip at once.
        RebuildAttachments();
        try
        {
            using MemoryStream ms = new(data);
            // A reply that isn't a JSON object is replaced by the exception from Unexpected.
            JsonObject ad = await Api.UploadAsync(
                    ms, name, contentType, asPicture, default)
                is JsonObject o ? o : throw Unexpected();

            // Missing fields fall back to the local name, type and byte length. A missing id
            // becomes an empty string.
            Upload upload = new(
                (string?)ad["id"] ?? "",
                (string?)ad["filename"] ?? name,
                (string?)ad["contentType"] ?? contentType,
                (long?)ad["size"] ?? data.Length,
                (string?)ad["contentId"]);

            // a picture goes into the message; it isn't listed in the strip.
            if (asPicture && upload.ContentId is { Length: > 0 })
            {
                _editor.AddImage(upload.Id, data, upload.ContentType);
                _editor.InsertImage(upload.Id, name);
            }

            // Pictures are added to _attachments too; RebuildAttachments leaves out any entry with
            // a ContentId.
            _attachments.Add(upload);
            Touch("attachments");
            return true;
        }
        catch (PosternApiException e)
        {
            Log.Info($"compose: upload failed: {e.Message}");
            // The "too_large" code gets a short text. The bar's title names the file either way.
            ShowInfo(e.Code == "too_large" ? "It's too large." : e.Message, InfoBarSeverity.Error, "Couldn't attach " + name);
            return false;
        }
        finally
        {
            // The finally block runs on success and on failure, so the counter drops and the
            // pending chip goes away in every case.
            Interlocked.Decrement(ref _pendingUploads);
            lock (_uploading)
            {
                _uploading.RemoveAll(u => u.Item1 == key);
            }

            RebuildAttachments();
        }
    }

    private void RemoveAttachment(string id)
    {
        // Removes every entry with this id, then redraws the strip and marks the attachments as
        // touched.
        _attachments.RemoveAll(a => a.Id == id);
        RebuildAttachments();
        Touch("attachments");
    }

    private void RebuildAttachments()
    {
        // The strip is rebuilt from scratch each time, from both lists.
        _attachList.Children.Clear();
        // a picture in the message isn't listed here.
        bool any = false;
        // Only entries with a null ContentId get a chip. A size of zero or less shows no size
        // line.
        foreach (Upload upload in _attachments.Where(a => a.ContentId is null))
        {
            any = true;
            _attachList.Children.Add(AttachmentChip(
                upload.Filename,
                upload.Size > 0 ? Ui.Size(upload.Size) : null,
                upload.ContentType,
                () => RemoveAttachment(upload.Id)));
        }

        // Pending uploads come after the finished ones, with a spinner, an "Uploading…" line and
        // no remove button.
        lock (_uploading)
        {
            foreach ((string _, string name) in _uploading)
            {
                any = true;
                _attachList.Children.Add(AttachmentChip(name, "Uploading…", "", null, pending: true));
            }
        }

        // The row collapses when neither list has an entry.
        _attachRow.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The icon for a file, by its type and its extension.
    /// </summary>
    private static string FileGlyph(string type, string name)
    {
        // A name without an extension gives an empty string, which matches none of the checks.
        string extension = Path.GetExtension(name).ToLowerInvariant();
        // Order matters here: an image type wins over the extension, and .pdf and the archive
        // extensions are checked before the audio and video types.
        if (type.StartsWith("image/", StringComparison.Ordinal))
        {
            return "\uEB9F";
        }

        if (extension == ".pdf")
        {
            return "\uEA90";
        }

        if (extension is ".zip" or ".7z" or ".rar")
        {
            return "\uF012";
        }

        if (type.StartsWith("audio/", StringComparison.Ordinal))
        {
            return "\uE8D6";
        }

        if (type.StartsWith("video/", StringComparison.Ordinal))
        {
            return "\uE714";
        }

        return "\uE8A5";
    }

    /// <summary>
    /// Three auto-width columns: the icon, the name and size text, and the optional remove button.
    /// </summary>
    private Border AttachmentChip(string name, string? meta, string? type, Action? remove, bool pending = false)
    {
        Grid grid = new()
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };

        // A pending chip shows a progress ring instead of a file icon.
        FrameworkElement icon = !pending
            ? new FontIcon { Glyph = FileGlyph(type ?? "", name), FontSize = 18 }
            : new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = name,
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13,
        });

        // With a null meta, the chip has only the name line.
        if (meta is not null)
        {
            TextBlock size = new() { Text = meta, FontSize = 11 };
            _brushes.Set(size, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            text.Children.Add(size);
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Pending chips pass no remove action, so they get no button.
        if (remove is not null)
        {
            Button removeButton = new()
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
                Padding = new Thickness(6),
                Background = Ui.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(removeButton, $"Remove {name}");
            AutomationProperties.SetAutomationId(removeButton, "ComposeAttachmentRemove");
            ToolTipService.SetToolTip(removeButton, $"Remove {name}");
            removeButton.Click += (_, _) => remove();
            Grid.SetColumn(removeButton, 2);
            grid.Children.Add(removeButton);
        }

        Border border = new()
        {
            Child = grid,
            Padding = new Thickness(10, 6, 4, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            MinHeight = 44,
        };
        _brushes.Set(border, Border.BackgroundProperty, "ControlFillColorDefaultBrush");
        _brushes.Set(border, Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        // Different automation ids tell pending chips from finished ones.
        AutomationProperties.SetAutomationId(border, pending ? "ComposeUploading" : "ComposeAttachment");
        AutomationProperties.SetName(border, name);

        return border;
    }

    // -- sending -------------------------------------------------------------

    /// <summary>
    /// How long Send waits, leaving time to pull the message back. An account setting, kept
    /// between 0 and 60 seconds, and 10 where it isn't set.
    /// </summary>
    private int UndoSeconds()
    {
        // A missing setting, or one that doesn't read as an int, gives 10. Other values are
        // clamped: 90 becomes 60 and -5 becomes 0.
        return _session.AccountSettings["undoSendSeconds"] is JsonValue v
            && v.TryGetValue(out int seconds)
                ? Math.Clamp(seconds, 0, 60)
                : 10;
    }

    /// <summary>
    /// Send, from the button or a window with nothing left in it to say.
    /// <paramref name="sendAt"/> schedules it instead, set by <c>Send later</c>.
    /// </summary>
    private async Task SendAsync(DateTime? sendAt = null)
    {
        // A send already in progress, or a window not yet loaded, ignores the call.
        if (_sending || !_loaded)
        {
            return;
        }

        // a recipient still being typed is a recipient typed, not one to be forgotten.
        CommitRecipients();
        // Old error marks are cleared before the check, so only the current problem is shown.
        _to.SetError(null);
        _cc.SetError(null);
        _bcc.SetError(null);

        SendProblem? problem = ComposeRules.Check(
            _to.Value, _cc.Value, _bcc.Value, _replyMode, _quoteState == "failed");
        if (problem is not null)
        {
            ShowInfo(problem.Message, InfoBarSeverity.Error);
            // Only the field names "to", "cc" and "bcc" map to a field; any other field gets the
            // error bar but no field focus.
            RecipientField? stop = problem.Field switch { "cc" => _cc, "bcc" => _bcc, "to" => _to, _ => null };
            if (problem.Field == "cc")
            {
                // Cc and Bcc may be hidden, so they are shown before the error is set on them.
                ShowCc(true, focus: false);
            }

            if (problem.Field == "bcc")
            {
                ShowBcc(true, focus: false);
            }

            stop?.SetError(problem.Message);

            if (stop is not null)
            {
                // Focus is queued rather than called, so it runs after the current work on the
                // dispatcher.
                DispatcherQueue.TryEnqueue(stop.FocusInput);
            }

            return;
        }

        HideInfo();
        string body = await _editor.GetBodyAsync();

        // the two warnings the service can't make, because they read the message against the
        // attachments the user means to add.
        int filed = _attachments.Count(a => a.ContentId is null) + _pendingUploads;
        bool asked = ComposeRules.MentionsAttachment(body) && filed == 0 && !_includeOriginalAttachments;
        if (asked && !await ConfirmAsync("Forgot an attachment?", "Your message mentions an attachment, but nothing is attached.", "Send anyway", "Go back"))
        {
            return;
        }

        if (_subject.Text.Trim().Length == 0 && !await ConfirmAsync("Send without a subject?", "Messages without a subject are easy to miss.", "Send anyway", "Go back"))
        {
            return;
        }

        // a second Send, made while the questions were open, is stopped here.
        if (_sending)
        {
            return;
        }

        _sending = true;
        // Both timers are stopped before sending, so neither fires while the send runs.
        _saveTimer?.Stop();
        _retryTimer?.Stop();

        try
        {
            // an attachment still going up is part of the message; it waits for them.
            if (_pendingUploads > 0)
            {
                SetSending(true, "Sends when the files are uploaded…");
                Task<bool>[] running;
                lock (_uploadTasks)
                {
                    // A snapshot is taken under the lock, because finishing uploads remove
                    // themselves from the list at the same time.
                    running = _uploadTasks.ToArray();
                }

                // Only uploads still running at the snapshot are checked here. One that failed
                // earlier has already shown its error and added nothing to _attachments.
                bool[] results = await Task.WhenAll(running);
                if (results.Any(ok => !ok))
                {
                    // The buttons are unlocked before returning, so the user can fix the files and
                    // send again.
                    SetSending(false);

                    // said, and the send stops.
                    ShowInfo("Not sent: a file could not be attached. Remove it or attach it again, then send.", InfoBarSeverity.Error);
                    return;
                }
            }

            // sendAt passes through unchanged; null means send now.
            await SendNowAsync(sendAt);
        }
        finally
        {
            // a window that is closing stays locked.
            if (!_forceClose)
            {
                _sending = false;
            }
        }
    }

    /// <summary>
    /// Locks the send buttons while a send waits, with the reason in the status line; unlocked,
    /// the save state is shown again.
    /// </summary>
    private void SetSending(bool on, string? status = null)
    {
        _send.IsEnabled = !on;
        _sendLater.IsEnabled = !on;
        if (status is not null)
        {
            _status.Text = status;
        }
        else if (!on)
        {
            // With no status text when unlocking, the save state line is restored.
            SetSave(_save, _saveError);
        }
    }

    // -- the Send later flyout -----------------------------------------------

    private void ShowSendLaterMenu()
    {
        // The flyout is built again on each open. Its first, disabled item serves as a heading.
        MenuFlyout flyout = new() { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        flyout.Items.Add(new MenuFlyoutItem { Text = "Send later", IsEnabled = false });

        // The time is read once, so every label and hint in the menu uses the same moment.
        DateTime now = DateTime.Now;
        foreach (TimePreset preset in Presets.SendLater(now))
        {
            MenuFlyoutItem item = new()
            {
                Text = preset.Label,
                KeyboardAcceleratorTextOverride = Presets.Hint(preset, now),
                Icon = new FontIcon { Glyph = "\uE823" },
            };
            AutomationProperties.SetAutomationId(item, "ComposeSendLater-" + preset.Id);
            // A preset runs the full SendAsync, with all its checks, passing its local time as
            // sendAt.
            item.Click += async (_, _) => await SendAsync(preset.Local);
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());
        MenuFlyoutItem pick = new()
        {
            Text = "Pick date and time…",
            Icon = new FontIcon { Glyph = "\uE787" },
        };
        AutomationProperties.SetAutomationId(pick, "ComposeSendLaterPick");
        pick.Click += async (_, _) =>
        {
            // A null result means the date dialog was dismissed, and nothing is sent.
            if (await PickWhenAsync("Send later", "Schedule") is { } at)
            {
                await SendAsync(at);
            }
        };
        flyout.Items.Add(pick);
        flyout.ShowAt(_sendLater);
    }

    // -- set a reminder if nobody replies ------------------------------------

    private void BuildRemindMenu(MenuFlyout flyout)
    {
        // The items are cleared first, so building the menu again doesn't add duplicates.
        flyout.Items.Clear();
        flyout.Items.Add(new MenuFlyoutItem { Text = "Remind me if nobody replies by…", IsEnabled = false });
        DateTime now = DateTime.Now;
        foreach (TimePreset preset in Presets.FollowUp(now))
        {
            MenuFlyoutItem item = new()
            {
                Text = preset.Label,
                KeyboardAcceleratorTextOverride = Presets.Hint(preset, now),
                Icon = new FontIcon { Glyph = "\uEA8F" },
            };
            AutomationProperties.SetAutomationId(item, "ComposeRemind-" + preset.Id);
            // The preset's time is copied into a local, which the click handler captures.
            DateTime at = preset.Local;
            // The label is worked out with the time at the click, not with the now used for the
            // menu.
            item.Click += (_, _) => SetFollowUp((at, Presets.Describe(at, DateTime.Now)));
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());
        MenuFlyoutItem pick = new()
        {
            Text = "Pick date and time…",
            Icon = new FontIcon { Glyph = "\uE787" },
        };
        pick.Click += async (_, _) =>
        {
            if (await PickWhenAsync("Remind me if nobody replies by", "Set reminder") is { } at)
            {
                SetFollowUp((at, Presets.Describe(at, DateTime.Now)));
            }
        };
        flyout.Items.Add(pick);

        // "Don't remind me" appears only while a reminder is set.
        if (_followUp is { })
        {
            MenuFlyoutItem off = new()
            {
                Text = "Don't remind me",
                Icon = new FontIcon { Glyph = "\uE711" },
            };
            AutomationProperties.SetAutomationId(off, "ComposeRemindOff");
            off.Click += (_, _) => SetFollowUp(null);
            flyout.Items.Add(off);
        }
    }

    private void SetFollowUp((DateTime At, string Label)? followUp)
    {
        _followUp = followUp;
        // The glyph is the same either way; only the text gains the reminder's label.
        _remind.Content = IconText(
            followUp is null ? "\uEA8F" : "\uEA8F",
            followUp is null
                ? "Remind me"
                : "Remind me · " + followUp.Value.Label);
        AutomationProperties.SetName(_remind,
            followUp is null ? "Remind me if nobody replies" : "Reminder if nobody replies: " + followUp.Value.Label);
    }

}
