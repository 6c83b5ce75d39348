using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Models;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Security: two-step verification, passkeys and the account's security events. All three live
/// on the Hub, so when the Hub can't be reached the page shows an offline card instead. The page
/// renders the two-step-verification card, the enrol and disable flows, the passkey removal, the
/// event list and the foreground refresh.
/// </summary>
public sealed class SecurityPage : SettingsPage
{
    private static readonly string Fingerprint = Glyphs.Of(0xE928);

    // The controls shown while the Hub is reachable, and the card shown instead when it isn't.
    private readonly StackPanel _online = new() { Spacing = 28 };
    private readonly StackPanel _offline = new() { Spacing = 28 };
    private readonly ContentControl _totpCard = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    private readonly Loader<JsonArray> _passkeys;
    private readonly Loader<JsonArray> _events;
    private bool _totpEnabled;
    private bool _busyTotp;
    // Track connectivity so the section swaps in place when the link drops or returns.
    private bool _wasOffline;
    // The "Add a passkey" flow runs in the browser, so nothing here learns it worked. We mark that
    // one is pending when the button is pressed and re-read the lists when the window comes back.
    private bool _passkeyAddedInBrowser;

    public SecurityPage(SettingsContext ctx) : base(ctx)
    {
        var p = NewPage("Security", "Protect your account. It holds the sign-ins for all your mailboxes.");

        // This is a cached value from the signed-in user. A missing user counts as off until the
        // Hub reports otherwise.
        _totpEnabled = Ctx.State.User?.TotpEnabled ?? false;
        SettingsUi.Section(_online, "Two-step verification", null, false, "security-totp")
            .Children.Add(_totpCard);
        RenderTotp();

        // Passkeys are minted and checked at the *web* origin. Outside the engine the live Hub
        // reports whether a passkey can work at all, so don't offer an "Add" that is bound to
        // fail — explain why instead.
        var canAddPasskeys = Ctx.IsEngine || Ctx.State.Hub?.Auth.Passkeys == true;
        var passkeySec = SettingsUi.Section(_online, "Passkeys",
            canAddPasskeys
                ? "Sign in with Face ID, Touch ID, Windows Hello or a security key."
                : "Passkeys only work when your Hub is opened over a secure (https) address.",
            false, "security-passkeys");
        _passkeys = new Loader<JsonArray>(
            Ctx,
            "your passkeys",
            async () => (await Ctx.Api.GetJsonAsync("/api/v1/account/passkeys"))?["passkeys"] as JsonArray ?? new JsonArray(),
            RenderPasskeys,
            null,
            "Two-step verification, passkeys and the security log are kept on your Hub");
        passkeySec.Children.Add(_passkeys.View);

        // Adding a passkey happens in the web app in the user's browser; the hint underneath says
        // where, so no one hunts for an in-app passkey field.
        if (canAddPasskeys)
        {
            var add = SettingsUi.Button("Add a passkey", AddPasskey, ButtonKind.Standard, Glyphs.OpenInNew, "security-passkey-add");
            // Without a Hub address there is nowhere to send the browser.
            add.IsEnabled = Ctx.HubUrl is not null;
            var hint = SettingsUi.Hint(Ctx.HubHost is { } host
                ? $"Passkeys are tied to your Hub's web address, so they are added in the web app at {host}. This list updates when you come back."
                : "Passkeys are tied to your Hub's web address, so they are added in the web app.");
            hint.HorizontalAlignment = HorizontalAlignment.Right;
            hint.TextAlignment = TextAlignment.Right;
            passkeySec.Children.Add(AccountKit.EndRow(add));
            passkeySec.Children.Add(hint);
        }

        var events = SettingsUi.Section(_online, "Recent security activity", null, false, "security-log");
        _events = new Loader<JsonArray>(
            Ctx,
            "the security activity",
            async () => (await Ctx.Api.GetJsonAsync("/api/v1/account/security-events?limit=50"))?["events"] as JsonArray ?? new JsonArray(),
            RenderEvents,
            null,
            "Two-step verification, passkeys and the security log are kept on your Hub");
        events.Children.Add(_events.View);

        // Offline: one calm card where the sign-in security lives. Restoring the connection swaps
        // it back out for the controls above.
        SettingsUi.Section(_offline)
            .Children.Add(SettingsUi.HubOffline(Ctx, "Two-step verification, passkeys and the security log are kept on your Hub", ReloadAll));

        p.Body.Children.Add(_online);
        p.Body.Children.Add(_offline);

        // Show the section that matches the link now, then load the lists.
        ShowOffline();
        ReloadAll();

        Hook(() => Ctx.Session.ConnectionChanged += OnConnection,
             () => Ctx.Session.ConnectionChanged -= OnConnection);
        // The browser may be in front when the user has added (or abandoned) a passkey there — check
        // for news when the window comes back.
        Hook(() => Ctx.Window.Activated += OnActivated,
             () => Ctx.Window.Activated -= OnActivated);
    }

