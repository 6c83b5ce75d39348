/*
 * Handles the draft side of a compose window: saving to the server, keeping a copy on this
 * computer, discarding, settling edit conflicts, and offering templates and an AI-written reply.
 * Two counters decide whether anything is unsaved: _rev counts edits and _savedRev records the
 * newest revision known saved, and once _savedRev reaches _rev, saves and local copies are
 * skipped. SaveAsync waits for any earlier save held in _inflight before it starts its own, and
 * DiscardAsync waits on the same field before deleting. BuildCopyAsync writes the JSON shape kept
 * on this computer and ApplyCopyAsync reads it back, then leaves the window marked as unsaved.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Postern.App.Services;
using Postern.App.Views.Compose;
using Postern.Core.Compose;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Postern.Core.Api;
using Postern.Core.Models;
using WinRT.Interop;

namespace Postern.App.Views;

public sealed partial class ComposeWindow
{
    readonly AppSession _session;

    /// <summary>
    /// Returns the server draft id, or null when nothing was sent. force skips the
    /// unchanged-payload shortcut, and must sends even a new message with nothing typed in it.
    /// Throws InvalidOperationException while the window is still loading.
    /// </summary>
    async Task<string?> SaveAsync(bool force = false, bool must = false)
    {
        if (!_loaded)
            throw new InvalidOperationException("This message is still loading.");
        // Stopping the autosave timer keeps it from starting another save while this one is
        // waiting.
        _saveTimer?.Stop();
        // This is a loop, not a single await, because another save may be stored in _inflight
        // while the earlier one is awaited. Errors from earlier saves are swallowed here because
        // this save reports its own.
        while (_inflight is { } pending)
        {
            try { await pending; } catch { }
        }

        // The revision is captured before the awaits that build the input. Edits made during the
        // request raise _rev past it, so ConfirmSaved keeps the window dirty.
        int rev = _rev;
        JsonObject input = await BuildInputAsync();
        string payload = input.ToJsonString();
        // A message that has no server draft and no user content is not sent. It counts as saved
        // up to this revision, and any local copy is removed.
        if (_draftId == null && !must && !await HasUserContentAsync())
        {
            _savedRev = rev;
            DropLocal();
            SetSave("idle", null);
            return null;
        }
        // The payload matches the last one sent and there is no conflict, so the draft is treated
        // as saved without a request.
        if (_draftId != null && !force && _conflict == null && payload == _lastPayload)
        {
            ConfirmSaved(rev);
            return _draftId;
        }

        // The task is stored before it is awaited, so later saves and DiscardAsync can wait for
        // it.
        var run = RequestAsync(input, payload, rev, force);
        _inflight = run;
        try
        {
            return await run;
        }
        finally
        {
            // The field is cleared only if it still holds this run, because a later save may
            // already have replaced it.
            if (_inflight == run)
                _inflight = null;
        }
    }

    static PosternApiException Unexpected() =>
        new(null, "invalid_response", "Unexpected answer from the mail service.", null);

    /// <summary>
    /// Reads the server's version from the "draft" property of the error details and parses it
    /// again into a mutable JsonObject. Returns null when the details are not an object, lack that
    /// property, or the property is not an object.
    /// </summary>
    static JsonObject? ConflictDraft(PosternApiException e)
    {
        if (e.Details is { ValueKind: JsonValueKind.Object } details && details.TryGetProperty("draft", out JsonElement draft))
            return JsonNode.Parse(draft.GetRawText()) as JsonObject;
        return null;
    }

    /// <summary>
    /// Compares only html, subject and the To emails. The emails are joined in order, so the same
    /// addresses in a different order count as different, while cc, bcc and attachments are
    /// ignored.
    /// </summary>
    static bool SameContent(JsonObject theirs, JsonObject input) =>
        (string?)theirs["html"] == (string?)input["html"]
        && (string?)theirs["subject"] == (string?)input["subject"]
        && string.Join(",", AddressesOf(theirs["to"]).Select(a => a.Email)) == string.Join(",", AddressesOf(input["to"]).Select(a => a.Email));

    /// <summary>
    /// _savedRev only moves forward. For example, a save started at rev 3 that finishes after
    /// typing has raised _rev to 5 sets _savedRev to 3; since 3 is less than 5, the state becomes
    /// dirty and autosave is scheduled again.
    /// </summary>
    void ConfirmSaved(int rev)
    {
        if (rev > _savedRev)
            _savedRev = rev;
        if (_savedRev >= _rev)
        {
            DropLocal();
            SetSave(_draftId == null ? "idle" : "saved", null);
            return;
        }
        SetSave("dirty", null);
        ScheduleSave(AutosaveMs);
    }

    /// <summary>
    /// _conflictShown stops a second dialog from opening while one is showing. "Keep mine" clears
    /// the conflict and forces a save, and "Use the other version" applies the server copy. Closing
    /// the dialog leaves _conflict set and shows an info bar whose "Choose" action calls this
    /// method again.
    /// </summary>
    async Task ResolveConflictAsync()
    {
        if (_conflictShown || _conflict is not { } theirs)
            return;
        _conflictShown = true;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "This draft was changed on another device",
                Content = new TextBlock { Text = "Which version do you want to keep?", TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "Keep mine",
                SecondaryButtonText = "Use the other version",
                CloseButtonText = "Decide later",
                DefaultButton = ContentDialogButton.Primary,
            };
            ContentDialogResult result = await DialogAsync(dialog);
            if (result == ContentDialogResult.Primary)
            {
                _conflict = null;
                await TrySaveForcedAsync();
                return;
            }
            if (result == ContentDialogResult.Secondary)
            {
                ApplyDraft(theirs);
                return;
            }
            ShowInfo("This draft was changed on another device. Saving waits until you choose which version to keep.",
                InfoBarSeverity.Warning, null, "Choose", () => _ = ResolveConflictAsync());
        }
        finally
        {
            // The flag is reset in finally, so a later call, such as the one from the info bar,
            // can open the dialog again.
            _conflictShown = false;
        }
    }

    /// <summary>
    /// API errors and not-loaded errors are shown in an info bar instead of being thrown. Any other
    /// exception still propagates.
    /// </summary>
    async Task TrySaveForcedAsync()
    {
        try
        {
            await SaveAsync(force: true);
        }
        catch (Exception e) when (e is PosternApiException or InvalidOperationException)
        {
            ShowInfo(e.Message, InfoBarSeverity.Error, "Not saved yet.", null, null);
        }
    }

    /// <summary>
    /// Confirmation is asked only when something would be lost, meaning a server draft exists or
    /// the user has typed content. A send in progress blocks discarding.
    /// </summary>
    async Task DiscardAsync()
    {
        if (_sending)
            return;
        bool hasContent = _draftId != null || await HasUserContentAsync();
        if (hasContent && !await ConfirmAsync("Discard this draft?", "The message is deleted and can't be brought back.", "Discard", "Cancel", true))
            return;

        // _closing is set and the timers are stopped before the in-flight save is awaited, so no
        // timer starts a new save during the wait.
        _closing = true;
        StopTimers();
        while (_inflight is { } pending)
        {
            try { await pending; } catch { }
        }
        // The id is captured first. The window then closes before the delete request, so the
        // result is reported through a session notice rather than in this window.
        string? id = _draftId;
        DropLocal();
        ForceClose();
        if (id == null)
            return;

        try
        {
            await Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/drafts/" + Uri.EscapeDataString(id), null);
            Notify(_session, new ComposeNotice("Draft discarded", false, 0, null, null));
        }
        catch (PosternApiException e) when (e.Code == "not_found")
        {
            Notify(_session, new ComposeNotice("Draft discarded", false, 0, null, null));
        }
        catch (PosternApiException e)
        {
            Notify(_session, new ComposeNotice("Couldn't delete the draft. It is still in Drafts. " + e.Message, true, 0, null, null));
        }
    }

    /// <summary>
    /// The local copy is keyed by the server draft id once one exists, and otherwise by the local
    /// id.
    /// </summary>
    string CopyId => _draftId ?? _localId;

    /// <summary>
    /// If loading fails, the error is logged and the list is treated as empty, which hides the
    /// templates button while the menu and editor still get the empty list.
    /// </summary>
    async Task LoadTemplatesAsync()
    {
        try
        {
            JsonNode? node = await Api.GetJsonAsync("/api/v1/templates");
            _templates = ComposeTemplates.Parse(node);
        }
        catch (PosternApiException e)
        {
            Log.Info("compose: templates: " + e.Message);
            _templates = new List<ComposeTemplate>();
        }
        _templatesButton.Visibility = _templates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BuildTemplatesMenu((MenuFlyout)_templatesButton.Flyout);
        _editor.SetTemplates(_templates);
    }

    void BuildTemplatesMenu(MenuFlyout flyout)
    {
        flyout.Items.Clear();
        // The first entry is a disabled label that points users to the ";shortcut" form in the
        // editor.
        var label = new MenuFlyoutItem { Text = "Templates — or type ;shortcut", IsEnabled = false };
        Id(label, "ComposeTemplatesLabel", null);
        flyout.Items.Add(label);
        foreach (ComposeTemplate t in _templates)
        {
            var item = new MenuFlyoutItem { Text = t.Name };
            string? hint = ComposeTemplates.MenuHint(t);
            if (hint != null)
            {
                // When a template has a hint, it is added to the item's text and also set as its
                // accelerator text.
                item.Text = t.Name + "     " + hint;
                item.KeyboardAcceleratorTextOverride = hint;
            }
            Id(item, "ComposeTemplate-" + t.Id, t.Name);
            item.Click += (_, _) => InsertTemplate(t);
            flyout.Items.Add(item);
        }
    }

    void InsertTemplate(ComposeTemplate t)
    {
        _editor.InsertHtml(PasteSanitizer.Sanitize(t.Html));
        ApplyTemplateSubject(t);
    }

    void ApplyTemplateSubject(ComposeTemplate t)
    {
        // ComposeTemplates.SubjectAfter works out the new subject. It is assigned only when it
        // differs from the current text.
        string subject = ComposeTemplates.SubjectAfter(_subject.Text, t);
        if (subject != _subject.Text)
            _subject.Text = subject;
    }

    /// <summary>
    /// When the session has no hub, this yields an empty list, so every capability check fails.
    /// </summary>
    IEnumerable<string> Capabilities() => _session.State.Hub?.Capabilities ?? new List<string>();

    bool AiWanted => _session.SettingBool("aiEnabled", false) && Capabilities().Contains("ai");

    void OnSettingsChanged()
    {
        // The update is queued on the window's DispatcherQueue because it changes the AI button.
        DispatcherQueue.TryEnqueue(() => _ = UpdateAiAsync());
    }

    async Task UpdateAiAsync()
    {
        // For a reply, the thread id is looked up only once and only while AI is wanted.
        // ComposeRules then decides whether the button shows.
        if (AiWanted && _threadId == null && IsReply && _req.MessageId is { } messageId)
            _threadId = await ThreadOfMessageAsync(messageId);
        _aiButton.Visibility = ComposeRules.AiDraftAvailable(Capabilities(), _session.SettingBool("aiEnabled", false), _threadId)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    async Task<string?> ThreadOfMessageAsync(string messageId)
    {
        try
        {
            JsonNode? node = await Api.GetJsonAsync("/api/v1/messages/" + Uri.EscapeDataString(messageId));
            // Accepts an answer that either wraps the message in a "message" property or is the
            // message object itself. Returns null when threadId is missing.
            return (string?)((node?["message"] ?? node) as JsonObject)?["threadId"];
        }
        catch (PosternApiException e)
        {
            Log.Info("compose: thread of the message: " + e.Message);
            return null;
        }
    }

    async Task AiDraftAsync()
    {
        // A draft in progress or an unknown thread makes this a no-op. While it runs, the button
        // shows a progress ring and stays disabled, and finally restores it.
        if (_aiBusy || _threadId is not { } threadId)
            return;
        _aiBusy = true;
        object content = _aiButton.Content;
        var ring = new ProgressRing { IsActive = true, Width = 14, Height = 14 };
        AutomationProperties.SetName(ring, "Writing a draft");
        _aiButton.Content = ring;
        _aiButton.IsEnabled = false;
        AutomationProperties.SetName(_aiButton, "Writing a draft");
        try
        {
            JsonNode? answer = await Api.SendJsonAsync(HttpMethod.Post, "/api/v1/ai/draft", new JsonObject { ["threadId"] = threadId });
            string html = PasteSanitizer.Sanitize((string?)answer?["html"]);
            // The answer is sanitized first, and an empty result inserts nothing.
            if (html.Length > 0)
                _editor.InsertHtml(html);
        }
        catch (PosternApiException e)
        {
            Log.Info("compose: ai draft: " + e.Code + " " + e.Message);
            ShowInfo(e.Message, InfoBarSeverity.Error, "Couldn't write a draft", null, null);
        }
        finally
        {
            _aiBusy = false;
            _aiButton.Content = content;
            _aiButton.IsEnabled = true;
            AutomationProperties.SetName(_aiButton, "Draft a reply with AI");
        }
    }

    void ScheduleLocal()
    {
        // While the timer is running, further edits do not push the write back. The first edit
        // sets a single write 300 ms later.
        if (_localTimer?.IsRunning ?? false)
            return;
        _localTimer ??= DispatcherQueue.CreateTimer();
        _localTimer.Interval = TimeSpan.FromMilliseconds(300);
        _localTimer.IsRepeating = false;
        // Removing the handler before adding it keeps the reused timer from getting a second
        // subscription.
        _localTimer.Tick -= OnLocalTimer;
        _localTimer.Tick += OnLocalTimer;
        _localTimer.Start();
    }

    void OnLocalTimer(DispatcherQueueTimer t, object o)
    {
        _ = PersistLocalNowAsync();
    }

    async Task PersistLocalNowAsync()
    {
        _localTimer?.Stop();
        // Nothing is written before loading ends, after a forced close, without an owner, or when
        // every revision is already saved.
        if (!_loaded || _forceClose || _owner.Length == 0 || _savedRev >= _rev)
            return;
        if (_draftId == null && !await HasUserContentAsync())
        {
            Local.Remove(CopyId);
            return;
        }
        JsonObject copy = await BuildCopyAsync();
        // This is checked again because a save or a close may have finished while BuildCopyAsync
        // was awaited.
        if (_forceClose || _savedRev >= _rev)
            return;
        // If the key changed during the build, for example because a server draft id arrived, id,
        // onServer and base are rewritten to match.
        if ((string?)copy["id"] != CopyId)
        {
            copy["id"] = CopyId;
            copy["onServer"] = _draftId != null;
            copy["base"] = _base;
        }
        if (!Local.Write(copy))
            Log.Info("compose: the copy of this message could not be kept on this computer");
    }

    void DropLocal()
    {
        _localTimer?.Stop();
        Local.Remove(CopyId);
    }

    static string Iso(DateTime t) =>
        new DateTimeOffset(t).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    async Task<JsonObject> BuildCopyAsync()
    {
        // Image sources are mapped to content-id form for storage, and ApplyCopyAsync maps them
        // back with CidToDisplay.
        string body = DraftHtml.MapImageSources(await _editor.GetBodyAsync(), DisplayToCid());
        var fields = new JsonObject
        {
            ["identityId"] = _identityId,
            ["to"] = AddressesJson(_to.Value),
            ["cc"] = AddressesJson(_cc.Value),
            ["bcc"] = AddressesJson(_bcc.Value),
            ["subject"] = _subject.Text,
            ["attachments"] = new JsonArray(_attachments.Select(a => (JsonNode?)new JsonObject
            {
                ["id"] = a.Id,
                ["filename"] = a.Filename,
                ["contentType"] = a.ContentType,
                ["size"] = a.Size,
                ["contentId"] = a.ContentId,
            }).ToArray()),
        };
        if (_replyMode != null)
            fields["replyMode"] = _replyMode;
        if (_inReplyToMessageId != null)
            fields["inReplyToMessageId"] = _inReplyToMessageId;
        if (_forwardOfMessageId != null)
            fields["forwardOfMessageId"] = _forwardOfMessageId;
        if (_includeOriginalAttachments)
            fields["includeOriginalAttachments"] = true;
        if (_inReplyToHeader != null)
            fields["inReplyToHeader"] = _inReplyToHeader;
        if (_references is { Count: > 0 })
            fields["referencesHeader"] = new JsonArray(_references.Select(r => (JsonNode?)r).ToArray());

        var copy = new JsonObject
        {
            ["v"] = 1,
            ["id"] = CopyId,
            ["userId"] = _owner,
            ["at"] = 0,
            ["onServer"] = _draftId != null,
            ["base"] = _base,
            ["threadId"] = _threadId,
            ["fields"] = fields,
            ["body"] = body,
            ["signature"] = _signature,
            ["signatureRemoved"] = _signatureRemoved,
            ["quote"] = _quote,
            ["showCc"] = _ccRow.Visibility == Visibility.Visible,
        };
        copy["touched"] = new JsonArray(_touched.Select(t => (JsonNode?)t).ToArray());
        copy["followUp"] = _followUp is { } followUp
            ? new JsonObject { ["at"] = Iso(followUp.Item1), ["label"] = followUp.Item2 }
            : null;

        // For a reply or forward, the source message is recorded so a restored window can fetch
        // the quote again. Otherwise any prefill from a restored copy is carried over as a deep
        // clone.
        string? messageId = _req.MessageId;
        if (messageId != null && _req.Mode is "reply" or "replyAll" or "forward")
            copy["prefill"] = new JsonObject { ["mode"] = _req.Mode, ["messageId"] = messageId };
        else if (_req.Restored?["prefill"] is JsonObject prefill)
            copy["prefill"] = prefill.DeepClone();
        return copy;
    }

    /// <summary>
    /// Restores the window from a copy in BuildCopyAsync's shape, with _applying set while the
    /// fields are assigned. Missing values fall back to defaults, and the copy's id becomes the
    /// server draft id only when onServer is true.
    /// </summary>
    async Task ApplyCopyAsync(JsonObject copy)
    {
        JsonObject fields = copy["fields"] as JsonObject ?? new JsonObject();
        string id = (string?)copy["id"] ?? _localId;
        bool onServer = (bool?)copy["onServer"] ?? false;
        _applying = true;
        _owner = (string?)copy["userId"] ?? _owner;
        _localId = id;
        _draftId = onServer ? id : null;
        _base = (string?)copy["base"];
        // A thread id already known is kept over the stored one.
        _threadId ??= (string?)copy["threadId"];
        _replyMode = (string?)fields["replyMode"];
        _identityId = (string?)fields["identityId"] ?? DefaultIdentity()?.Id;
        _userPickedFrom = true;
        _to.SetValue(AddressesOf(fields["to"]));
        _cc.SetValue(AddressesOf(fields["cc"]));
        _bcc.SetValue(AddressesOf(fields["bcc"]));
        ShowCc(((bool?)copy["showCc"] ?? false) || _cc.Value.Count > 0, false);
        ShowBcc(_bcc.Value.Count > 0, false);
        _subject.Text = (string?)fields["subject"] ?? "";
        _inReplyToMessageId = (string?)fields["inReplyToMessageId"];
        _forwardOfMessageId = (string?)fields["forwardOfMessageId"];
        _inReplyToHeader = (string?)fields["inReplyToHeader"];
        _references = (fields["referencesHeader"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
        _includeOriginalAttachments = (bool?)fields["includeOriginalAttachments"] ?? false;

        _attachments.Clear();
        foreach (JsonObject a in (fields["attachments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            _attachments.Add(new Upload(
                (string?)a["id"] ?? "",
                (string?)a["filename"] ?? "",
                (string?)a["contentType"] ?? "",
                (long?)a["size"] ?? 0,
                (string?)a["contentId"]));
        }

        _editor.SetBody(DraftHtml.MapImageSources((string?)copy["body"] ?? "<p></p>", CidToDisplay()));
        _signature = (string?)copy["signature"];
        _signatureRemoved = (bool?)copy["signatureRemoved"] ?? false;
        _quote = (string?)copy["quote"] ?? "";
        JsonObject? prefill = copy["prefill"] as JsonObject;
        // A dropped quote is honoured only when a prefill exists to fetch it from. The quote then
        // starts as "loading" and RefetchQuoteAsync is started without being awaited.
        bool quoteDropped = ((bool?)copy["quoteDropped"] ?? false) && prefill != null;
        _quoteState = quoteDropped ? "loading" : _quote.Length > 0 ? "ready" : "none";
        _showQuote = _replyMode == "forward";

        _touched.Clear();
        _touched.UnionWith((copy["touched"] as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>());

        // A follow-up time that cannot be parsed leaves _followUp as it was.
        if (copy["followUp"] is JsonObject followUp
            && DateTimeOffset.TryParse((string?)followUp["at"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset at))
        {
            _followUp = (at.LocalDateTime, (string?)followUp["label"] ?? "");
        }

        _conflict = null;
        _applying = false;
        BuildFromList();
        PushSignature();
        PushQuote();
        RebuildAttachments();
        UpdateTitle();
        _restoredBar.IsOpen = true;
        if (quoteDropped)
            RefetchQuoteAsync(prefill!);
        // Setting _rev to 1 and _savedRev to 0 marks the restored content as unsaved, so the next
        // save sends it.
        _rev = 1;
        _savedRev = 0;
        SetSave("dirty", null);
        // The method has no other await, and this one keeps it asynchronous for its callers.
        await Task.CompletedTask;
    }
}
