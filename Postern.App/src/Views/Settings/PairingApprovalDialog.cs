using System.Text.Json.Nodes;
using Postern.Core.Api;
using Postern.Core.Settings;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views.Settings;

// **Someone needs approval**. When a device signs in with a code, the desktop pops up
// *which device* and lets the user approve or deny it on the spot. The pairing dialog closes
// itself before this opens, since its code would otherwise sit behind it.
//
// **Approving may ask for the Hub password**: when the server answers that it needs the user
// to sign in again, the password field is shown and the approval is sent again with it.
public static class PairingApprovalDialog
{
    // Serialises the dialogs: only one in-app dialog may be open at a time, so a
    // second approval request waits until this one closes. Held across `await`s on purpose —
    // the lock must outlive the dialog.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly HashSet<string> Queued = [];

    // `expiresAt` is the window the server itself stops waiting at; past it the dialog shuts
    // rather than letting a late "Approve" end on an "expired" error.
    // `deviceName` is what the device claimed it is, so what is approved is what is on screen.
    public static async Task ShowAsync(
        SettingsContext ctx, string claimId, string deviceName, string client, DateTimeOffset expiresAt, string? code)
    {
        // One claim takes one dialog: a burst of responses for one request must
        // not queue a stack of identical prompts behind each other.
        if (!Queued.Add(claimId)) return;
        // The id is added to Queued before this wait, so a duplicate that arrives while an earlier
        // claim holds the gate is still dropped.
        await Gate.WaitAsync();
        try
        {
            // Runs inside the gate, so the pairing dialog is gone before the approval shows; both
            // go through the same dialog host.
            await PairDeviceDialog.CloseAsync();
            await RunAsync(ctx, claimId, deviceName, client, expiresAt, code);
        }
        finally
        {
            Queued.Remove(claimId);
            Gate.Release();
        }
    }