    /// <summary>
    /// Only the engine build can lose its Hub; otherwise the page always counts as online.
    /// </summary>
    private bool HubAway => Ctx.IsEngine && !Ctx.Session.HubOnline;

    private void ReloadAll()
    {
        _passkeys.Reload();
        _events.Reload();
    }

    private void OnConnection()
    {
        var away = HubAway;
        // ConnectionChanged can fire without a change that matters here. Comparing with the last
        // shown state skips redundant swaps and reloads.
        if (away == _wasOffline) return; // still falling back, or still reachable
        ShowOffline();
        // Lists are only re-read when the Hub comes back; going offline just hides them behind the
        // offline card.
        if (!away) ReloadAll();
    }

    private void ShowOffline()
    {
        // The recorded state must be updated together with the visibility, or OnConnection would
        // compare against a stale value and miss or repeat a swap.
        _wasOffline = HubAway;
        _online.Visibility = _wasOffline ? Visibility.Collapsed : Visibility.Visible;
        _offline.Visibility = _wasOffline ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <inheritdoc />
    public override void OnShown()
    {
        ShowOffline();
        // Data being non-null means the first load has finished. This avoids starting a second
        // load over one that is still in flight when the page is first shown.
        if (_passkeys.Data is not null) _passkeys.Reload();
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Only the return to the foreground after "Add a passkey" triggers a reload. The flag is
        // cleared before reloading, so later activations don't re-read the lists until the button
        // is pressed again. Deactivation never clears it, because that is how the browser takes
        // focus.
        if (e.WindowActivationState == WindowActivationState.Deactivated || !_passkeyAddedInBrowser) return;
        _passkeyAddedInBrowser = false;
        ReloadAll();
    }

    /// <summary>Open the Hub's sign-in-security page, where a passkey can be added.</summary>
    private void AddPasskey()
    {
        if (Ctx.HubUrl is not { } url) return;
        // Set before the browser opens, so the flag is already there when the window loses and
        // regains focus.
        _passkeyAddedInBrowser = true;
        Ctx.OpenUrl(url.TrimEnd('/') + "/settings/security");
    }

    private void RenderTotp()
    {
        Button? action;
        if (_totpEnabled)
        {
            action = SettingsUi.Button("Turn off…", () => DisableTotpAsync(), ButtonKind.Standard, null, "security-totp-off");
        }
        else
        {
            action = SettingsUi.Button("Set up", () => StartTotpAsync(), ButtonKind.Accent, Glyphs.Key, "security-totp-setup");
            action.IsEnabled = !_busyTotp;
        }

        var card = SettingsUi.Card(
            _totpEnabled ? "On, with an authenticator app" : "Off",
            _totpEnabled
                ? "You enter a code from your app when you sign in with a password."
                : "Adds a code from an authenticator app when you sign in with a password.",
            action, Glyphs.Shield, "security-totp-card");
        _totpCard.Content = card;
    }

    private async Task StartTotpAsync()
    {
        // Guards against a double press while the setup request is running. The flag also disables
        // the "Set up" button when the card is re-rendered.
        if (_busyTotp) return;
        _busyTotp = true;

        JsonNode? setup = null;
        Exception? failed = null;

        async Task Run()
        {
            try { setup = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/account/totp/setup"); }
            catch (Exception ex) { failed = ex; }
        }

        // The card's button shows the wait while the Hub prepares the key, when there is one.
        var button = ((_totpCard.Content as Border)?.Child as Grid)?.Children.OfType<Button>().FirstOrDefault();
        if (button is not null) await AccountKit.Busy(button, Run);
        else await Run();

        // The flag is cleared and the card re-rendered before the outcome is handled, so the
        // button is usable again whether the request failed or not.
        _busyTotp = false;
        RenderTotp();

        if (failed is not null)
        {
            Ctx.Toast($"Couldn't start the setup. {SettingsText.ErrorText(failed)}", null, null, true);
            return;
        }

        // A missing secret or URL becomes an empty string, and the dialog still opens with
        // whatever the Hub returned.
        var secret = AccountKit.Str(setup, "secret") ?? "";
        var otpauthUrl = AccountKit.Str(setup, "otpauthUrl") ?? "";

        var codes = await ShowTotpSetupAsync(secret, otpauthUrl);
        // Null means the user cancelled or never enabled it, and the card stays "Off".
        if (codes is null) return;

        _totpEnabled = true;
        RenderTotp();
        // Recovery codes are shown only after the card already reads "On", so the state is correct
        // even while the blocking codes dialog is open.
        await ShowRecoveryCodesAsync(codes);
    }

    /// <summary>
    /// The setup dialog: a QR code to scan, the bare key to type for anyone whose app won't scan,
    /// the six-digit code from that app to prove it took, and Turn on. Resolves to the new recovery
    /// codes, or null when the person backs out.
    /// </summary>
    private async Task<List<string>?> ShowTotpSetupAsync(string secret, string otpauthUrl)
    {
        var code = new TextBox
        {
            MaxLength = 7, // 6 digits, or one with its space
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            // A numeric keyboard on touch devices.
            InputScope = AccountKit.Scope(InputScopeNameValue.Number),
            Width = 160,
        };
        SettingsUi.WithId(code, "security-totp-code", "Code from the app");

        var err = SettingsUi.FieldError(null, "security-totp-error");

        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(SettingsUi.Text("Scan this with an authenticator app (1Password, Authy, Google Authenticator…), then enter the 6-digit code it shows.", "BodyTextBlockStyle", wrap: true));

        var key = SettingsUi.Mono(SettingsText.GroupSecret(secret), 15);
        SettingsUi.WithId(key, "security-totp-secret", "Key");

        var stack = SettingsUi.VStack(8,
            SettingsUi.Strong("Or enter this key"),
            key,
            AccountKit.Field("Code from the app", code),
            err);
        stack.VerticalAlignment = VerticalAlignment.Center;

        var row = new Grid { ColumnSpacing = 20 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(SettingsUi.Qr(otpauthUrl, 180, "security-totp-qr"));
        Grid.SetColumn(stack, 1);
        row.Children.Add(stack);
        body.Children.Add(row);

        var d = SettingsUi.Dialog("Set up two-step verification", body, "Turn on", "Cancel", null, false, 520);
        SettingsUi.WithId(d, "security-totp-dialog");
        d.IsPrimaryButtonEnabled = false;

        var busy = false;
        // While a request is in flight, typing must not re-enable the primary button.
        code.TextChanged += (_, _) => { if (!busy) d.IsPrimaryButtonEnabled = Normalise() is { Length: 6 }; };

        string Normalise() => new(code.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        List<string>? result = null;
        SettingsUi.OnPrimary(d, async () =>
        {
            // Returning false keeps the dialog open. This re-checks the length because the button
            // state may lag behind the text.
            if (Normalise() is not { Length: 6 } c) return false;
            busy = true;
            SettingsUi.SetError(err, null);
            try
            {
                var resp = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/account/totp/enable", new JsonObject { ["code"] = c });
                // Non-string or empty entries are dropped. A missing array gives an empty list,
                // which is still non-null, so the codes dialog opens with no rows.
                result = (resp?["recoveryCodes"] as JsonArray ?? new JsonArray())
                    .Select(n => n?.ToString() ?? "")
                    .Where(s => s.Length > 0)
                    .ToList();
                return true;
            }
            catch (Exception ex)
            {
                SettingsUi.SetError(err, "That code didn't work. " + SettingsText.ErrorText(ex));
                code.Focus(FocusState.Programmatic);
                code.SelectAll();
                // The selected code lets the user type over the rejected attempt straight away.
                return false;
            }
            finally { busy = false; }
        });
        // A save in flight can't be walked away from — the Hub is mid-way through setting it up.
        d.Closing += (_, e) => { if (busy) e.Cancel = true; };

        // Type the code as soon as it opens.
        d.Opened += (_, _) => code.Focus(FocusState.Programmatic);

        await Ctx.ShowDialogAsync(d);
        return result;
    }

    /// <summary>
    /// The one-time codes the Hub hands over when two-step verification is switched on. They are
    /// not shown again, so the dialog leads with exactly that. Copy leaves it open, and
    /// <c>Closing</c> is cancelled for every way out but "I saved them".
    /// </summary>
    private async Task ShowRecoveryCodesAsync(List<string> codes)
    {
        var list = new StackPanel { Spacing = 4 };
        for (var i = 0; i < codes.Count; i++)
        {
            var row = SettingsUi.HStack(10,
                new TextBlock
                {
                    Text = $"{i + 1}.",
                    Width = 24,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                },
                SettingsUi.Mono(codes[i], 15));
            list.Children.Add(row);
        }

        SettingsUi.WithId(list, "security-recovery-codes", "Recovery codes");

        var body = SettingsUi.VStack(16,
            SettingsUi.Text("Each code works once if you lose your phone. Keep them somewhere safe: they are not shown again.", "BodyTextBlockStyle", wrap: true),
            SettingsUi.CardBorder(list));

        var d = SettingsUi.Dialog("Save your recovery codes", body, "I saved them", "", "Copy", false, 480);
        SettingsUi.WithId(d, "security-recovery-dialog");
        d.DefaultButton = ContentDialogButton.Primary;
        d.SecondaryButtonClick += (_, e) =>
        {
            // Without cancelling, the secondary button would close the dialog before the codes
            // were saved.
            e.Cancel = true; // keep it open; this is a button, not a way out
            Ctx.Copy(string.Join("\n", codes), "Recovery codes copied");
        };
        d.Closing += (_, e) => { if (e.Result != ContentDialogResult.Primary) e.Cancel = true; };
        await Ctx.ShowDialogAsync(d);
    }

    private async Task DisableTotpAsync()
    {
        var pw = AccountKit.Password("Password", "security-totp-off-password");
        // NaN clears the fixed width the helper may set, so the box stretches to the dialog.
        pw.Width = double.NaN;
        var err = SettingsUi.FieldError(null, "security-totp-off-error");

        var body = SettingsUi.VStack(12,
            SettingsUi.Text("Your password alone will be enough to sign in. Enter it to confirm.", "BodyTextBlockStyle", wrap: true),
            AccountKit.Field("Password", pw),
            err);

        var d = SettingsUi.Dialog("Turn off two-step verification?", body, "Turn off", "Cancel", null, true, 480);
        SettingsUi.WithId(d, "security-totp-off-dialog");
        d.IsPrimaryButtonEnabled = false;

        var busy = false;
        // The password is never trimmed: a whitespace-only password still enables the button and
        // is sent as typed.
        pw.PasswordChanged += (_, _) => { if (!busy) d.IsPrimaryButtonEnabled = pw.Password.Length > 0; };
        d.Closing += (_, e) => { if (busy) e.Cancel = true; };
        d.Opened += (_, _) => pw.Focus(FocusState.Programmatic);

        SettingsUi.OnPrimary(d, async () =>
        {
            if (pw.Password.Length == 0) return false;
            busy = true;
            SettingsUi.SetError(err, null);
            try
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/account/totp/disable",
                    new JsonObject { ["password"] = pw.Password });
                return true;
            }
            catch (Exception ex)
            {
                SettingsUi.SetError(err, "Two-step verification is still on. " + SettingsText.ErrorText(ex));
                return false;
            }
            finally { busy = false; }
        });

        // The card flips to "Off" only on a confirmed Primary result, which OnPrimary returns only
        // after the Hub call succeeds.
        if (await Ctx.ShowDialogAsync(d) != ContentDialogResult.Primary) return;
        _totpEnabled = false;
        RenderTotp();
        Ctx.Toast("Two-step verification is off.");
    }

    // ── Passkeys ─────────────────────────────────────────────────────────────────

    private UIElement RenderPasskeys(JsonArray list)
    {
        if (list.Count == 0) return SettingsUi.Empty("No passkeys yet.", Fingerprint);

        var stack = new StackPanel { Spacing = 4 };
        foreach (var item in list)
        {
            // A missing id becomes an empty string. The remove button and automation id then carry
            // an empty suffix, and the DELETE targets an empty path segment.
            var id = AccountKit.Str(item, "id") ?? "";
            var name = AccountKit.Str(item, "name") ?? "";
            var when = $"Added {When(item?["createdAt"])}";
            // "last used" is appended only when the date parses, so a passkey that has never been
            // used shows just its added date.
            if (SettingsText.Date(item?["lastUsedAt"]) is not null) when += $" · last used {When(item?["lastUsedAt"])}";

            var remove = SettingsUi.Button("Remove", () => RemovePasskeyAsync(id, name), ButtonKind.Subtle, Glyphs.Delete, $"security-passkey-remove-{id}");
            stack.Children.Add(SettingsUi.Card(name, when, remove, Fingerprint, $"security-passkey-{id}"));
        }
        return stack;
    }

    /// <summary>
    /// An unparseable or missing date yields an empty string, which leaves "Added " with nothing
    /// after it.
    /// </summary>
    private static string When(JsonNode? n) => SettingsText.Date(n) is { } d ? "" + SettingsText.InSentence(SettingsText.ListDate(d)) : "";

    private async Task RemovePasskeyAsync(string id, string name) =>
        // After the Hub drops the passkey, the row is taken out of the list in place rather than
        // re-reading the whole list.
        await AccountKit.ConfirmRunAsync(
            Ctx,
            $"Remove the passkey “{name}”?",
            "You won't be able to sign in with it any more. You can add it again later.",
            "Remove passkey",
            "Passkey removed",
            async () =>
            {
                // The id is escaped because it is placed into the URL path.
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, $"/api/v1/account/passkeys/{Uri.EscapeDataString(id)}");
                // The list is filtered in place after a successful delete. Nodes are deep-cloned
                // because a JsonNode can belong to only one parent array.
                _passkeys.Update(l => new JsonArray(
                    l.Where(n => AccountKit.Str(n, "id") != id)
                     .Select(n => n?.DeepClone()).ToArray()));
            },
            "security-passkey-remove-dialog");

    // ── Security events ──────────────────────────────────────────────────────────

    private UIElement RenderEvents(JsonArray list)
    {
        if (list.Count == 0) return SettingsUi.Empty("Nothing has happened yet.", Glyphs.History);

        var lines = new StackPanel();
        var first = true;
        foreach (var item in list)
        {
            var kind = AccountKit.Str(item, "kind") ?? "";
            // Only failed sign-ins are highlighted, with a caution icon and semibold title; every
            // other kind renders as neutral.
            var bad = kind == "login_failed";
            // Missing or empty parts are skipped, so the separator never appears doubled or
            // dangling.
            var detail = string.Join(" · ", new[] { AccountKit.Str(item, "deviceName"), AccountKit.Str(item, "ip"), AccountKit.Str(item, "detail") }.Where(s => !string.IsNullOrEmpty(s)));
            var at = SettingsText.Date(item?["at"]);

            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 9, 0, 9) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = SettingsUi.Icon(bad ? Glyphs.Warning : Glyphs.Shield, 14);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 3, 0, 0);
            icon.Foreground = bad ? SettingsUi.Res("SystemFillColorCautionBrush") : SettingsUi.Res("TextFillColorSecondaryBrush");
            grid.Children.Add(icon);

            var mid = new StackPanel { Spacing = 1 };
            var title = SettingsUi.Text(SettingsText.SecurityEventLabel(kind), "BodyTextBlockStyle", wrap: true);
            if (bad) title.FontWeight = FontWeights.SemiBold;
            mid.Children.Add(title);
            if (detail.Length > 0) mid.Children.Add(SettingsUi.Caption(detail));
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            var when = SettingsUi.Caption(at is { } d ? SettingsText.FullDate(d) : "");
            when.VerticalAlignment = VerticalAlignment.Top;
            when.Margin = new Thickness(0, 2, 0, 0);
            Grid.SetColumn(when, 2);
            grid.Children.Add(when);

            var row = new Border
            {
                Child = grid,
                BorderBrush = SettingsUi.Res("DividerStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
            };
            // When detail or date is empty, the spoken name still keeps its commas.
            AutomationProperties.SetName(row, $"{SettingsText.SecurityEventLabel(kind)}, {detail}, {when.Text}");
            // The Hub's id for the event, carried through as an automation id so a UI test can tie
            // each entry back to the Hub's own record.
            var evId = AccountKit.Str(item, "id");
            // The automation id is set only when the Hub supplies one, so entries without an id
            // have none rather than a shared empty value.
            if (evId is not null) AutomationProperties.SetAutomationId(row, "security-event-" + evId);
            lines.Children.Add(row);
            first = false;
        }

        var card = SettingsUi.CardBorder(lines, new Thickness(16, 4, 16, 4));
        AutomationProperties.SetAutomationId(card, "security-events");
        return card;
    }
}
