/*
 * Builds the admin settings page, and does so only for admins; anyone else gets a lock notice, and
 * the constructor stops there with every loader left null. For admins it sets up five Loaders.
 * Each one fetches a JSON document from the Hub's admin API through Watch and renders it into a
 * section: status, people, invites, sign-in providers and mailbox health. The Hub name and
 * registration cards come from the cached Hub state instead. Watch and OnConnection keep either
 * the normal content or an offline notice on screen, and reload everything when the connection
 * returns. User and invite actions call the API and then rewrite the loaded list locally through
 * Update, instead of fetching it again.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>The admin page: the Hub's status, its name and registration, the people and open
/// invites, the Google and Microsoft sign-in setup, and how every mailbox on the Hub is syncing.
/// Only admins see it.</summary>
public sealed class AdminPage : SettingsPage, ISettingsTarget
{
    // ---------- data ----------
    private readonly Loader<JsonObject> _status;
    /// <summary>
    /// These loaders are nullable because a non-admin never reaches their construction. Every later
    /// use goes through ?. so that calls such as ReloadAll do nothing for such a viewer.
    /// </summary>
    private readonly Loader<List<JsonObject>>? _users;
    private readonly Loader<List<JsonObject>>? _invites;
    private readonly Loader<JsonObject>? _providers;
    private readonly Loader<List<JsonObject>>? _health;

    // The Hub card (name + registration) — rebuilt after a save from the values the Hub echoes back.
    private string _hubName;
    /// <summary>
    /// Defaults to "invite" when the cached Hub state has no registration value. RenderHub passes
    /// it to the choice control, whose options are "invite" and "closed".
    /// </summary>
    private string _registration;
    // The Hub cannot be reached: the session says so, or a load just failed to reach it.
    private bool HubOffline => Ctx.IsEngine && (!Ctx.Session.HubOnline || _hubAway);
    // Set when a load found the Hub unreachable; a reload clears it.
    private bool _hubAway;
    // Whether the Hub was offline at the last connection change, so coming back triggers a reload.
    private bool _wasOffline;

    // ---------- shells ----------
    private readonly StackPanel _normal = new() { Spacing = 28 };
    /// <summary>
    /// Starts collapsed and empty. ShowState adds the offline notice to it the first time the page
    /// is found offline.
    /// </summary>
    private readonly StackPanel _offline = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// The "Your Hub" section panel. It is created once by BuildHubSection, and RenderHub clears
    /// and refills it after every save.
    /// </summary>
    private StackPanel? _hubCards;

    public AdminPage(SettingsContext ctx) : base(ctx)
    {
        // Both Hub fields are seeded from the cached session state before the admin check, so they
        // hold values even on the lock-notice path.
        _hubName = Ctx.State.Hub?.Name ?? "";
        _registration = Ctx.State.Hub?.Auth.Registration is { Length: > 0 } r ? r : "invite";

        // Non-admins get only the lock notice. The return leaves _status and the other loaders
        // unassigned, which is why ReloadAll and OpenTarget guard their use.
        if (!Ctx.IsAdmin)
        {
            SettingsUi.Section(NewPage("Admin").Body).Children.Add(SettingsUi.Empty("Only admins of your Hub can see this page.", Glyphs.Lock));
            return;
        }

        var page = NewPage("Admin", "Settings for everyone on your Hub. Only admins see this.");
        // _offline is added before _normal. ShowState makes exactly one of them visible, so the
        // order only matters for layout.
        page.Body.Children.Add(_offline);
        page.Body.Children.Add(_normal);

        // Each Loader takes the context, a phrase naming what is loaded, a fetch wrapped in Watch,
        // and a render callback. If the status response is not a JSON object, it becomes an empty
        // object, so RenderStatus still runs and shows zeros and defaults.
        _status = new Loader<JsonObject>(Ctx, "the status of your Hub",
            Watch(async () => await Ctx.Api.GetJsonAsync("/api/v1/admin/status") as JsonObject ?? new JsonObject()),
            RenderStatus);

        // The ?. passes null to ObjList when the response itself is null. The users array is read
        // from the "users" property of the reply.
        _users = new Loader<List<JsonObject>>(Ctx, "the people on your Hub",
            Watch(async () => RuleModel.ObjList((await Ctx.Api.GetJsonAsync("/api/v1/admin/users"))?["users"])),
            RenderUsers);

        _invites = new Loader<List<JsonObject>>(Ctx, "the invites",
            Watch(async () => RuleModel.ObjList((await Ctx.Api.GetJsonAsync("/api/v1/admin/invites"))?["invites"])),
            RenderInvites);

        _providers = new Loader<JsonObject>(Ctx, "the sign-in setup",
            Watch(async () => await Ctx.Api.GetJsonAsync("/api/v1/admin/providers") as JsonObject ?? new JsonObject()),
            RenderProviders);

        _health = new Loader<List<JsonObject>>(Ctx, "the mailboxes",
            Watch(async () => RuleModel.ObjList((await Ctx.Api.GetJsonAsync("/api/v1/admin/sync-health"))?["mailboxes"])),
            RenderHealth);

        // When provider data arrives, TakeProviderFields copies the client ID and tenant into the
        // editable fields and re-renders. As a result, the text boxes start from the server's
        // values.
        _providers.Arrived += TakeProviderFields;

        // Status, at the top.
        SettingsUi.Section(_normal, "Status", null, false, "admin-status").Children.Add(_status.View);

        BuildHubSection();

        var people = SettingsUi.Section(_normal, "People", null, false, "admin-people");
        people.Children.Add(_users.View);
        // The invite dialog runs fire-and-forget. The discarded task keeps the click handler
        // synchronous.
        var invite = SettingsUi.Button("Invite someone", () => _ = InviteAsync(), ButtonKind.Accent, Glyphs.Add, "admin-invite");
        invite.HorizontalAlignment = HorizontalAlignment.Right;
        invite.Margin = new(0, 4, 0, 0);
        people.Children.Add(invite);

        SettingsUi.Section(_normal, "Open invites", null, false, "admin-invites").Children.Add(_invites.View);

        SettingsUi.Section(_normal, "Sign-in with Google and Microsoft",
            "Lets people add Gmail and Outlook mailboxes by signing in. Without this they can still use an app password.", false, "admin-providers").Children.Add(_providers.View);

        SettingsUi.Section(_normal, "Mailboxes on your Hub", null, false, "admin-health").Children.Add(_health.View);

        // Follow the connection to the Hub while the page is open.
        Hook(() => Ctx.Session.ConnectionChanged += OnConnection, () => Ctx.Session.ConnectionChanged -= OnConnection);

        // Records the state at opening, so the first ConnectionChanged event has something to
        // compare against in OnConnection.
        _wasOffline = Ctx.IsEngine && !Ctx.Session.HubOnline;
        // ShowState runs here, and again inside ReloadAll after _hubAway is cleared. The page is
        // therefore laid out for the current connection before any fetch starts.
        ShowState();
        ReloadAll();
    }

    /// <summary>
    /// Deep-link entry point from ISettingsTarget. Only "invite" is acted on, and only for admins;
    /// any other target string is ignored.
    /// </summary>
    public void OpenTarget(string target)
    {
        if (target == "invite" && Ctx.IsAdmin)
        {
            _ = InviteAsync();
        }
    }

    // ---------- loaded state ----------

    private void ReloadAll()
    {
        // Clearing _hubAway first gives the Hub a fresh chance. If a fetch fails to reach it
        // again, Watch sets the flag once more and the offline notice returns.
        _hubAway = false;
        ShowState();
        _status?.Reload();
        _users?.Reload();
        _invites?.Reload();
        _providers?.Reload();
        _health?.Reload();
    }

    /// <summary>Wraps a load so that failing to reach the Hub switches the page to its offline state.</summary>
    private Func<Task<T>> Watch<T>(Func<Task<T>> fetch) => async () =>
    {
        // Wraps a fetch without changing its result. The exception filter only catches when
        // running as the engine and the error means the Hub is unreachable; every other error
        // passes through untouched.
        try
        {
            return await fetch();
        }
        catch (Exception e) when (Ctx.IsEngine && SettingsText.IsHubUnreachable(e))
        {
            // The flag change and the re-layout go through Ctx.Post instead of running inline in
            // the failed fetch's continuation.
            Ctx.Post(() => { _hubAway = true; ShowState(); });
            // Rethrows so the Loader still sees the failure and handles it as a failed load.
            throw;
        }
    };

    /// <summary>Shows either the normal content or the offline notice, never both.</summary>
    private void ShowState()
    {
        // Offline only applies in engine mode. There it is true when the session reports the Hub
        // offline or when a load has just found it unreachable.
        var offline = HubOffline;
        _normal.Visibility = offline ? Visibility.Collapsed : Visibility.Visible;
        _offline.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        // Builds the notice once. Its retry action is ReloadAll, which clears _hubAway and
        // refetches every section.
        if (offline && _offline.Children.Count == 0)
        {
            _offline.Children.Add(SettingsUi.HubOffline(Ctx, "These settings, the people and the invites are managed on your Hub", ReloadAll));
        }
    }

    /// <summary>
    /// Only an offline-to-online transition triggers a reload. For example, when the session goes
    /// offline, _wasOffline is false and offline is true, so ShowState shows the notice; when it
    /// comes back, _wasOffline is true and offline is false, so ReloadAll runs. A _hubAway flag set
    /// while the session stayed online is cleared only by ReloadAll, never here.
    /// </summary>
    private void OnConnection()
    {
        var offline = Ctx.IsEngine && !Ctx.Session.HubOnline;
        // Back from offline: load everything again.
        if (_wasOffline && !offline)
        {
            ReloadAll();
        }
        else
        {
            ShowState();
        }
        // Updated after the comparison, so the next event compares against this one.
        _wasOffline = offline;
    }

    // ---------- Status ----------

    private UIElement RenderStatus(JsonObject st)
    {
        // Any warnings the Hub reports appear as warning InfoBars above the facts card.
        var stack = new StackPanel { Spacing = 4 };
        foreach (var w in RuleModel.StrList(st["warnings"]))
        {
            stack.Children.Add(SettingsUi.Info(null, w, InfoBarSeverity.Warning, false, "admin-warning", null));
        }

        // Three states: no relay configured gives "Not set up"; configured and ok gives "Working";
        // configured but not ok gives "Can't be reached".
        var relay = st["relay"] as JsonObject;
        var phone = RuleModel.Bool(relay, "configured")
            ? (RuleModel.Bool(relay, "ok") ? "Working" : "Can't be reached")
            : "Not set up";
        var backup = SettingsText.Date(st["lastBackupAt"]);
        var url = RuleModel.Str(st, "publicUrl");

        // Numbers missing from the reply become 0 before formatting. The Mono flag asks for
        // monospaced text only for the version, and for the web address when one is set.
        var facts = new (string Name, string Value, bool Mono)[]
        {
            ("Version", RuleModel.Str(st, "version"), true),
            ("Running for", SettingsText.Uptime((long)(RuleModel.Num(st["uptimeSeconds"]) ?? 0)), false),
            ("People", SettingsText.Count((long)(RuleModel.Num(st["users"]) ?? 0)), false),
            ("Database", SettingsText.Bytes((long)(RuleModel.Num(st["dbSizeBytes"]) ?? 0)), false),
            ("Mail storage", SettingsText.Bytes((long)(RuleModel.Num(st["blobSizeBytes"]) ?? 0)), false),
            ("Free disk space", SettingsText.Bytes((long)(RuleModel.Num(st["freeDiskBytes"]) ?? 0)), false),
            ("Web address", url.Length > 0 ? url : "Not set", url.Length > 0),
            ("Secure connection (https)", RuleModel.Bool(st, "tls") ? "Yes" : "No", false),
            ("Phone notifications", phone, false),
            ("Last backup", backup is { } d ? SettingsText.ListDate(d) : "Never", false),
        };
        var grid = new Grid { ColumnSpacing = 24, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // Lays the facts out two per row: fact i goes to row i/2 and column i%2, and a new row is
        // added at each even index. With ten facts, index 7 ("Secure connection") lands in row 3,
        // column 1, giving five rows in all.
        for (var i = 0; i < facts.Length; i++)
        {
            if (i % 2 == 0)
            {
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            }
            var f = facts[i];
            var value = f.Mono ? SettingsUi.Mono(f.Value) : SettingsUi.Text(f.Value);
            value.IsTextSelectionEnabled = true;
            var cell = SettingsUi.VStack(2, SettingsUi.Caption(f.Name), value);
            AutomationProperties.SetName(cell, $"{f.Name}: {f.Value}");
            // The automation ID uses the first word of the label in lower case, so "Free disk
            // space" becomes "admin-status-free".
            AutomationProperties.SetAutomationId(cell, "admin-status-" + f.Name.Split(' ')[0].ToLowerInvariant());
            Grid.SetRow(cell, i / 2);
            Grid.SetColumn(cell, i % 2);
            grid.Children.Add(cell);
        }
        stack.Children.Add(SettingsUi.CardBorder(grid, new Thickness(16)));
        return stack;
    }

    // ---------- The Hub ----------

    private void BuildHubSection()
    {
        // The section is created once. RenderHub fills it and, being called again after each save,
        // rebuilds it.
        _hubCards = SettingsUi.Section(_normal, "Your Hub", null, false, "admin-hub");
        RenderHub();
    }

    private void RenderHub()
    {
        // Clears the old cards, because each call rebuilds the name box and registration choice
        // from _hubName and _registration.
        _hubCards!.Children.Clear();

        // Name, saved one field at a time.
        var box = new TextBox { Text = _hubName, Width = 240 };
        box.WithId("admin-hub-name", "Name");
        // The button variable is declared before the Check closure so that closure can refer to
        // it. It is assigned before Check is first called.
        Button? save = null;
        var busy = false;
        // Save is enabled only when no save is running and the trimmed text is non-empty and
        // differs from the saved name. For example, if _hubName is "Home", typing "  Home " leaves
        // Save disabled.
        void Check() => save!.IsEnabled = !busy && box.Text.Trim().Length > 0 && box.Text.Trim() != _hubName;
        // Run repeats the guards because Enter calls it directly, bypassing the button's enabled
        // state.
        async Task Run()
        {
            var v = box.Text.Trim();
            if (busy || v.Length == 0 || v == _hubName)
            {
                return;
            }
            busy = true;
            Check();
            // Only the hubName field is sent. SaveHubAsync decides the final name from the reply
            // and then rebuilds these cards.
            await SaveHubAsync(new JsonObject { ["hubName"] = v });
            busy = false;
            Check();
        }
        save = SettingsUi.Button("Save", () => _ = Run(), ButtonKind.Standard, null, "admin-hub-name-save");
        box.TextChanged += (_, _) => Check();
        box.OnEnter(() => _ = Run());
        Check();
        _hubCards.Children.Add(SettingsUi.Card("Name", "Shown on the sign-in page and in notifications.",
            SettingsUi.HStack(8, box, save), Glyphs.Edit, "admin-hub-name-card"));

        // New accounts.
        var registration = SettingsUi.Choice(
            [("invite", "By invite"), ("closed", "Closed")],
            _registration, v => _ = SaveHubAsync(new JsonObject { ["registration"] = v }),
            "New accounts", "admin-registration", 160);
        // The registration choice above saves as soon as the selection changes, with no
        // confirmation. It sends only the registration field.
        _hubCards.Children.Add(SettingsUi.Card("New accounts",
            "By invite: admins add people with a link. Closed: nobody can join.",
            registration, Glyphs.People, "admin-registration-card"));
    }

    /// <summary>PATCH /admin/settings, then takes the values the server sends back.</summary>
    private async Task SaveHubAsync(JsonObject patch)
    {
        try
        {
            // The reply is read for the values the Hub actually stored. The patch is only a
            // fallback.
            var r = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/admin/settings", patch);
            // Name resolution prefers the server's "name", then the patch's own hubName, and
            // otherwise keeps the old value. For example, a registration-only patch with no name
            // in the reply leaves _hubName unchanged.
            if (RuleModel.Str(r, "name") is { Length: > 0 } name)
            {
                _hubName = name;
            }
            else if (patch["hubName"] is JsonValue v1)
            {
                _hubName = v1.GetValue<string>();
            }
            if (patch.ContainsKey("hubName"))
            {
                // The session's copy of the name is updated only when the name was part of this
                // patch.
                Ctx.Session.UpdateHubName(_hubName);
            }
            // Registration is read from the nested "auth" object of the reply, falling back to the
            // patch value the same way as the name.
            if (RuleModel.Str(r?["auth"], "registration") is { Length: > 0 } reg)
            {
                _registration = reg;
            }
            else if (patch["registration"] is JsonValue v2)
            {
                _registration = v2.GetValue<string>();
            }
            Ctx.Saved("Saved");
        }
        catch (Exception e)
        {
            // A failed save keeps the previous values. RenderHub below then puts the controls back
            // to them, discarding the unsaved edit.
            Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(e), null, null, true);
        }
        // Runs after both success and failure, so the cards always show the resolved values.
        RenderHub();
    }

    // ---------- People ----------

    private UIElement RenderUsers(List<JsonObject> list)
    {
        // One card per user, in server order. An empty list renders as an empty panel with no
        // placeholder.
        var book = new StackPanel { Spacing = 4 };
        foreach (var u in list)
        {
            book.Children.Add(UserRow(u));
        }
        return book;
    }

    private UIElement UserRow(JsonObject u)
    {
        var id = RuleModel.Str(u, "id");
        var name = RuleModel.Str(u, "name");
        var admin = RuleModel.Str(u, "role") == "admin";
        var disabled = RuleModel.Bool(u, "disabled");
        // Compares against the signed-in user's ID. The admin's own row gets no actions, so they
        // cannot disable, delete or change the role of themselves here.
        var self = id == Ctx.State.User?.Id;

        var title = SettingsUi.HStack(8, SettingsUi.Text(name),
            admin ? SettingsUi.Badge("Admin", Tone.Accent) : null,
            disabled ? SettingsUi.Badge("Disabled", Tone.Warning) : null);

        // Empty parts are dropped before joining. For example, a user with no email, two
        // mailboxes, no two-step verification and no last-seen date gets the subtitle "2
        // mailboxes".
        var bits = new List<string> { RuleModel.Str(u, "email") };
        bits.Add(SettingsText.Plural((long)(RuleModel.Num(u["mailboxCount"]) ?? 0), "{n} mailbox", "{n} mailboxes"));
        if (RuleModel.Bool(u, "totpEnabled"))
        {
            bits.Add("two-step verification on");
        }
        if (SettingsText.Date(u["lastSeenAt"]) is { } d)
        {
            bits.Add("last seen " + SettingsText.InSentence(SettingsText.ListDate(d)));
        }
        var sub = string.Join(" · ", bits.Where(x => x.Length > 0));

        // Actions only for other people: reset password, disable or enable, the rest behind More.
        UIElement? actions = null;
        // Action buttons exist only on other people's rows.
        if (!self)
        {
            var row = SettingsUi.HStack(4);
            row.Children.Add(SettingsUi.Button("Reset password…", () => _ = ResetPasswordAsync(u), ButtonKind.Subtle, null, $"admin-user-reset-{id}"));
            // Enable and Disable are exclusive, chosen from the loaded "disabled" flag. Enable has
            // no confirmation; Disable goes through ConfirmRunAsync.
            if (disabled)
            {
                row.Children.Add(SettingsUi.AsyncButton("Enable", () => EnableAsync(u), ButtonKind.Subtle, null, $"admin-user-enable-{id}"));
            }
            else
            {
                row.Children.Add(SettingsUi.Button("Disable…", () => _ = DisableAsync(u), ButtonKind.Subtle, null, $"admin-user-disable-{id}"));
            }
            // The role item toggles: admins are offered "Make member" and members "Make admin". An
            // item with empty text and a no-op action sits between it and Delete.
            row.Children.Add(SettingsUi.MoreButton("More for " + name, $"admin-user-more-{id}",
                admin
                    ? new SettingsUi.MenuItem("Make member", () => _ = SetRoleAsync(u, "member"), Glyphs.Contact, false, true, $"admin-user-member-{id}")
                    : new SettingsUi.MenuItem("Make admin", () => _ = SetRoleAsync(u, "admin"), Glyphs.Admin, false, true, $"admin-user-admin-{id}"),
                new SettingsUi.MenuItem("", () => { }, null, false, true, null),
                new SettingsUi.MenuItem("Delete…", () => _ = DeleteUserAsync(u), Glyphs.Delete, true, true, $"admin-user-delete-{id}")));
            actions = row;
        }

        var card = SettingsUi.Card(title, sub, actions, Glyphs.Contact, $"admin-user-{id}");
        AutomationProperties.SetName(card, name);
        return card;
    }

    /// <summary>
    /// Gives Update a new list in which every entry with this ID is replaced by a changed deep
    /// copy. Other entries keep their original objects, and the loaded objects themselves are never
    /// mutated.
    /// </summary>
    private void ReplaceUser(string id, Action<JsonObject> change) =>
        _users?.Update(list => list.Select(k =>
        {
            if (RuleModel.Str(k, "id") != id)
            {
                return k;
            }
            var c = (JsonObject)k.DeepClone();
            change(c);
            return c;
        }).ToList());

    /// <summary>The temporary password the server returns once is shown for the admin to pass on.</summary>
    private async Task ResetPasswordAsync(JsonObject u)
    {
        // pw is written inside the confirm action. The password dialog opens only if the action
        // completed and the server returned a non-empty temporaryPassword.
        var id = RuleModel.Str(u, "id");
        var name = RuleModel.Str(u, "name");
        string? pw = null;
        if (await ConfirmRunAsync($"Reset the password of {name}?",
                "Their current password stops working right away. You get a temporary password to pass on to them.",
                "Reset password", null,
                async () =>
                {
                    // A POST with no body. The ID is URI-escaped so any character in it stays
                    // within one path segment.
                    var r = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/admin/users/" + Uri.EscapeDataString(id) + "/reset-password");
                    pw = RuleModel.Str(r, "temporaryPassword");
                }) && !string.IsNullOrEmpty(pw))
        {
            await ShowTempPasswordAsync(name, pw!);
        }
    }

    private async Task ShowTempPasswordAsync(string name, string pw)
    {
        // The password is shown in a monospaced box in a bordered card.
        var box = SettingsUi.Mono(pw, 16);
        box.WithId("admin-temp-password");
        var card = SettingsUi.CardBorder(box, new Thickness(12, 8, 12, 8));
        card.MinHeight = 0;
        var body = SettingsUi.VStack(12,
            SettingsUi.Text("Pass it on privately. It isn't shown again, and they should change it after signing in."), card);
        // Done is the primary button and Copy the secondary one. The close button is removed on
        // the next line.
        var d = SettingsUi.Dialog("Temporary password for " + name, body, "Done", "", "Copy", false, 420);
        d.CloseButtonText = null;
        d.DefaultButton = ContentDialogButton.Primary;
        d.WithId("admin-temp-password-dialog");
        // Copy does not close the dialog, Done is the only way out.
        d.SecondaryButtonClick += (_, e) =>
        {
            e.Cancel = true;
            Ctx.Copy(pw, "Password copied");
        };
        await Ctx.ShowDialogAsync(d);
    }

    /// <summary>
    /// Enable runs straight away without a dialog. The row is updated only after the PATCH
    /// succeeds; on failure a toast with the error appears and the row stays as it was.
    /// </summary>
    private async Task EnableAsync(JsonObject u)
    {
        var id = RuleModel.Str(u, "id");
        var name = RuleModel.Str(u, "name");
        try
        {
            await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/admin/users/" + Uri.EscapeDataString(id),
                new JsonObject { ["disabled"] = false });
            ReplaceUser(id, k => k["disabled"] = false);
            Ctx.Toast(name + " can sign in again");
        }
        catch (Exception e)
        {
            Ctx.Toast(name + " is still disabled. " + SettingsText.ErrorText(e), null, null, true);
        }
    }

    private async Task DisableAsync(JsonObject u)
    {
        var id = RuleModel.Str(u, "id");
        var name = RuleModel.Str(u, "name");
        // Uses the default danger styling. On success ReplaceUser flips the local flag, so the row
        // shows the Disabled badge and the Enable button.
        await ConfirmRunAsync($"Disable {name}?",
            "They are signed out everywhere and can't sign in until you enable them again. Their mailboxes and settings are kept.",
            "Disable", $"{name} is disabled", async () =>
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/admin/users/" + Uri.EscapeDataString(id),
                    new JsonObject { ["disabled"] = true });
                ReplaceUser(id, k => k["disabled"] = true);
            });
    }

    private async Task SetRoleAsync(JsonObject u, string role)
    {
        var id = RuleModel.Str(u, "id");
        var name = RuleModel.Str(u, "name");
        // Shared by both branches below. It throws on API failure, which each caller reports in
        // its own way.
        async Task Run()
        {
            var next = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/admin/users/" + Uri.EscapeDataString(id),
                new JsonObject { ["role"] = role });
            // Take the server's copy of the user, then the new role.
            ReplaceUser(id, k =>
            {
                // Copies every property of the server's reply onto the local user, then forces the
                // requested role. If the reply is not an object, only the role changes.
                if (next is JsonObject o)
                {
                    foreach (var (key, val) in o)
                    {
                        // A JsonNode can have only one parent in System.Text.Json, so each value
                        // is cloned before being attached to the local object.
                        k[key] = val?.DeepClone();
                    }
                }
                k["role"] = role;
            });
        }
        // Promotion is confirmed, without danger styling. Demotion runs directly and reports its
        // result by toast.
        if (role == "admin")
        {
            await ConfirmRunAsync("Make " + name + " an admin?",
                "Admins see this page: they manage the people, invites and sign-in setup of your Hub.",
                "Make admin", done: name + " is now an admin", run: Run, danger: false);
        }
        else
        {
            try
            {
                await Run();
                Ctx.Toast(name + " is now a member");
            }
            catch (Exception e)
            {
                Ctx.Toast(name + " is still an admin. " + SettingsText.ErrorText(e), null, null, true);
            }
        }
    }

    private async Task DeleteUserAsync(JsonObject u)
    {
        var id = RuleModel.Str(u, "id");
        var name = RuleModel.Str(u, "name");
        // After the DELETE the row is removed locally. Health and status are reloaded because the
        // user's mailboxes and the people count have changed.
        await ConfirmRunAsync($"Delete {name}?",
            "Their account, their mailboxes and all their mail on your Hub are deleted for good. This can't be undone. To keep their mail, disable them instead.",
            "Delete for good", $"{name} was deleted", async () =>
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/admin/users/" + Uri.EscapeDataString(id));
                _users?.Update(list => list.Where(k => RuleModel.Str(k, "id") != id).ToList());
                _health?.Reload();
                _status?.Reload();
            });
    }

    // ---------- Invites ----------

    private UIElement RenderInvites(List<JsonObject> list)
    {
        // An invite counts as open only when usedAt neither parses as a date nor holds any text. A
        // non-date string such as "x" still marks it as used.
        var open = list.Where(i => SettingsText.Date(i["usedAt"]) is null && RuleModel.Str(i, "usedAt").Length == 0).ToList();
        var stack = new StackPanel { Spacing = 4 };
        if (open.Count == 0)
        {
            stack.Children.Add(SettingsUi.Empty("No open invites.", Glyphs.Mail));
            return stack;
        }
        foreach (var i in open)
        {
            stack.Children.Add(InviteRow(i));
        }
        return stack;
    }

    private UIElement InviteRow(JsonObject i)
    {
        var id = RuleModel.Str(i, "id");
        var email = RuleModel.Str(i, "email");
        var url = RuleModel.Str(i, "url");
        var role = RuleModel.Str(i, "role") == "admin" ? "Admin" : "Member";
        // Empty when there is no expiry date. The subtitle is then built with nothing after
        // "expires".
        var expires = SettingsText.Date(i["expiresAt"]) is { } d ? SettingsText.InSentence(SettingsText.FutureDate(d)) : "";

        // The destructive action gets a confirmation: it revokes a link somebody already has.
        var actions = SettingsUi.HStack(4,
            SettingsUi.Button("Copy link", () => Ctx.Copy(url, "Invite link copied"), ButtonKind.Subtle, Glyphs.Copy, $"admin-invite-copy-{id}"),
            SettingsUi.IconButton(Glyphs.Delete, "Revoke invite", () => _ = RevokeAsync(id), $"admin-invite-revoke-{id}"));
        // Invites without an email are shown as usable by anyone holding the link.
        return SettingsUi.Card(email.Length > 0 ? email : "Anyone with the link", $"{role} · expires {expires}",
            actions, Glyphs.Link, $"admin-invite-{id}");
    }

    /// <summary>
    /// Confirmed with danger styling. After the DELETE succeeds, the invite is removed from the
    /// loaded list instead of the list being reloaded.
    /// </summary>
    private Task RevokeAsync(string id) => ConfirmRunAsync("Revoke this invite?",
        "The link stops working. You can create a new invite at any time.", "Revoke invite", "Invite revoked",
        async () =>
        {
            await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/admin/invites/" + Uri.EscapeDataString(id));
            _invites?.Update(list => list.Where(i => RuleModel.Str(i, "id") != id).ToList());
        });

    /// <summary>
    /// The dialog has two phases. First it collects an optional email and a role; once the server
    /// returns a link, the same dialog switches to showing that link.
    /// </summary>
    private async Task InviteAsync()
    {
        TextBox email = new()
        {
            Header = "Their email (optional)",
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } },
        };
        email.WithId("admin-invite-email", "Their email (optional)");
        RadioButtons role = new() { Header = "Role", MaxColumns = 2 };
        role.Items.Add(new RadioButton { Content = "Member", Tag = "member" });
        role.Items.Add(new RadioButton { Content = "Admin", Tag = "admin" });
        // Member is preselected, so a role is always sent.
        role.SelectedIndex = 0;
        role.WithId("admin-invite-role", "Role");
        var error = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, "admin-invite-error", null);
        // The error bar stays hidden until a create attempt fails.
        error.IsOpen = false;
        var body = SettingsUi.VStack(14,
            SettingsUi.Text("They get their own private account on your Hub."),
            error,
            SettingsUi.VStack(4, email, SettingsUi.Hint("With an address, only that person can use the link.")),
            role);
        var d = SettingsUi.Dialog("Invite someone", body, "Create invite link", "Cancel", null, false, 440);
        d.WithId("admin-invite-dialog");
        // Focus goes to the email box once the dialog is shown.
        d.Opened += (_, _) => email.Focus(FocusState.Programmatic);

        // After a link exists the dialog turns into showing it with Copy, Create does not run twice.
        string? link = null;
        // Swaps the dialog's content in place. The cast assumes SettingsUi.Dialog wraps the body
        // in a ScrollViewer. The buttons become Done and Copy link, and the empty close text
        // removes Cancel.
        void ShowLink()
        {
            d.Title = "Invite ready";
            var url = SettingsUi.Mono(link!, 13);
            url.WithId("admin-invite-link");
            var card = SettingsUi.CardBorder(url, new Thickness(12, 8, 12, 8));
            card.MinHeight = 0;
            ((ScrollViewer)d.Content).Content = SettingsUi.VStack(12,
                SettingsUi.Text("Send this link. It works once and expires in 7 days."), card);
            d.PrimaryButtonText = "Done";
            d.SecondaryButtonText = "Copy link";
            d.CloseButtonText = "";
            d.DefaultButton = ContentDialogButton.Primary;
        }
        // Copying keeps the dialog open. Before a link exists there is no secondary button, and
        // the null check covers that case.
        d.SecondaryButtonClick += (_, e) =>
        {
            e.Cancel = true;
            if (link is not null)
            {
                Ctx.Copy(link, "Invite link copied");
            }
        };
        // Returning true lets the dialog close and false keeps it open. Once a link exists, the
        // primary button is Done, which just closes.
        SettingsUi.OnPrimary(d, async () =>
        {
            if (link is not null)
            {
                return true;
            }
            // Falls back to "member" if the selection has no string tag. The email is added only
            // when it is non-blank after trimming.
            var b = new JsonObject { ["role"] = (role.SelectedItem as RadioButton)?.Tag as string ?? "member" };
            if (email.Text.Trim().Length > 0)
            {
                b["email"] = email.Text.Trim();
            }
            // The primary button is disabled while the request runs, so a second click cannot
            // create a second invite. The finally block re-enables it.
            d.IsPrimaryButtonEnabled = false;
            try
            {
                var n = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/admin/invites", b) as JsonObject;
                // A reply that is not an object closes the dialog without showing a link or
                // changing the invite list.
                if (n is null)
                {
                    return true;
                }
                link = RuleModel.Str(n, "url");
                // The new invite is appended locally, so it appears under Open invites without a
                // reload.
                _invites?.Update(list => list.Concat([n]).ToList());
                ShowLink();
                return false;
            }
            catch (Exception e)
            {
                // The error is shown inside the dialog, which stays open for another attempt.
                error.Message = "The invite wasn't created. " + SettingsText.ErrorText(e);
                error.IsOpen = true;
                return false;
            }
            finally
            {
                d.IsPrimaryButtonEnabled = true;
            }
        });
        await Ctx.ShowDialogAsync(d);
    }

    // ---------- confirmations: explain, then act ----------

    private async Task<bool> ConfirmRunAsync(string title, string body, string confirm, string? done, Func<Task> run, bool danger = true)
    {
        var error = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, "admin-confirm-error", null);
        error.IsOpen = false;
        var content = SettingsUi.VStack(12, SettingsUi.Text(body), error);
        var d = SettingsUi.Dialog(title, content, confirm, "Cancel", null, danger, 400);
        d.WithId("admin-confirm");
        var ok = false;
        SettingsUi.OnPrimary(d, async () =>
        {
            try
            {
                await run();
                ok = true;
                if (done is not null)
                {
                    Ctx.Toast(done);
                }
                return true;
            }
            catch (Exception e)
            {
                error.Message = SettingsText.ErrorText(e);
                error.IsOpen = true;
                return false;
            }
        });
        await Ctx.ShowDialogAsync(d);
        return ok;
    }

    // ---------- Sign-in setup ----------

    private string _gId = "", _gSecret = "", _msId = "", _msTenant = "common";
    /// <summary>
    /// Doubles as a lock for both providers: while either save runs, the other's save returns
    /// early.
    /// </summary>
    private string? _providerBusy; // "google" | "microsoft" while PUT runs
    /// <summary>
    /// Copies only the client IDs and the tenant. The secret is never taken from the server, and a
    /// blank tenant becomes "common". The re-render puts these values into the text boxes.
    /// </summary>
    private void TakeProviderFields(JsonObject p)
    {
        _gId = RuleModel.Str(p["google"], "clientId");
        _msId = RuleModel.Str(p["microsoft"], "clientId");
        _msTenant = RuleModel.Str(p["microsoft"], "tenant") is { Length: > 0 } t ? t : "common";
        _providers?.Render();
    }

    /// <summary>
    /// Maps the provider's source: "none" or empty means not set up, "env" means the Hub's
    /// configuration, and any other value counts as set up.
    /// </summary>
    private static string SourceText(string source) => source switch
    {
        "none" or "" => "Not set up",
        "env" => "Set in the Hub's configuration",
        _ => "Set up",
    };

    /// <summary>
    /// A missing provider object becomes an empty one, which renders as "Not set up" with empty
    /// fields.
    /// </summary>
    private UIElement RenderProviders(JsonObject pr)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(GoogleCard((pr["google"] as JsonObject) ?? new JsonObject()));
        p.Children.Add(MicrosoftCard((pr["microsoft"] as JsonObject) ?? new JsonObject()));
        return p;
    }

    /// <summary>A numbered walkthrough: the credentials come from portals, not from the app.</summary>
    private static UIElement Steps(params UIElement[] steps)
    {
        // Column 0 holds the step numbers starting at 1, column 1 the step content, with one
        // auto-height row per step.
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        for (var n = 0; n < steps.Length; n++)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var num = SettingsUi.Text((n + 1) + ".");
            num.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
            Grid.SetRow(num, n);
            grid.Children.Add(num);
            var step = (FrameworkElement)steps[n];
            Grid.SetRow(step, n);
            Grid.SetColumn(step, 1);
            grid.Children.Add(step);
        }
        return grid;
    }

    /// <summary>The state of one provider: set in the Hub's configuration, set up here, or not at all.</summary>
    private UIElement ProviderHead(string title, string source, string id)
    {
        // A warning tone only when the provider is not set up. Both "env" and any other source get
        // the success tone.
        var badge = SettingsUi.Badge(SourceText(source), source is "none" or "" ? Tone.Warning : Tone.Success);
        badge.WithId(id, SourceText(source));
        return SettingsUi.HStack(10, SettingsUi.Strong(title), badge);
    }

    private UIElement GoogleCard(JsonObject g)
    {
        var source = RuleModel.Str(g, "source");
        // When credentials come from the Hub's configuration, both inputs and Save are disabled.
        var env = source == "env";
        var redirect = RuleModel.Str(g, "redirectUri");
        var redirectRow = SettingsUi.CardBorder(
            SettingsUi.HStack(4, SettingsUi.Mono(redirect, 13),
                SettingsUi.IconButton(Glyphs.Copy, "Copy redirect URI", () => Ctx.Copy(redirect, "Redirect URI copied"), "admin-google-redirect-copy")),
            new Thickness(10, 4, 4, 4));
        redirectRow.MinHeight = 0;
        redirectRow.Background = SettingsUi.Res("ControlFillColorSecondaryBrush");
        redirectRow.HorizontalAlignment = HorizontalAlignment.Left;
        redirectRow.Margin = new(0, 6, 0, 0);

        var consent = SettingsUi.VStack(2,
            SettingsUi.Text("Configure the OAuth consent screen: user type External, then Publish app so its status is “In production”."),
            SettingsUi.Caption("Unverified is fine for personal use (up to 100 people). Don't leave it in Testing: Google then ends the sign-in after 7 days and every Gmail mailbox asks to sign in again each week."));
        var walk = Steps(
            SettingsUi.Text("In Google Cloud Console, create a project and enable the Gmail API."),
            consent,
            SettingsUi.Text("Under Data Access, add the scope https://mail.google.com/."),
            SettingsUi.VStack(0,
                SettingsUi.Text("Create an OAuth client ID of type “Web application” with exactly this redirect URI:"), redirectRow),
            SettingsUi.Text("Paste the client ID and secret here."));

        // The boxes are filled from the page fields and write back to them on every change. A
        // re-render, such as the one at the start of a save, therefore keeps what was typed.
        var id = new TextBox
        {
            Text = _gId,
            PlaceholderText = "Client ID",
            IsEnabled = !env,
            IsSpellCheckEnabled = false,
            MinWidth = 260,
        };
        id.WithId("admin-google-client-id", "Google client ID");
        var secret = new PasswordBox
        {
            Password = _gSecret,
            PlaceholderText = RuleModel.Bool(g, "hasSecret") ? "••••••••" : "Client secret",
            IsEnabled = !env,
            MinWidth = 220,
        };
        secret.WithId("admin-google-client-secret", "Google client secret");
        Button? save = null;
        // Save needs a non-blank client ID, no "env" source and no Google save in progress. The
        // secret may be blank.
        void Check() => save!.IsEnabled = _gId.Trim().Length > 0 && !env && _providerBusy != "google";
        save = SettingsUi.Button("Save", () => _ = SaveGoogleAsync(), ButtonKind.Accent, null, "admin-google-save");
        id.TextChanged += (_, _) => { _gId = id.Text; Check(); };
        secret.PasswordChanged += (_, _) => _gSecret = secret.Password;
        // Enter follows Save's enabled state, so it cannot start a save the button would refuse.
        id.OnEnter(() => { if (save.IsEnabled) _ = SaveGoogleAsync(); });
        secret.OnEnter(() => { if (save.IsEnabled) _ = SaveGoogleAsync(); });
        Check();

        var row = FormRow(id, secret, save);
        var card = SettingsUi.CardBorder(SettingsUi.VStack(14, ProviderHead("Google (Gmail)", source, "admin-google-status"), walk, row), new Thickness(16));
        AutomationProperties.SetAutomationId(card, "admin-google");
        return card;
    }

    private UIElement MicrosoftCard(JsonObject m)
    {
        var source = RuleModel.Str(m, "source");
        // Same pattern as the Google card, but the second input is the tenant instead of a secret.
        // There is no redirect URI.
        var env = source == "env";
        var walk = Steps(
            SettingsUi.Text("In the Azure portal, register an app (“Accounts in any organizational directory and personal Microsoft accounts”)."),
            SettingsUi.Text("Under Authentication, enable “Allow public client flows”. People sign in with a code on Microsoft's page, so no redirect URI is needed."),
            SettingsUi.Text("Add delegated permissions: IMAP.AccessAsUser.All, SMTP.Send, offline_access (or Mail.ReadWrite + Mail.Send for Graph)."));

        var id = new TextBox
        {
            Text = _msId,
            PlaceholderText = "Application (client) ID",
            IsEnabled = !env,
            IsSpellCheckEnabled = false,
            MinWidth = 260,
        };
        id.WithId("admin-microsoft-client-id", "Microsoft client ID");
        var tenant = new TextBox { Text = _msTenant, PlaceholderText = "common", IsEnabled = !env, IsSpellCheckEnabled = false, Width = 160 };
        tenant.WithId("admin-microsoft-tenant", "Tenant");
        Button? save = null;
        // Only the client ID is required. A blank tenant is left out of the request when saving.
        void Check() => save!.IsEnabled = _msId.Trim().Length > 0 && !env && _providerBusy != "microsoft";
        save = SettingsUi.Button("Save", () => _ = SaveMicrosoftAsync(), ButtonKind.Accent, null, "admin-microsoft-save");
        id.TextChanged += (_, _) => { _msId = id.Text; Check(); };
        tenant.TextChanged += (_, _) => _msTenant = tenant.Text;
        id.OnEnter(() => { if (save.IsEnabled) _ = SaveMicrosoftAsync(); });
        tenant.OnEnter(() => { if (save.IsEnabled) _ = SaveMicrosoftAsync(); });
        Check();

        var row = FormRow(id, tenant, save);
        var card = SettingsUi.CardBorder(SettingsUi.VStack(14, ProviderHead("Microsoft (Outlook, Microsoft 365)", source, "admin-microsoft-status"), walk, row), new Thickness(16));
        AutomationProperties.SetAutomationId(card, "admin-microsoft");
        return card;
    }

    private static Grid FormRow(FrameworkElement a, FrameworkElement b, FrameworkElement button)
    {
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // b gets an auto-width column when it has an explicit Width, and a star column otherwise.
        // The tenant box (Width 160) becomes auto; the secret box has no Width set, so its NaN
        // fails the test and it shares the free space equally with the client ID box.
        g.ColumnDefinitions.Add(new() { Width = b.Width > 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.Children.Add(a);
        Grid.SetColumn(b, 1);
        g.Children.Add(b);
        Grid.SetColumn(button, 2);
        g.Children.Add(button);
        return g;
    }

    private async Task SaveGoogleAsync()
    {
        // Returns early while either provider's save is in flight.
        if (_providerBusy is not null)
        {
            return;
        }
        _providerBusy = "google";
        // This render shows Save disabled for the busy provider.
        _providers?.Render();
        try
        {
            var r = await Ctx.Api.SendJsonAsync(HttpMethod.Put, "/api/v1/admin/providers/google",
                new JsonObject { ["clientId"] = _gId.Trim(), ["clientSecret"] = _gSecret });
            // Clearing the stored secret after success means the next render shows the placeholder
            // instead of the typed value. After a failure the secret is kept for a retry.
            _gSecret = "";
            // Busy is cleared before SetData and TakeProviderFields. Their re-render therefore
            // already shows Save enabled.
            _providerBusy = null;
            if (r is JsonObject o)
            {
                // Takes the server's reply as the new provider data, then refreshes the editable
                // fields from it.
                _providers?.SetData(o);
                TakeProviderFields(o);
            }
            Ctx.Saved("Google sign-in saved");
        }
        catch (Exception e)
        {
            Ctx.Toast("Google sign-in wasn't saved. " + SettingsText.ErrorText(e), null, null, true);
        }
        finally
        {
            _providerBusy = null;
            // The finally block runs on both paths and leaves the buttons enabled.
            _providers?.Render();
        }
    }

    private async Task SaveMicrosoftAsync()
    {
        if (_providerBusy is not null)
        {
            return;
        }
        _providerBusy = "microsoft";
        _providers?.Render();
        try
        {
            var b = new JsonObject { ["clientId"] = _msId.Trim() };
            // The tenant is sent only when non-blank after trimming.
            if (_msTenant.Trim().Length > 0)
            {
                b["tenant"] = _msTenant.Trim();
            }
            var r = await Ctx.Api.SendJsonAsync(HttpMethod.Put, "/api/v1/admin/providers/microsoft", b);
            _providerBusy = null;
            if (r is JsonObject o)
            {
                _providers?.SetData(o);
                TakeProviderFields(o);
            }
            Ctx.Saved("Microsoft sign-in saved");
        }
        catch (Exception e)
        {
            Ctx.Toast("Microsoft sign-in wasn't saved. " + SettingsText.ErrorText(e), null, null, true);
        }
        finally
        {
            _providerBusy = null;
            _providers?.Render();
        }
    }

    // ---------- Mailboxes on The Hub ----------

    private UIElement RenderHealth(List<JsonObject> list)
    {
        // An empty list shows a message instead of an empty table.
        if (list.Count == 0)
        {
            return SettingsUi.Empty("Nobody has added a mailbox yet.", Glyphs.Mail);
        }

        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 10 };
        void Put(FrameworkElement s, int row, int col)
        {
            Grid.SetRow(s, row);
            Grid.SetColumn(s, col);
            s.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(s);
        }
        // The three text columns share the width 3:2:3. The two number columns are auto-sized.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new[] { "Mailbox", "Owner", "Status", "Messages", "Behind by" };
        for (var i = 0; i < header.Length; i++)
        {
            var h = SettingsUi.Caption(header[i]);
            // The Messages and Behind by headers (index 3 and up) are right-aligned to match their
            // numbers.
            if (i >= 3)
            {
                h.HorizontalAlignment = HorizontalAlignment.Right;
            }
            Put(h, 0, i);
        }

        // Row 0 is the header, so the first mailbox goes in row 1.
        var row = 1;
        foreach (var x in list)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // A missing mailbox object yields empty email, colour and ID instead of an error.
            var mb = x["mailbox"] as JsonObject ?? new JsonObject();
            var email = RuleModel.Str(mb, "email");

            var dot = SettingsUi.Dot(RuleModel.Str(mb, "color"), 10);
            var mail = SettingsUi.Text(email);
            var who = SettingsUi.HStack(8, dot, mail);
            AutomationProperties.SetAutomationId(who, "admin-health-" + RuleModel.Str(mb, "id"));
            Put(who, row, 0);
            var owner = SettingsUi.Text(RuleModel.Str(x, "ownerEmail"));
            owner.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
            Put(owner, row, 1);

            // The plain status first; Technical details shows the exact error.
            var progress = RuleModel.Num((mb["backfill"] as JsonObject)?["progress"]) ?? 0;
            // The plain status is derived from the mailbox status, its message and the backfill
            // progress, which is 0 when absent.
            var status = SettingsText.MailboxStatus(RuleModel.Str(mb, "status"), RuleModel.Str(mb, "statusMessage"), progress);
            // Technical details prefer the sync's lastError and fall back to the status details.
            var technical = RuleModel.Str(x, "lastError") is { Length: > 0 } lastError ? lastError : status.Details;

            var stateText = SettingsUi.Text(status.Text);
            // Only the "error" and "warn" tones change the text colour; any other tone keeps the
            // default.
            if (status.Tone == "error")
            {
                stateText.Foreground = SettingsUi.Res("SystemFillColorCriticalBrush");
            }
            else if (status.Tone == "warn")
            {
                stateText.Foreground = SettingsUi.Res("SystemFillColorCautionBrush");
            }
            var state = SettingsUi.VStack(2, stateText);
            // The link and the hidden text are added only when there is technical text. Each click
            // toggles its visibility.
            if (!string.IsNullOrEmpty(technical))
            {
                var tech = SettingsUi.Mono(technical, 12);
                tech.Visibility = Visibility.Collapsed;
                tech.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
                HyperlinkButton? link = null;
                link = SettingsUi.Link("Technical details", () =>
                {
                    tech.Visibility = tech.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                }, "admin-health-details-" + RuleModel.Str(mb, "id"));
                link.FontSize = 12;
                state.Children.Add(link);
                state.Children.Add(tech);
            }
            Put(state, row, 2);
            // A missing message count shows as 0.
            var n = SettingsUi.Text(SettingsText.Count((long)(RuleModel.Num(x["messageCount"]) ?? 0)));
            n.HorizontalAlignment = HorizontalAlignment.Right;
            Put(n, row, 3);
            // A dash when the reply has no lag value.
            var lag = RuleModel.Num(x["lagSeconds"]) is { } l ? SettingsText.Lag(l) : "—";
            var lagText = SettingsUi.Text(lag);
            lagText.HorizontalAlignment = HorizontalAlignment.Right;
            Put(lagText, row, 4);
            row++;
        }

        // A narrow window scrolls sideways instead of squeezing the columns.
        var scroll = new ScrollViewer
        {
            Content = grid,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        return SettingsUi.CardBorder(scroll, new Thickness(16));
    }
}
