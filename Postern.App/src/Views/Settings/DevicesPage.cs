/*
 * Shows the devices signed in to the account, loaded from the devices API through a Loader, with
 * rename and sign-out actions on each row and a button that opens the pairing dialog. The body
 * swaps between a Hub-offline notice and the loader's view according to HubAway, and ShowOffline
 * re-applies that choice on construction, on every show and on connection changes. Rename and
 * sign-out patch the cached list through Loader.Update instead of fetching it again.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

public sealed class DevicesPage : SettingsPage, ISettingsTarget
{
    private const string OfflineWhat = "The list of your devices is kept on your Hub";

    private readonly Loader<JsonArray> _devices;
    private readonly ContentControl _body;
    private readonly Button _pair;
    /// <summary>
    /// The away state as last applied by ShowOffline; OnConnection compares against it so only a
    /// real change redraws.
    /// </summary>
    private bool _wasOffline;

    public DevicesPage(SettingsContext ctx) : base(ctx)
    {
        _body = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };

        var page = NewPage(
            "Devices",
            "Everywhere you're signed in. Signing a device out ends its session and removes the mail saved on it the next time it connects.");

        _pair = SettingsUi.Button("Connect a device",
            () => PairDeviceDialog.ShowAsync(Ctx), ButtonKind.Accent, Glyphs.Add, "devices-pair");
        page.Actions.Children.Add(_pair);

        // A null reply or one without a "devices" array becomes an empty array, so Render shows
        // the empty state instead of failing.
        _devices = new Loader<JsonArray>(Ctx, "your devices",
            async () => (await Ctx.Api.GetJsonAsync("/api/v1/devices"))?["devices"] as JsonArray ?? new JsonArray(),
            Render,
            null,
            OfflineWhat);

        SettingsUi.Section(page.Body, null, null, false, "devices-list").Children.Add(_body);

        // Runs before Reload so the body already holds either the offline notice or the loader's
        // view.
        ShowOffline();
        _devices.Reload();

        Hook(
            () => Ctx.Session.ConnectionChanged += OnConnection,
            () => Ctx.Session.ConnectionChanged -= OnConnection);
    }

    public void OpenTarget(string target)
    {
        if (target == "pair") PairDeviceDialog.ShowAsync(Ctx);
    }

    public override void OnShown()
    {
        ShowOffline();
        // Refreshes only once a list has loaded and the Hub is reachable at this moment;
        // _wasOffline was just set by ShowOffline.
        if (_devices.Data is not null && !_wasOffline) _devices.Reload();
    }

    /// <summary>
    /// Outside engine mode this is always false, so the offline notice never appears there.
    /// </summary>
    private bool HubAway => Ctx.IsEngine && !Ctx.Session.HubOnline;

    private void OnConnection()
    {
        var away = HubAway;
        // Events that leave the away state unchanged are ignored; a change back to reachable also
        // reloads the list.
        if (away == _wasOffline) return;
        ShowOffline();
        if (!away) _devices.Reload();
    }

    private void ShowOffline()
    {
        _wasOffline = HubAway;
        // The loader's Reload doubles as the offline notice's retry action.
        _body.Content = _wasOffline ? SettingsUi.HubOffline(Ctx, OfflineWhat, _devices.Reload) : _devices.View;
        _pair.IsEnabled = !_wasOffline;
        ToolTipService.SetToolTip(_pair,
            _wasOffline ? "Connecting a device needs your Hub, which can't be reached right now" : null);
    }

    // ── List ──────────────────────────────────────────────────────────

    private UIElement Render(JsonArray list)
    {
        if (list.Count == 0)
            return SettingsUi.Empty("No devices are signed in.", Glyphs.Computer);

        // This device first; the rest newest first.
        var me = Ctx.State.DeviceId;
        // Null entries are dropped and missing strings become "". A missing lastSeenAt becomes
        // MinValue and sorts last. Current compares ids when this device's id is known, else
        // trusts the server's "current" flag. Sorting descending on the bool puts true first:
        // current A, B seen yesterday and C seen today order as A, C, B.
        var rows = list
            .Where(n => n is not null)
            .Select(n =>
            {
                var id = AccountKit.Str(n, "id") ?? "";
                return new Row(n!, id,
                    Name: AccountKit.Str(n, "name") ?? "",
                    Client: AccountKit.Str(n, "client") ?? "",
                    Current: me is not null ? id == me : AccountKit.Bool(n, "current"),
                    LastSeen: SettingsText.Date(n!["lastSeenAt"]) ?? DateTimeOffset.MinValue);
            })
            .OrderByDescending(r => r.Current)
            .ThenByDescending(r => r.LastSeen);

        var stack = new StackPanel { Spacing = 4 };
        foreach (var r in rows) stack.Children.Add(DeviceCard(r));
        return stack;
    }

    /// <summary>
    /// Any other client value, including "", gets the fallback glyph.
    /// </summary>
    private static string GlyphFor(string client) => client switch
    {
        "ios" or "android" => Glyphs.Phone,
        "desktop" => Glyphs.Laptop,
        _ => Glyphs.Of(0xE7F4),
    };

    private string? Details(Row r)
    {
        var platform = AccountKit.Str(r.Node, "platform");
        var ip = AccountKit.Str(r.Node, "lastIp");

        var parts = new List<string>();
        // A platform that is empty or "unknown" in any case is left out, so a result reads like
        // "Windows · active now · notifications on".
        if (!string.IsNullOrEmpty(platform) && !platform.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            parts.Add(platform);
        parts.Add(r.Current ? "active now" : "last seen " + SettingsText.InSentence(SettingsText.ListDate(r.LastSeen)));
        if (!string.IsNullOrEmpty(ip)) parts.Add(ip);
        if (AccountKit.Bool(r.Node, "pushEnabled")) parts.Add("notifications on");

        return string.Join(" · ", parts);
    }

    private Border DeviceCard(Row r)
    {
        var name = SettingsUi.Text(r.Name, "BodyTextBlockStyle", true);
        var title = SettingsUi.HStack(8, name, r.Current ? SettingsUi.Badge("This device", Tone.Accent) : null);

        var rename = SettingsUi.Button("Rename", () => RenameAsync(r), ButtonKind.Subtle, null, "devices-rename-" + r.Id);
        // The current device gets no sign-out button.
        var signOut = r.Current ? null : SettingsUi.Button("Sign out…", () => RevokeAsync(r), ButtonKind.Standard, null, "devices-signout-" + r.Id);

        var card = SettingsUi.Card(
            title,
            Details(r),
            SettingsUi.HStack(8, rename, signOut),
            GlyphFor(r.Client),
            "devices-row-" + r.Id,
            false,
            false);

        // Folds the badge text into the accessible name so a screen reader hears it too.
        AutomationProperties.SetName(card, r.Current ? $"{r.Name}, This device" : r.Name);
        return card;
    }

    private async Task RenameAsync(Row r)
    {
        var box = new TextBox { Text = r.Name, MaxLength = 80 };
        box.WithId("devices-rename-name", "Name");
        var err = SettingsUi.FieldError(null, "devices-rename-error");

        var d = SettingsUi.Dialog("Rename device", SettingsUi.VStack(8, AccountKit.Field("Name", box), err),
            "Save", "Cancel", null, false, 480);
        d.WithId("devices-rename-dialog");

        // While the request runs, typing can't re-enable Save and the dialog can't be closed.
        bool busy = false;
        box.TextChanged += (_, _) => { if (!busy) d.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0; };
        d.Closing += (_, e) => { if (busy) e.Cancel = true; };
        // Pre-selected, so typing a name always replaces what's there.
        d.Opened += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };

        string? renamed = null;
        SettingsUi.OnPrimary(d, async () =>
        {
            var name = box.Text.Trim();
            // An unchanged name returns true without a request and leaves renamed null, so no
            // toast follows.
            if (name.Length == 0) return false;
            if (name == r.Name) return true;

            busy = true;
            SettingsUi.SetError(err, null);
            try
            {
                var res = await Ctx.Api.SendJsonAsync(HttpMethod.Patch,
                    "/api/v1/devices/" + Uri.EscapeDataString(r.Id), new JsonObject { ["name"] = name });

                // Prefers the name the server reports over the typed one.
                var applied = AccountKit.Str(res, "name") ?? name;
                _devices.Update(list => new JsonArray(list.Select(x =>
                {
                    // Nodes are cloned because a JsonNode that already has a parent can't be added
                    // to a new array or object; the reply's values are cloned for the same reason.
                    var node = x?.DeepClone();
                    if (node is JsonObject o && AccountKit.Str(o, "id") == r.Id)
                    {
                        // Only what the server sent can replace what's here — a reply that omitted
                        // `current` would otherwise drop this device's "active now" label.
                        if (res is JsonObject fields)
                            foreach (var (k, v) in fields)
                                if (k != "current") o[k] = v?.DeepClone();
                        o["name"] = applied;
                    }
                    return node;
                }).ToArray()));

                renamed = name;
                return true;
            }
            catch (Exception ex)
            {
                SettingsUi.SetError(err, "The name wasn't changed. " + SettingsText.ErrorText(ex));
                return false;
            }
            finally { busy = false; }
        });

        await Ctx.ShowDialogAsync(d);
        // Runs after the dialog closes and only after a saved change; the toast uses the typed
        // name, not the server's.
        if (renamed is not null) Ctx.Toast("Renamed to " + renamed);
    }

    private async Task RevokeAsync(Row r)
    {
        await AccountKit.ConfirmRunAsync(Ctx,
            $"Sign out {r.Name}?",
            "Its session ends now, and the mail saved on it is removed the next time it connects.",
            "Sign out device", $"{r.Name} was signed out",
            async () =>
            {
                // If the delete throws, Update is never reached and the row stays; the kept nodes
                // are cloned for the new array.
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/devices/" + Uri.EscapeDataString(r.Id));
                _devices.Update(list => new JsonArray(list
                    .Where(x => AccountKit.Str(x, "id") != r.Id)
                    .Select(x => x?.DeepClone())
                    .ToArray()));
            },
            "devices-signout-dialog");
    }

    /// <summary>
    /// Keeps the raw node so Details can read fields the record doesn't carry.
    /// </summary>
    private sealed record Row(JsonNode Node, string Id, string Name, string Client, bool Current, DateTimeOffset LastSeen);
}
