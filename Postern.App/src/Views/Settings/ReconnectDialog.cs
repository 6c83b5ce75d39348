/*
 * Shows a modal dialog that reconnects one mailbox and reports through Outcome what happened.
 * Google and Microsoft mailboxes ask the server to start an OAuth sign-in and open the returned
 * URL in the browser. Other mailboxes send the typed password or JMAP token to the mailbox's
 * credentials endpoint, and a mailbox in the reply is passed to the saved callback. The local
 * Submit serves both the primary button and Enter in the secret field, and a shared busy flag
 * keeps them from running at once. The outcome variable is set only on success, so a cancelled or
 * failed dialog returns None.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Postern.Core.Api;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Reconnect a mailbox whose credentials can no longer be used. Google and
/// Microsoft go through the provider's sign-in in the browser; IMAP and JMAP
/// ask for a new password or token in place.
/// </summary>
internal static class ReconnectDialog
{
    /// <summary>
    /// None means nothing succeeded. Done means the browser sign-in was opened or new credentials
    /// were saved. MicrosoftCode means a Microsoft mailbox got no sign-in URL, and the caller runs
    /// the device-code sign-in.
    /// </summary>
    public enum Outcome { None, Done, MicrosoftCode }

    public static async Task<Outcome> ShowAsync(
        SettingsContext ctx, Mailbox mb, Action<Mailbox>? saved = null)
    {
        // The engine cannot run Google's sign-in while the Hub is away.
        var googleBlocked = ctx.IsEngine && !ctx.Session.HubOnline
            && mb.Provider == "gmail";
        // Only these two providers use browser sign-in; every other provider, jmap included, gets
        // a secret field.
        var oauth = mb.Provider is "gmail" or "microsoft";
        var blurb = googleBlocked
            ? "Connecting Google needs your Hub, which can't be reached right now. "
              + "The mail you already have keeps working here."
            : oauth
                ? $"Sign in to {mb.ProviderLabel} again so mail keeps arriving."
                : mb.Provider == "jmap"
                    ? "Enter a new API token."
                    : "Enter the password, or a new app password.";

        // Built empty and hidden; Submit closes it at the start of each attempt and fills and
        // opens it on a failure.
        var err = SettingsUi.Info(null, "", InfoBarSeverity.Error,
            id: "reconnect-error");
        err.IsOpen = false;
        var body = SettingsUi.VStack(14, SettingsUi.Text(blurb, "BodyTextBlockStyle"), err);

        PasswordBox? secret = null;
        if (!oauth)
        {
            // A password account gives one field; JMAP gives one too, named
            // the API token.
            var label = mb.Provider == "jmap" ? "API token" : "Password";
            secret = new PasswordBox();
            AutomationProperties.SetName(secret, label);
            AutomationProperties.SetAutomationId(secret, "reconnect-secret");
            body.Children.Add(SettingsKit.Field(label, secret));
        }

        var primary = oauth ? "Continue to " + mb.ProviderLabel : "Reconnect";
        var dialog = SettingsUi.Dialog("Reconnect " + mb.Email,
            body, primary, "Cancel", width: 420);
        AutomationProperties.SetAutomationId(dialog, "reconnect-dialog");
        // For secret accounts the button starts disabled until the PasswordChanged handler sees
        // text; a blocked Google mailbox keeps it disabled, so that dialog can only be cancelled.
        dialog.IsPrimaryButtonEnabled = !googleBlocked && oauth;

        Outcome outcome = Outcome.None;
        var busy = false;

        async Task<bool> Submit()
        {
            // Repeats the button's checks so Enter or a second click cannot start a request while
            // one runs, for blocked Google, or with an empty secret.
            if (busy || googleBlocked || (!oauth && string.IsNullOrEmpty(secret?.Password)))
                return false;
            busy = true;
            err.IsOpen = false;
            try
            {
                bool started;
                if (oauth)
                {
                    var start = new JsonObject
                    {
                        ["provider"] = mb.Provider,
                        ["mailboxId"] = mb.Id,
                        ["loginHint"] = mb.Email,
                        ["returnTo"] = "/settings/mailboxes"
                    };
                    JsonNode? response = null;
                    try
                    {
                        response = await ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Post,
                            "/api/v1/mailboxes/oauth/start", start);
                    }
                    // Microsoft asks for the code on the sign-in page instead.
                    catch (PosternApiException ex)
                        when (mb.Provider == "microsoft" && ex.Code == "not_configured")
                    {
                        response = null; // this client is configured for the device-code flow
                    }

                    // Only a string authUrl counts as a started sign-in; a null response, a
                    // missing field or a non-string value falls through.
                    if (response is JsonObject o && o["authUrl"] is JsonValue v
                        && v.TryGetValue<string>(out var url))
                    {
                        ctx.OpenUrl(url);
                        ctx.Toast("Finish signing in to " + mb.ProviderLabel + " in your browser.");
                        outcome = Outcome.Done;
                        return true;
                    }
                    // The signup page handles a device-code client.
                    if (mb.Provider == "microsoft")
                    {
                        outcome = Outcome.MicrosoftCode;
                        return true;
                    }
                }

                var body = mb.Provider == "jmap"
                    ? new JsonObject { ["token"] = secret!.Password }
                    : new JsonObject { ["password"] = secret!.Password };

                // The id is escaped because it becomes part of the URL path.
                var reply = await ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Put,
                    "/api/v1/mailboxes/" + Uri.EscapeDataString(mb.Id) + "/credentials", body);
                // The saved callback runs only when the reply deserializes to a Mailbox; the toast
                // and Done follow either way.
                if (reply is JsonObject updatedJson)
                {
                    var updated = JsonSerializer.Deserialize(updatedJson, PosternJsonContext.Default.Mailbox);
                    if (updated != null) saved?.Invoke(updated);
                }
                ctx.Toast(mb.Email + " is connected again.");
                outcome = Outcome.Done;
                return true;
            }
            catch (Exception ex)
            {
                // SubmitAndClose hides the dialog only on true, so a failure leaves it open with
                // this message shown.
                err.Message = mb.Email + " is not reconnected. " + SettingsText.ErrorText(ex);
                err.IsOpen = true;
                return false;
            }
            finally { busy = false; }
        }

        // Enter in the field submits, and stays put when there is nothing to
        // submit so a stray key press cannot close the dialog.
        if (secret is not null)
        {
            secret.PasswordChanged += (_, _) =>
                dialog.IsPrimaryButtonEnabled = secret.Password.Length > 0;
            secret.KeyDown += (_, e) =>
            {
                if (e.Key != Windows.System.VirtualKey.Enter || secret.Password.Length == 0) return;
                e.Handled = true;
                _ = SubmitAndClose();
            };
            secret.Loaded += (_, _) => secret.Focus(FocusState.Programmatic);
        }

        async Task SubmitAndClose()
        {
            if (busy) return;
            // Disabled during the request so a click cannot overlap an Enter-started submit;
            // afterwards it follows the same rule as before: never for blocked Google, always for
            // browser sign-in, otherwise only with a non-empty secret.
            dialog.IsPrimaryButtonEnabled = false;
            var ok = await Submit();
            dialog.IsPrimaryButtonEnabled = googleBlocked ? false : oauth || (secret?.Password.Length ?? 0) > 0;
            if (ok) dialog.Hide();
        }

        SettingsUi.OnPrimary(dialog, Submit);
        await ctx.ShowDialogAsync(dialog);
        return outcome;
    }
}
