// A message being written: new, a reply, a forward or a reopened draft. This part fills the
// window from a prefill or a saved draft, keeps the signature and the quoted text, and drives
// the autosave. The panes and the rest of the drafting lifecycle sit in other parts of the
// same window.
//
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.App.Views.Compose;
using Postern.Core;
using Postern.Core.Api;
using Postern.Core.Compose;
using Postern.Core.Models;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Postern.App.Views
{
    public sealed partial class ComposeWindow
    {
        // Fills the window from a proposal the server built for a reply or a forward: who the
        // message goes to, why, the quoted text, and the files carried across. Used once, when
        // the window opens for one. Draft content comes through ApplyDraft instead.
        private async Task ApplyPrefillAsync(JsonObject a)
        {
            // the html carries the body, the signature and any quote - split them apart
            var parts = DraftHtml.Split((string?)a["html"] ?? "", reply: true);

            // While this is set, Touch ignores every change the filling below raises, so a prefill
            // is never counted as the user's own edit and never marks the window dirty.
            _applying = true;

            // The proposal's identity wins; without one the default identity is used, and that may
            // be null when there is none.
            _identityId = (string?)a["identityId"] ?? DefaultIdentity()?.Id;
            _to.SetValue(AddressesOf(a["to"]));
            _cc.SetValue(AddressesOf(a["cc"]));
            _bcc.SetValue(AddressesOf(a["bcc"]));

            // A reply's people usually fit the two lines, so the Cc and Bcc rows stay out of the
            // window's way until there is something to show in them.
            ShowCc(_cc.Value.Count > 0, focus: false);
            ShowBcc(_bcc.Value.Count > 0, focus: false);

            _subject.Text = (string?)a["subject"] ?? "";

            // A proposal without a reply mode keeps whatever mode the window already had.
            _replyMode = (string?)a["replyMode"] ?? _replyMode;
            _inReplyToMessageId = (string?)a["inReplyToMessageId"];
            _forwardOfMessageId = (string?)a["forwardOfMessageId"];
            _inReplyToHeader = (string?)a["inReplyToHeader"];
            // Only string entries of the references array are kept; any other entry is dropped,
            // and a missing array leaves the list null.
            _references = (a["referencesHeader"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            _includeOriginalAttachments = (bool?)a["includeOriginalAttachments"] ?? false;

            _editor.SetBody(parts.Body);
            _signature = parts.Signature;
            _signatureRemoved = parts.SignatureRemoved;
            _quote = parts.Quote;
            _quoteState = parts.Quote.Length > 0 ? "ready" : "none";
            // A forward shows its quoted text from the start. A reply starts with it collapsed.
            _showQuote = _replyMode == "forward";

            // Cleared before the awaited fetch below, so edits made while the file details load
            // are counted as the user's.
            _applying = false;

            // The proposal names a file by id, never by size or type, so fetch the original's
            // files to give each chip what it shows. A file not found shows under a numbered name.
            var ids = (a["attachmentIds"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            if (ids is { Count: > 0 })
            {
                // With no forwarded message the list comes back empty, and every id gets a
                // numbered name, a generic type and a size of 0.
                var originals = await OriginalAttachmentsAsync(_forwardOfMessageId);
                for (var i = 0; i < ids.Count; i++)
                {
                    // Ids and original files are paired by position, not by id. The third id takes
                    // the third regular file, and an id past the end of the list gets "Attachment
                    // 3".
                    var file = i < originals.Count ? originals[i] : null;
                    _attachments.Add(new Upload(ids[i], file?.Filename ?? $"Attachment {i + 1}",
                        file?.ContentType ?? "application/octet-stream", file?.Size ?? 0, null));
                }
                // The files now travel as attachments of their own, so the originals are not
                // added a second time.
                _includeOriginalAttachments = false;
            }

            // These rebuilds come last, once every field above is set, so each pane is drawn from
            // the complete state.
            BuildFromList();
            PushSignature();
            PushQuote();
            RebuildAttachments();
            UpdateTitle();

            // Idle rather than saved: nothing is on the server yet. Dirty starts with the first
            // Bump.
            SetSave("idle");            // editing from here autosaves
        }

        // The original message's regular attachments, in order, to give the chips a file's real
        // name, size and type - the proposal references them by id only.
        private async Task<List<Attachment>> OriginalAttachmentsAsync(string? messageId)
        {
            // A reply carries no forwarded message, so there is nothing to look up.
            if (messageId is null)
            {
                return [];
            }

            try
            {
                var r = await Api.GetJsonAsync("/api/v1/messages/" + Uri.EscapeDataString(messageId));
                // The answer is read whether or not the message is wrapped under "message".
                var msg = (r?["message"] ?? r) as JsonObject;
                var list = msg?["attachments"] as JsonArray ?? [];
                // Inline parts are left out so that positions here line up with the proposal's
                // regular attachment ids.
                return list.OfType<JsonObject>()
                    .Where(x => !((bool?)x["inline"] ?? false))
                    .Select(x => new Attachment
                    {
                        Id = (string?)x["id"] ?? "",
                        Filename = (string?)x["filename"] ?? "",
                        ContentType = (string?)x["contentType"] ?? "",
                        Size = (long?)x["size"] ?? 0
                    })
                    .ToList();
            }
            catch (PosternApiException e)
            {
                // A failed lookup costs only the file details. The chips fall back to numbered
                // names instead of blocking the window.
                Log.Info("compose: original attachments: " + e.Message);
                return [];
            }
        }

        // Fills the window from a saved draft: content, addressing, threading and attachments.
        // The From the draft was saved with counts as the user's own choice, and the loaded
        // draft becomes the baseline the next save is compared against.
        private void ApplyDraft(JsonObject d)
        {
            _replyMode = (string?)d["replyMode"];
            // Only a reply or a forward can hold quoted text. A plain draft's html is split
            // without looking for a quote.
            var parts = DraftHtml.Split((string?)d["html"] ?? "", reply: _replyMode is not null);

            // Suppresses Touch during the fill, as in the prefill.
            _applying = true;
            _draftId = (string?)d["id"];
            // Kept so the server can tell whether the draft changed since this revision.
            _base = (string?)d["updatedAt"];         // the revision the next save is taken against
            // Keep a thread the window already knows over anything a reopened draft brings.
            _threadId ??= (string?)d["threadId"];
            _identityId = (string?)d["identityId"] ?? DefaultIdentity()?.Id;
            // Marked as picked so that SmartFromAsync only offers its choice and never switches
            // the saved From.
            _userPickedFrom = true;

            _to.SetValue(AddressesOf(d["to"]));
            _cc.SetValue(AddressesOf(d["cc"]));
            _bcc.SetValue(AddressesOf(d["bcc"]));

            ShowCc(_cc.Value.Count > 0, focus: false);
            ShowBcc(_bcc.Value.Count > 0, focus: false);

            _subject.Text = (string?)d["subject"] ?? "";

            _inReplyToMessageId = (string?)d["inReplyToMessageId"];
            _forwardOfMessageId = (string?)d["forwardOfMessageId"];
            _inReplyToHeader = (string?)d["inReplyToHeader"];
            _references = (d["referencesHeader"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            _includeOriginalAttachments = (bool?)d["includeOriginalAttachments"] ?? false;

            // Cleared first, so reopening a draft replaces the window's files rather than adding
            // to them.
            _attachments.Clear();
            foreach (var a in (d["attachments"] as JsonArray ?? []).OfType<JsonObject>())
            {
                _attachments.Add(new Upload((string?)a["id"] ?? "", (string?)a["filename"] ?? "",
                    (string?)a["contentType"] ?? "", (long?)a["size"] ?? 0, (string?)a["contentId"]));
            }

            // content images are saved under their cid - show them again by the window's own
            // address, now the entries for the uploads are in place to be found
            _editor.SetBody(DraftHtml.MapImageSources(parts.Body, CidToDisplay()));
            _signature = parts.Signature;
            _signatureRemoved = parts.SignatureRemoved;
            _quote = parts.Quote;
            _quoteState = parts.Quote.Length > 0 ? "ready" : "none";
            _showQuote = _replyMode == "forward";

            // The draft just loaded from the server supersedes any pending save conflict.
            _conflict = null;
            _applying = false;
            // Local recovery copies are dropped because the server copy is now the one shown.
            DropLocal();                 // the server is now what this window shows
            // Everything a saved draft holds is the user's own, so it all counts as touched.
            _touched.UnionWith(new[] { "to", "cc", "bcc", "subject", "identity", "attachments", "body" });

            BuildFromList();
            PushSignature();
            PushQuote();
            RebuildAttachments();
            UpdateTitle();

            // Set after the fill, which skipped Bump, so the status reads Saved rather than dirty.
            SetSave("saved");

            // The just-loaded draft is the new baseline - it is not an unsaved change.
            _ = RememberSavedAsync();
        }

        // Read the saved body back and hold it as the baseline: the window now shows exactly
        // what is on the server, so comparing against it tells an edit from arriving content.
        private async Task RememberSavedAsync() => _lastPayload = (await BuildInputAsync()).ToJsonString();

        // Converts the bare email/name objects the API uses into Address records, skipping any entry
        // that is not a valid one.
        private static List<Address> AddressesOf(JsonNode? n)
        {
            // A missing or non-array node gives an empty list. An empty name becomes null, and
            // entries without a valid email are dropped.
            return (n as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Select(a => new Address((string?)a["email"] ?? "", ((string?)a["name"] ?? "").Length > 0 ? (string?)a["name"] : null))
                .Where(a => Addresses.IsValidEmail(a.Email))
                .ToList();
        }

        // Serialises an Address list to the wire shape - only name and email, the name left out when empty.
        private static JsonArray AddressesJson(IEnumerable<Address> list)
        {
            return new JsonArray([.. list.Select(a =>
                (JsonNode)(a.Name is { Length: > 0 }
                    ? new JsonObject { ["name"] = a.Name, ["email"] = a.Email }
                    : new JsonObject { ["email"] = a.Email }))]);
        }

        // Map a content image's cid to the address the editor shows it by, and back again;
        // the display address is the window's own, keyed by the upload's id.
        private Dictionary<string, string> CidToDisplay() =>
            _attachments.Where(a => a.ContentId is { Length: > 0 }).ToDictionary(a => "cid:" + a.ContentId, a => "https://compose.postern.invalid/img/" + a.Id);

        /// <summary>
        /// This is the exact inverse of CidToDisplay, used when saving so the body goes back to cid
        /// references.
        /// </summary>
        private Dictionary<string, string> DisplayToCid() =>
            _attachments.Where(a => a.ContentId is { Length: > 0 }).ToDictionary(a => "https://compose.postern.invalid/img/" + a.Id, a => "cid:" + a.ContentId);

        // A content image's bytes, for the editor to show - by its id in the window's own set
        private async Task<(byte[] Bytes, string Type)?> LoadUploadAsync(string uploadId)
        {
            var api = _session.Api;
            // With no API there is nothing to fetch, and null tells the caller that no image is
            // available.
            if (api is null)
            {
                return null;
            }

            // A file with no stored type is served as image/png.
            var type = _attachments.FirstOrDefault(a => a.Id == uploadId)?.ContentType is { Length: > 0 } t ? t : "image/png";
            using var ms = new MemoryStream();
            await api.DownloadAsync("/api/v1/uploads/" + Uri.EscapeDataString(uploadId), ms);
            return (ms.ToArray(), type);
        }

        // --- The parts ------------------------------------------------------------------------

        // Switching swaps the signature for the new identity's. The removed flag stays removed
        // across the switch: following a new identity is not putting a signature back.
        private void SwitchIdentity(string id, bool byUser)
        {
            // An unknown identity id is ignored and changes nothing.
            var to = _identities.FirstOrDefault(i => i.Id == id);
            if (to is null)
            {
                return;
            }

            var from = CurrentIdentity;
            // The signature is swapped before the id changes, so the rule can compare the old
            // identity's signature with the new one.
            _signature = ComposeRules.SignatureAfterSwitch(_signature, _signatureRemoved, from?.SignatureHtml, to.SignatureHtml);
            _identityId = id;
            if (byUser)
            {
                _userPickedFrom = true;
                _touched.Add("identity");
                if (_smartFrom is not null)
                {
                    // Rebuild the From list once the current work is done, so the smart
                    // suggestion shows against the user's pick.
                    DispatcherQueue.TryEnqueue(BuildFromList);
                }
            }
            else
            {
                // An automatic switch rebuilds the list immediately.
                BuildFromList();
            }

            PushSignature();
            // An automatic switch on an untouched window (_rev of 0) does not mark the draft dirty
            // or schedule a save.
            if (byUser || _rev > 0)
            {
                Bump();
            }
        }

        // A new message goes out from the identity the server picks for its valid To addresses,
        // with that identity's own signature - unless the user has chosen their own, in which
        // case the pick is only offered in the From list. Asked once per first To address.
        private async Task SmartFromAsync()
        {
            var to = _to.Value.FirstOrDefault(a => Addresses.IsValidEmail(a.Email))?.Email;
            // Replies keep their own From. The server is not asked again for the same first To
            // address, and nothing is asked without an API.
            if (to is null || IsReply || to == _smartFor || _session.Api is not { } api)
            {
                return;
            }

            // Recorded before the await, so a second call for the same address during the request
            // returns early. A failed request is not retried for that address either.
            _smartFor = to;
            try
            {
                var r = await api.SendJsonAsync(HttpMethod.Post, "/api/v1/compose/identity", new JsonObject
                {
                    ["to"] = AddressesJson(_to.Value.Where(a => Addresses.IsValidEmail(a.Email)))
                });
                if ((string?)r?["identityId"] is { Length: > 0 } picked)
                {
                    _smartFrom = picked;
                    // Once the user has picked, or the suggestion is already current, the
                    // suggestion is only shown in the list.
                    if (!_userPickedFrom && picked != _identityId)
                    {
                        SwitchIdentity(picked, byUser: false);
                    }
                    else
                    {
                        BuildFromList();
                    }
                }
            }
            catch (PosternApiException e)
            {
                Log.Info("compose: smart from: " + e.Message);
            }
        }

        private void PushSignature()
        {
            // A removed or empty signature clears the pane. Otherwise it is sanitised before it is
            // shown.
            _editor.SetSignature(_signatureRemoved || string.IsNullOrEmpty(_signature)
                ? null
                : PasteSanitizer.Sanitize(_signature));
        }

        private void PushQuote()
        {
            var fwd = _replyMode == "forward";

            // Loading is announced up front, and a miss says what it costs. The copy addresses
            // the person writing rather than describing the window.
            var status = _quoteState switch
            {
                "loading" => fwd ? "Loading the message you are forwarding…" : "Loading the message you are answering…",
                "failed" => fwd
                    ? "The message you are forwarding could not be loaded, so it can't be sent yet. "
                    : "The message you are answering could not be loaded. Your reply can still go out, without the quoted text. ",
                _ => null
            };

            // The quote is shown as plain text, unwrapped, and only when it has loaded and is
            // non-empty.
            string? display = _quoteState == "ready" && _quote.Length > 0 ? DraftHtml.ToText(QuoteInner(_quote)) : null;
            // A forward's quote is not editable.
            _editor.SetQuote(display, _showQuote, canRemove: !fwd, status);

            // A forward's original attachments are still being carried until the user decides
            // otherwise - say so at the foot of the message, where the quoted text is, with the
            // way out right there rather than up on the file chips.
            if (_includeOriginalAttachments)
            {
                // The hint row is rebuilt on every PushQuote, replacing the previous child.
                var leave = new HyperlinkButton { Content = "Leave them out", Padding = new Thickness(4, 0, 4, 0), FontSize = 12 };
                AutomationProperties.SetAutomationId(leave, "ComposeLeaveOriginals");
                leave.Click += (_, _) =>
                {
                    // Opting out clears the flag, so BuildInputAsync stops asking the server to
                    // fold the originals in.
                    _includeOriginalAttachments = false;
                    _originalHint.Visibility = Visibility.Collapsed;
                    Bump();
                };

                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var text = new TextBlock { Text = "The original attachments will be included.", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                _brushes.Set(text, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                row.Children.Add(text);
                row.Children.Add(leave);

                _originalHint.Child = row;
                _originalHint.Visibility = Visibility.Visible;
            }
            else
            {
                _originalHint.Visibility = Visibility.Collapsed;
            }
        }

        // The quoted text without the wrapper it is held in - what lands in the editable area
        // when the user edits it.
        private static string QuoteInner(string quote)
        {
            var t = quote.Trim();
            // Slices off the wrapper: the opening tag is 20 characters and "</div>" is 6. So '<div
            // data-quote="1">hi</div>' becomes "hi". Text without that exact wrapper is returned
            // trimmed but otherwise as it is.
            return t.StartsWith("<div data-quote=\"1\">", StringComparison.Ordinal) && t.EndsWith("</div>", StringComparison.Ordinal)
                ? t[20..(t.Length - 6)]
                : t;
        }

        // --- Signature and quote ----------------------------------------------------------------
        private void RemoveSignature()
        {
            // Repeated removal is ignored, so a second Undo offer is never stacked.
            if (_signatureRemoved)
            {
                return;
            }

            _signatureRemoved = true;
            PushSignature();
            Bump();
            ShowInfo("Signature left off this message", InfoBarSeverity.Informational, null, "Undo", RestoreSignature);
        }

        private void RestoreSignature()
        {
            _signatureRemoved = false;
            // If no signature was held, the current identity's signature is used. An empty one
            // stays null.
            _signature ??= CurrentIdentity?.SignatureHtml is { Length: > 0 } sig ? sig : null;
            PushSignature();
            Bump();
        }

        // Edit copies the signature into the message's own text and takes it off the pane, so the
        // same words are not sent twice.
        private void EditSignature()
        {
            // A removed signature is not copied back into the text.
            var sig = _signatureRemoved ? "" : _signature ?? "";
            // Set whether or not there was a signature, so the pane never shows it alongside the
            // copy in the text.
            _signatureRemoved = true;
            PushSignature();

            if (sig.Length > 0)
            {
                _editor.AppendHtml(PasteSanitizer.Sanitize(sig));
            }

            Bump();
        }

        // Remove offers the way back on the message it shows.
        private void RemoveQuote()
        {
            // Captured so that Undo restores exactly this quote, even after later edits.
            var previous = _quote;

            _quote = "";
            _quoteState = "none";
            PushQuote();
            Bump();
            ShowInfo("Quoted text removed", InfoBarSeverity.Informational, null, "Undo",
                () => { _quote = previous; _quoteState = "ready"; PushQuote(); Bump(); });
        }

        // Edit moves the quoted text into the editable area, stripped of its wrapper, so the
        // quote becomes part of the message to send.
        private void EditQuote()
        {
            // Nothing to move. Returning here also avoids a pointless Bump.
            if (_quote.Length == 0)
            {
                return;
            }

            var q = _quote;
            _quote = "";
            _quoteState = "none";
            PushQuote();
            // Only a non-empty sanitised quote is appended as a blockquote. An empty result
            // appends nothing.
            _editor.AppendHtml(PasteSanitizer.Sanitize(QuoteInner(q)) is { Length: > 0 } inner ? "<blockquote>" + inner + "</blockquote>" : "");
            Bump();
            ShowInfo("The quoted text is now part of your message.", InfoBarSeverity.Informational, null, null, null);
        }

        // A field the user changed. Ignored while the window is filling itself in or not yet
        // loaded; a change to the recipients also clears any message shown about them.
        private void Touch(string what)
        {
            if (_applying || !_loaded)
            {
                return;
            }

            _touched.Add(what);
            if (what is "to" or "cc" or "bcc")
            {
                HideInfo();
            }

            Bump();
        }

        // Set when anything changes. While sending, or after the window is closed, it does
        // nothing. Otherwise the window shows as changed - unless a save is running or has
        // failed, which keeps its own readout - and local recovery and the autosave are
        // scheduled again.
        private void Bump()
        {
            if (_sending || _closing)
            {
                return;
            }

            _rev++;
            // A running or failed save keeps its own readout. The next save result sets the
            // status.
            if (_save is not ("saving" or "error"))
            {
                SetSave("dirty");
            }

            // Both schedules restart here, so they settle after the last change.
            ScheduleLocal();
            ScheduleSave(AutosaveMs);
        }

        // Restarts the save timer on every call, so the save waits for a quiet pause after the
        // latest change.
        private void ScheduleSave(int ms)
        {
            // One timer is created once and reused.
            _saveTimer ??= DispatcherQueue.CreateTimer();
            _saveTimer.Stop();
            _saveTimer.Interval = TimeSpan.FromMilliseconds(ms);
            _saveTimer.IsRepeating = false;
            // The handler is removed before it is added, so repeated scheduling never attaches it
            // twice and never runs two saves per tick.
            _saveTimer.Tick -= OnSaveTimer;
            _saveTimer.Tick += OnSaveTimer;
            _saveTimer.Start();
        }

        /// <summary>
        /// Discarded because TrySaveAsync reports its own outcome.
        /// </summary>
        private void OnSaveTimer(DispatcherQueueTimer t, object? o) => _ = TrySaveAsync();

        // Everything that could still write - the save timer, the retry, and local recovery.
        // Called once the window stops being live.
        private void StopTimers()
        {
            _saveTimer?.Stop();
            _retryTimer?.Stop();
            _localTimer?.Stop();
        }

        // "What the window is doing, and whether what it shows is settled" - word, never colour alone.
        private void SetSave(string state, string? error = null)
        {
            _save = state;
            _saveError = error;
            _status.Text = state switch { "saving" => "Saving…", "saved" => "Saved", "error" => "Not saved", _ => "" };

            // The status label is announced too: it is how a blind reader knows the message is
            // Saved or Not saved, not just how a sighted one sees it.
            AutomationProperties.SetName(_status, _status.Text.Length > 0 ? _status.Text : "Not saved yet");
        }

        // Saves straight away, taking in any recipient still being typed.
        private async Task SaveNowAsync()
        {
            // Any recipient still being typed is committed before the save reads the fields.
            CommitRecipients();
            // The revision is bumped so that a save now counts as newer than any earlier one.
            _rev++;
            await TrySaveAsync();
        }

        // A failure shows through the window's save status and is never rethrown - an exception
        // escaping the timer callback would take the whole process down. Returns whether the
        // save went through.
        private async Task<bool> TrySaveAsync()
        {
            try
            {
                await SaveAsync(false, false);
                return true;
            }
            catch (Exception e) when (e is PosternApiException or InvalidOperationException)
            {
                return false;
            }
        }

        // Turns any half-typed address in the recipient fields into a chip, so it is not dropped
        // from the save.
        private void CommitRecipients()
        {
            _to.Commit();
            _cc.Commit();
            _bcc.Commit();
        }

        // The body joined with the signature and the quote, mapped so each kept content image
        // travels as the cid it is held under - not the address the editor shows it by.
        private async Task<JsonObject> BuildInputAsync()
        {
            var body = await _editor.GetBodyAsync();
            var mapped = DraftHtml.MapImageSources(body, DisplayToCid());
            var html = DraftHtml.Join(new DraftParts(mapped, _signature, _quote, _signatureRemoved));

            // Regular files always go; a content image only while the body still references it.
            var ids = _attachments
                .Where(a => a.ContentId is not { Length: > 0 } cid || mapped.Contains("cid:" + cid, StringComparison.Ordinal))
                .Select(a => (JsonNode)a.Id).ToArray();

            var o = new JsonObject
            {
                ["identityId"] = _identityId,
                ["to"] = AddressesJson(_to.Value),
                ["cc"] = AddressesJson(_cc.Value),
                ["bcc"] = AddressesJson(_bcc.Value),
                ["subject"] = _subject.Text,
                ["html"] = html,
                ["attachmentIds"] = new JsonArray(ids)
            };
            // Optional fields are left out entirely when unset, instead of being sent as null.
            if (_replyMode is not null)
            {
                o["replyMode"] = _replyMode;
            }

            if (_inReplyToMessageId is not null)
            {
                o["inReplyToMessageId"] = _inReplyToMessageId;
            }

            if (_forwardOfMessageId is not null)
            {
                o["forwardOfMessageId"] = _forwardOfMessageId;
            }

            // The server folds in the original's regular attachments itself; the draft only says so.
            if (_includeOriginalAttachments)
            {
                o["includeOriginalAttachments"] = true;
            }

            if (_inReplyToHeader is not null)
            {
                o["inReplyToHeader"] = _inReplyToHeader;
            }

            if (_references is { Count: > 0 })
            {
                // An empty reference list is not sent at all.
                o["referencesHeader"] = new JsonArray(_references.Select(r => (JsonNode)r).ToArray());
            }

            return o;
        }

        // A draft that never had anything worth keeping is not one: no words, no file, nothing
        // the user put in a field.
        private async Task<bool> HasUserContentAsync()
        {
            // A reopened draft already exists on the server, so it always counts as content.
            if (_req.Mode == "draft")
            {
                return true;                         // reopened - there is something saved
            }

            if (ComposeRules.BodyHasContent(await _editor.GetBodyAsync()))
            {
                return true;
            }

            // A null ContentId marks a regular file. Content images alone do not make a draft
            // worth keeping.
            if (_attachments.Any(a => a.ContentId is null) && _touched.Contains("attachments"))
            {
                return true;                      // a file the user added - content images save alone
            }

            // A subject counts only if the user touched it and it holds more than whitespace.
            if (_touched.Contains("subject") && _subject.Text.Trim() is { Length: > 0 })
            {
                return true;
            }

            // Only anything the user put in - never a reply's or a forward's navigation refs,
            // which are stored for threading whether or not anyone writes a word or names a
            // recipient.
            if (_touched.Overlaps(["to", "cc", "bcc"]) && _to.Value.Count + _cc.Value.Count + _bcc.Value.Count > 0)
            {
                return true;
            }

            // An upload still in flight counts as content, so the draft is not dropped while it
            // finishes.
            return _pendingUploads > 0;
        }
    }
}
