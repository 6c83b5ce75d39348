/*
 * Sends the open draft through the server outbox and closes the window once the server accepts it.
 * The draft is saved first, then posted to its send endpoint with either an undo window in seconds
 * or a UTC send time. An Undo callback on the sending notice calls the outbox unsend endpoint once
 * an outbox id is known. If Undo is clicked before the reply arrives, it only records the request,
 * and the send path runs Undo after closing. On failure the window reopens, showing a retry action
 * or a plain notice.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Postern.App.Services;
using Postern.Core;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Postern.App.Views;

// Sending goes through the server's outbox: the draft is saved first, then handed over
// either with an undo window or with a scheduled send time.
public sealed partial class ComposeWindow
{
    async Task SendNowAsync(DateTime? sendAt)
    {
        // These three locals are shared between the Undo closure and the send path below, so
        // either side sees the other's updates.
        string? outboxId;
        bool wantUndo;
        bool takingBack;

        async Task Undo()
        {
            // Stays true after a successful unsend, so repeated clicks do nothing; it is reset
            // only when the unsend fails.
            if (takingBack)
            {
                return;
            }
            if (outboxId == null)
            {
                // No outbox id yet, because the send reply has not arrived; the send path calls
                // Undo again after it stores the id.
                wantUndo = true;
                return;
            }
            takingBack = true;
            try
            {
                await Api.PostEmptyAsync("/api/v1/outbox/" + Uri.EscapeDataString(outboxId) + "/unsend");
                Log.Info("compose: send undone " + outboxId);
                outboxId = null;
            }
            catch (Exception ex) when (ex is PosternApiException || ex is InvalidOperationException)
            {
                Log.Info("compose: undo failed: " + ex.Message);
                takingBack = false;
                Notify(_session, new ComposeNotice("Too late to undo the send. It is already with the Hub.", Hazard: false, 9000));
            }
        }

        void SendAgain()
        {
            _ = SendAsync(sendAt);
        }

        string subject = _subject.Text.Trim();
        // Scheduled sends use a fixed 8, which only sets the notice length. A value of 5 gives a
        // 5000 ms notice with an Undo button, and 0 gives a 4000 ms notice without one.
        int undoSeconds = ((!sendAt.HasValue) ? UndoSeconds() : 8);
        outboxId = null;
        wantUndo = false;
        takingBack = false;
        SetSending(on: true, "Sending…");
        HideHost();
        string? described = sendAt is { } at ? Presets.Describe(at, DateTime.Now) : null;
        Notify(_session, new ComposeNotice(described == null ? "Sending…" : ("Scheduled for " + described), Hazard: false, (undoSeconds > 0) ? (undoSeconds * 1000) : 4000, (undoSeconds > 0) ? "Undo" : null, (undoSeconds > 0) ? Undo : null));
        try
        {
            string id = await SaveAsync(_conflict != null, must: true) ?? throw Unexpected();
            JsonObject body = new JsonObject();
            if (sendAt is { } sendTime)
            {
                // Local time is converted to UTC with milliseconds and a Z suffix, independent of
                // the user's culture.
                body["sendAt"] = new DateTimeOffset(sendTime).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }
            else
            {
                body["undoSeconds"] = undoSeconds;
            }
            if (_followUp is { } followUp)
            {
                body["followUpAt"] = new DateTimeOffset(followUp.Item1).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }
            if (_base != null)
            {
                body["baseUpdatedAt"] = _base;
            }
            JsonNode reply = await Api.SendJsonAsync(HttpMethod.Post, "/api/v1/drafts/" + Uri.EscapeDataString(id) + "/send", body);
            // Once this is set, a later Undo click goes straight to the unsend call.
            outboxId = (string?)reply?["id"];
            Log.Info("compose: sent draft " + id + " as " + outboxId + " (" + (string?)reply?["status"] + ")");
            DropLocal();
            ForceClose();
            // Undo was clicked during saving or sending, so it is carried out now that the id is
            // known.
            if (wantUndo)
            {
                await Undo();
            }
            else if (sendAt.HasValue)
            {
                // A device-owned schedule gets a second notice that also offers Undo.
                if ((string?)reply?["owner"] == "device")
                {
                    Notify(_session, new ComposeNotice("Scheduled for " + described + ". Will be handed to your Hub when it's reachable.", Hazard: false, 8000, "Undo", Undo));
                }
            }
        }
        catch (Exception ex) when (ex is PosternApiException || ex is InvalidOperationException)
        {
            Log.Info("compose: send failed: " + ex.Message);
            SetSending(on: false);
            ShowHost();
            Activate();
            // An undo was asked for and nothing went out, so only a quiet notice is shown.
            if (wantUndo)
            {
                Notify(_session, new ComposeNotice("Not sent. Your message is open again.", Hazard: false, 0));
            }
            else
            {
                // A pending conflict replaces the exception text, and Send again retries with the
                // same send time.
                ShowInfo((_conflict != null ? "It was changed on another device. Choose which version to keep, then send again." : ex.Message) + " Your message is still here.", InfoBarSeverity.Error, "Not sent.", "Send again", SendAgain);
                Notify(_session, new ComposeNotice((subject.Length > 0) ? ("Couldn't send “" + subject + "”. It is open again, nothing was lost.") : "Couldn't send your message. It is open again, nothing was lost.", Hazard: true, 0));
            }
        }
    }
}