    private static async Task RunAsync(
        SettingsContext ctx, string claimId, string deviceName, string client, DateTimeOffset expiresAt, string? code)
    {
        var path = "/api/v1/pairing/claims/" + Uri.EscapeDataString(claimId);
        // A blank code counts as none: the code column and the wording that asks to match codes
        // are left out.
        var named = !string.IsNullOrWhiteSpace(code);   // the code is the check that matters most
        // Any client value not listed, including an empty one, is shown as a web browser.
        var clientLabel = client switch { "ios" => "iOS", "android" => "Android", "desktop" => "Desktop app", _ => "Web browser" };

        // The device is shown by what it *is* — a phone or a laptop, read off what it said
        // it was.
        var deviceGlyph = client is "ios" or "android" ? Glyphs.Phone : Glyphs.Laptop;
        var device = SettingsUi.Icon(deviceGlyph, size: 28);
        device.VerticalAlignment = VerticalAlignment.Center;
        var who = SettingsUi.Strong(deviceName).WithId("pairing-approval-device");
        var heading = SettingsUi.VStack(2, who, SettingsUi.Caption(clientLabel));
        heading.VerticalAlignment = VerticalAlignment.Center;

        var identity = new Grid { ColumnSpacing = 16 };
        identity.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        identity.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The identity card shows a code only when the device sent one, so the user can tell
        // the prompt is theirs.
        identity.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        identity.Children.Add(device);
        Grid.SetColumn(heading, 1);
        identity.Children.Add(heading);
        if (named)
        {
            var codeText = new TextBlock
            {
                Text = code,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
            }.WithId("pairing-approval-code", "Code");
            var codeLabel = SettingsUi.Caption("Same code on the device?");
            codeLabel.HorizontalAlignment = HorizontalAlignment.Right;
            var codePanel = SettingsUi.VStack(2, codeText, codeLabel);
            codePanel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(codePanel, 2);
            identity.Children.Add(codePanel);
        }

        var password = AccountKit.Password("Your Hub password, to confirm it's you", "pairing-approval-password");
        password.Width = double.NaN;                       // stretch with the dialog
        var passwordError = SettingsUi.FieldError(null, "pairing-approval-password-error");
        var passwordPanel = SettingsUi.VStack(4, AccountKit.Field("Your Hub password, to confirm it's you", password), passwordError);
        passwordPanel.Visibility = Visibility.Collapsed;   // asked for only when the server says it must be

        var panel = SettingsUi.VStack(16,
            SettingsUi.Text(
                named
                    ? "A device used your code to sign in. Approve only if it's the device you're holding and it shows the same code."
                    : "Someone is using a code from “Connect a device” to sign in to your account. Approve only if that's you, on a device you're holding.",
                "BodyTextBlockStyle", secondary: true),
            SettingsUi.CardBorder(identity),
            passwordPanel);

        // A deliberately plain dialog: the question is short and "Deny" is the recommended,
        // pre-focused button. `MaxWidth` + the card keep the grid from reading as a
        // blank rectangle on wide windows.
        var dialog = SettingsUi.Dialog("Sign in on " + deviceName + "?", panel, "Approve", "Deny",
                width: 480)
            .WithId("pairing-approval-dialog");
        // Enter and the initial focus go to Deny; this changes to Approve only once the server has
        // asked for the password.
        dialog.DefaultButton = ContentDialogButton.Close;

        var busy = false;
        var needPw = false;
        var approved = false;
        var expired = false;
        // Set once the dialog has actually shown; a show that returns without it is retried below.
        var opened = false;
        // While a request is running the button stays disabled; once the password is asked for,
        // Approve needs a non-empty password.
        password.PasswordChanged += (_, _) => { if (!busy) dialog.IsPrimaryButtonEnabled = !needPw || password.Password.Length > 0; };
        dialog.Opened += (_, _) => opened = true;
        // Cancels every close while a request is running, Deny and Escape included; the expiry
        // timer sets expired first so that Hide can still take the dialog down.
        dialog.Closing += (_, e) => { if (busy && !expired) e.Cancel = true; };   // never shut mid-decision

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open until the request has finished, so args.Cancel
            // still counts after the await.
            var deferral = args.GetDeferral();
            busy = true;
            dialog.IsPrimaryButtonEnabled = false;
            dialog.IsSecondaryButtonEnabled = false;
            try
            {
                // The password is sent only when something has been typed; the first try normally
                // goes without one, and the server decides whether one is needed.
                JsonObject? body =
                    password.Password.Length > 0 ? new JsonObject { ["password"] = password.Password } : null;
                await ctx.Api.SendJsonAsync(HttpMethod.Post, path + "/approve", body);
                approved = true;
                ctx.Toast(deviceName + " is signed in");
            }
            catch (PosternApiException px) when (px.Code == "reauth_required")
            {
                // Reports a wrong password only when one was already asked for and a non-empty one
                // was sent; the first reauth_required just shows the field.
                SettingsUi.SetError(passwordError, needPw && password.Password.Length > 0 ? "That password isn't right." : null);
                needPw = true;
                passwordPanel.Visibility = Visibility.Visible;
                dialog.DefaultButton = ContentDialogButton.Primary;
                password.Focus(FocusState.Programmatic); password.SelectAll();
                // Keeps the dialog open so the user can type the password and approve again.
                args.Cancel = true;
            }
            catch (Exception x)
            {
                // The outcome is unknown, so the claim is not denied on close: it is left to
                // the server.
                approved = true;
                ctx.Toast("Couldn't approve the sign-in. " + SettingsText.ErrorText(x), error: true);
            }
            finally
            {
                busy = false;
                dialog.IsPrimaryButtonEnabled = !needPw || password.Password.Length > 0;
                deferral.Complete();
            }
        };

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Checks against the server's deadline each second; expired is set before Hide so the
        // Closing handler lets the close through even during a request.
        timer.Tick += (_, _) => { if (DateTimeOffset.UtcNow >= expiresAt) { timer.Stop(); expired = true; dialog.Hide(); } };
        try
        {
            // Show the dialog until it has actually opened once, or until the claim's window
            // ends; a show that returns without opening is tried again after a short pause.
            while (true)
            {
                // Checked on every try, so retries stop at the claim's deadline, and nothing is
                // shown when there is no window to host the dialog.
                if (DateTimeOffset.UtcNow >= expiresAt || ctx.XamlRoot == null) return;   // window's end, or nowhere to show
                timer.Start();
                await ctx.ShowDialogAsync(dialog);
                timer.Stop();
                // Opened and then taken down is a decision, whatever the outcome.
                if (opened) break;
                // A show that returned without ever opening, for example while another dialog held
                // the host, is tried again after this pause.
                await Task.Delay(700);
            }
        }
        finally { timer.Stop(); }
        // Any other way of closing, whether Deny, Escape or the close button, ends in an explicit
        // deny.
        if (approved || expired) return;     // a claim already decided is not waiting here
        try
        {
            await ctx.Api.SendJsonAsync(HttpMethod.Post, path + "/deny", null);
            ctx.Toast("Sign-in denied");
        }
        catch (Exception x) { ctx.Toast("Couldn't deny the sign-in. " + SettingsText.ErrorText(x), error: true); }
    }
}
