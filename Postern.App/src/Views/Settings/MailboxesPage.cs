namespace Postern.App.Views.Settings;

using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Models;
using Postern.Core.Settings;
using Windows.System;

/// <summary>
/// The mail accounts you've added: recoverable (resynchronise, update sign-in), pauseable, one Hub-wide colour ring per account.
/// </summary>
public sealed class MailboxesPage : SettingsPage, ISettingsTarget {
    private sealed class MailboxView {
        private readonly MailboxesPage _page;

        public MailboxView(MailboxesPage page, string id) {
            _page = page;
            Root = new StackPanel() { Spacing = 4 };
            AutomationProperties.SetAutomationId(Root, "mailboxes-group-" + id);
            Parts = new KeyedRows(Root);
        }

        public StackPanel Root {
            get;
        }

        public KeyedRows Parts {
            get;
        }

        // The card is the group; each part is its own keyed row.
        public void Update(Mailbox mb, int index, int count)
        {
            AutomationProperties.SetName(Root, mb.Email);
            Parts.Sync([

                ("head", $"{mb.Email}|{mb.ProviderLabel}|{mb.Status}|{mb.StatusMessage}|{mb.LastSyncAt:O}|{Math.Round(mb.Backfill.Progress * 100)}|{mb.Color}", () => _page.Head(mb)),
                ("color", mb.Color, () => _page.ColorRow(mb)),
                ("name", mb.DisplayName, () => _page.NameRow(mb)),
                ("notify", mb.Notify, () => _page.NotifyRow(mb)),
                ("actions", $"{mb.Status == "paused"}|{index}|{count}|{mb.Email}", () => _page.ActionsRow(mb, index, count))
            ]);
        }
    }

    private readonly ContentControl _body;
    private readonly StackPanel _list;
    private readonly KeyedRows _rows;
    private readonly Dictionary<string, MailboxView> _views = [];
    private readonly Optimistic<Mailbox> _ov = new(m => m.Id);
    private readonly HashSet<string> _details = []; // which mailboxes have their technical details open

    public MailboxesPage(SettingsContext ctx) : base(ctx) {
        _body = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
        _list = new StackPanel { Spacing = 24 };

        PageBuilder doc = NewPage("Mailboxes", "The mail accounts you've connected. Your mail stays with Gmail, Outlook and the rest; your Hub keeps the sign-ins and settings for all your devices.");
        doc.Actions.Children.Add(SettingsUi.Button("Add mailbox", () => { AddAsync(); }, ButtonKind.Accent, Glyphs.Add, "mailboxes-add"));

        AutomationProperties.SetAutomationId(_list, "mailboxes-list");
        _rows = new KeyedRows(_list);

        doc.Body.Children.Add(_body);

        // Each handler is attached and detached through Hook, in pairs.
        Hook(() => { Ctx.Session.NavigationChanged += Refresh; }, () => { Ctx.Session.NavigationChanged -= Refresh; });
        Hook(() => { Ctx.Session.ConnectionChanged += Refresh; }, () => { Ctx.Session.ConnectionChanged -= Refresh; });

        Refresh();
    }

    public override void OnShown()
    {
        Refresh();
    }

    /// <summary>
    /// Opens the page's own dialog for the named row: <c>reconnect=&lt;id&gt;</c> or <c>add</c>.
    /// </summary>
    public void OpenTarget(string target)
    {
        if (target == "add") {
            AddAsync();
            return;
        }

        if (target.StartsWith("reconnect", StringComparison.Ordinal)) {
            // The id follows the first ':', '=' or '/'. For example, "reconnect=abc" gives "abc".
            // With no separator the id is empty, and an empty id matches no mailbox.
            int sep = target.IndexOfAny([':', '=', '/']);
            string id = sep < 0 ? string.Empty : target[(sep + 1)..];
            // A mailbox that isn't here: the state hasn't loaded yet. Try again when it does.
            if (Cur(id) is null) {
                // The target is only kept for later while nothing has loaded. Once the user is
                // known, an id that isn't listed is dropped.
                if (Ctx.State.User is null)
                    _pendingTarget = target;
                return;
            }

            ReconnectAsync(id);
        }
    }

    private Mailbox? Cur(string id) => _current.FirstOrDefault(m => m.Id == id);

    private static IEnumerable<Mailbox> Order(IEnumerable<Mailbox> ms) => ms.OrderBy(m => m.SortOrder).ThenBy(m => m.Email, StringComparer.OrdinalIgnoreCase);

    // The operator's deep link to one mailbox's own dialog — the action that resolves it — or to adding one.
    private string? _pendingTarget;

    // The order the rows are drawn in. The optimistic copy is never re-sorted under the operator, even if a write landed a second earlier.
    private List<Mailbox> _current = [];

    private bool _moving;

    private void Refresh()
    {
        // With no user yet, the spinner stands in, and any pending target waits for a later
        // Refresh.
        if (Ctx.State.User is null) {
            _body.Content = SettingsUi.Spinner();
            return;
        }

        // The optimistic entries are laid over the loaded state, and the result is ordered by
        // SortOrder and then by email, ignoring case.
        _current = _ov.Merge(Ctx.State.Mailboxes, Order);

        if (_current.Count == 0) {
            _body.Content = SettingsUi.Empty("No mailboxes yet. Add Gmail, Outlook, iCloud, Fastmail or any other mail account.", Glyphs.Mail);
        }
        else {
            // The content is only set when it changes, so the list isn't detached and re-attached
            // on every refresh.
            if (!ReferenceEquals(_body.Content, _list))
                _body.Content = _list;

            // A removed mailbox's whole card goes: its section too, not just its rows.
            foreach (string gone in _views.Keys.Except(_current.Select(m => m.Id)).ToList())
                _views.Remove(gone);

            // Each card is keyed by mailbox id with an empty signature, so a card's element is
            // reused while its id stays listed, and only its inner rows change. The View lookup
            // runs lazily here, so a new mailbox's view is created the first time its card is
            // needed.
            _rows.Sync(_current.Select(mb => (mb.Id, "", (Func<FrameworkElement>)(() => View(mb.Id).Root))));

            // This runs after Sync so each card's parts are brought up to date in place. The index
            // and count feed the move buttons and are part of the actions signature, so moving a
            // mailbox rebuilds the actions rows that need it.
            for (int i = 0; i < _current.Count; i++)
                View(_current[i].Id).Update(_current[i], i, _current.Count);
        }

        // Not at the top: when that page is reached, a mailbox it names waits for its dialog.
        if (_pendingTarget is { } t) {
            // The field is cleared before the call. Refresh only reaches this point once the user
            // is known, so OpenTarget can't store the same target again and loop.
            _pendingTarget = null;
            OpenTarget(t);
        }
    }

    private MailboxView View(string id) => _views.TryGetValue(id, out MailboxView? v) ? v : _views[id] = new MailboxView(this, id);

    private FrameworkElement Head(Mailbox mb)
    {
        string id = mb.Id;
        MailboxStatusText st = SettingsText.MailboxStatus(mb.Status, mb.StatusMessage, mb.Backfill.Progress);

        Microsoft.UI.Xaml.Shapes.Ellipse dot = SettingsUi.Dot(mb.Color);
        dot.VerticalAlignment = VerticalAlignment.Top;
        dot.Margin = new Thickness(2, 4, 0, 0);

        TextBlock email = SettingsUi.Text(mb.Email, "BodyStrongTextBlockStyle", wrap: true);
        string sub = mb.ProviderLabel + " · " + st.Text;
        // The last-checked time is shown only while the mailbox is live.
        if (mb.LastSyncAt is { } synced && mb.Status == "live")
            sub += " · checked " + SettingsText.ListDate(synced).InSentence();
        TextBlock statusText = SettingsUi.Caption(sub);
        statusText.Foreground = st.Tone switch { "ok" => SettingsUi.Res("SystemFillColorSuccessBrush"), "error" => SettingsUi.Res("SystemFillColorCriticalBrush"), _ => SettingsUi.Res("TextFillColorSecondaryBrush") };
        // The status text is the assertion to follow mailbox sync and live-sync states.
        AutomationProperties.SetAutomationId(statusText, "mailboxes-status-" + id);
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);

        FrameworkElement status = statusText;
        if (st.Tone is "error" or "warn") {
            // A warning is a step, not a verdict; an error says what the state is.
            FontIcon icon = SettingsUi.Icon(st.Tone == "error" ? Glyphs.Error : Glyphs.Warning, 13);
            icon.Foreground = SettingsUi.Res(st.Tone == "error" ? "SystemFillColorCriticalBrush" : "SystemFillColorCautionBrush");
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 2, 0, 0);

            Grid inline = new() { ColumnSpacing = 6 };
            inline.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            inline.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            inline.Children.Add(icon);
            Grid.SetColumn(statusText, 1);
            inline.Children.Add(statusText);
            status = inline;
        }

        StackPanel copy = SettingsUi.VStack(2, email, status);

        // The one place technical text ever reaches a person without asking — behind a link, not alone by default.
        if (st.Details is not null) {
            TextBlock details = SettingsUi.Mono(st.Details, 12);
            // Whether the details are open is kept in _details by id, so it survives the head
            // being rebuilt.
            details.Visibility = _details.Contains(mb.Id) ? Visibility.Visible : Visibility.Collapsed;
            details.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
            AutomationProperties.SetAutomationId(details, "mailboxes-details-" + id);
            HyperlinkButton link = SettingsUi.Link("Technical details", () => {
                bool open = !_details.Contains(mb.Id);
                if (open)
                    _details.Add(mb.Id);
                else
                    _details.Remove(mb.Id);
                // Only the visibility changes here, so the rest of the head is not rebuilt.
                details.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            }, "mailboxes-details-toggle-" + id);
            link.FontSize = 12;
            link.Margin = new Thickness(0, 2, 0, 0);
            copy.Children.Add(link);
            copy.Children.Add(details);
        }

        // Real progress, not a spinner.
        if (mb.Status == "backfilling") {
            // For example, a progress of 0.42 shows as 42 on a 0 to 100 bar.
            double pct = Math.Round(mb.Backfill.Progress * 100);

            // The bar takes the account's own colour: it's that account's progress, not the hub's.
            ProgressBar bar = new() { Minimum = 0, Maximum = 100, Value = pct, Margin = new Thickness(0, 6, 0, 0), MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left, Width = 360 };
            // An invalid colour only loses the styling.
            if (SettingsValidation.HexColor(mb.Color) is not null)
                bar.Foreground = SettingsUi.BrushOf(mb.Color);

            AutomationProperties.SetName(bar, "Download progress");
            AutomationProperties.SetAutomationId(bar, "mailboxes-progress-" + id);
            copy.Children.Add(bar);
        }

        Grid main = new() { ColumnSpacing = 14 };
        main.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        main.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        main.Children.Add(dot);
        Grid.SetColumn(copy, 1);
        main.Children.Add(copy);

        // The Reconnect button appears in the head only for an auth_error status. The actions row
        // always offers "Update sign-in".
        Button? reconnect = mb.Status == "auth_error" ? SettingsUi.Button("Reconnect", () => { ReconnectAsync(id); }, ButtonKind.Accent, null, "mailboxes-reconnect-" + id) : null;

        Border head = SettingsUi.Card(main, null, reconnect, null, "mailboxes-row-" + id);
        AutomationProperties.SetName(head, mb.Email + ", " + st.Text);

        return head;
    }

    /// <summary>
    /// The colour choice, as its own card.
    /// </summary>
    private FrameworkElement ColorRow(Mailbox mb)
    {
        string id = mb.Id;
        StackPanel swatches = SettingsUi.ColorPicker(mb.Color, c => {
            // The new signature is recorded before the write, so the Refresh that follows sees the
            // row as current and leaves alone the picker that was just used.
            View(id).Parts.SetSig("color", c);
            UpdateAsync(id, new JsonObject { ["color"] = c }, m => m with { Color = c }, m => m is null || m.Color.Equals(c, StringComparison.OrdinalIgnoreCase));
        }, "Mailbox color", "mailboxes-color-" + id);
        return SettingsUi.Card("Color", null, swatches, Glyphs.Of(0xE790));
    }

    private FrameworkElement NameRow(Mailbox mb)
    {
        string id = mb.Id;
        TextBox box = SettingsUi.SavedTextBox(Ctx, mb.DisplayName, async v => {
            await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/mailboxes/" + Uri.EscapeDataString(id), new JsonObject { ["displayName"] = v });
            // Unlike the other fields, the name is written first and only then overlaid. The entry
            // is settled at once and stays in place until the state shows the same name or the
            // mailbox is gone.
            View(id).Parts.SetSig("name", v);
            _ov.Settled(_ov.Add(id, m => m is null ? null : m with { DisplayName = v }, m => m is null || m.DisplayName == v));
        }, "Sender name", null, false, "mailboxes-name-" + id, 280);
        return SettingsUi.Card("Sender name", "The name people see on mail you send from this mailbox.", box, Glyphs.Contact);
    }

    private FrameworkElement NotifyRow(Mailbox mb)
    {
        string id = mb.Id;
        Microsoft.UI.Xaml.Controls.ComboBox notify = SettingsUi.Choice([("default", "Use my default"), ("all", "All new mail"), ("vip", "VIPs only"), ("none", "None")], mb.Notify, v => {
            // The signature is set first for the same reason as the colour row, so the open
            // ComboBox isn't swapped out under the selection.
            View(id).Parts.SetSig("notify", v);
            UpdateAsync(id, new JsonObject { ["notify"] = v }, m => m with { Notify = v }, m => m is null || m.Notify == v);
        }, "Notifications", "mailboxes-notify-" + id, 200);
        return SettingsUi.Card("Notifications", null, notify, Glyphs.Bell);
    }

    // The other actions of a mailbox: their own card, like the colour row.
    private FrameworkElement ActionsRow(Mailbox mb, int index, int count)
    {
        string id = mb.Id;
        bool isPaused = mb.Status == "paused";
        Button pause = SettingsUi.Button(isPaused ? "Resume" : "Pause", () => { TogglePauseAsync(id); }, ButtonKind.Subtle, isPaused ? Glyphs.Play : Glyphs.Pause, "mailboxes-pause-" + id);
        Button resync = SettingsUi.Button("Download again…", () => { ResyncAsync(id); }, ButtonKind.Subtle, Glyphs.Refresh, "mailboxes-resync-" + id);
        Button reconnect = SettingsUi.Button("Update sign-in", () => { ReconnectAsync(id); }, ButtonKind.Subtle, Glyphs.Key, "mailboxes-update-signin-" + id);
        Button remove = SettingsUi.Button("Remove…", () => { RemoveAsync(id); }, ButtonKind.Standard, Glyphs.Delete, "mailboxes-remove-" + id);
        // The only way to reorder the mailboxes.
        Button? more = count > 1 ? SettingsUi.MoreButton("More actions for " + mb.Email, "mailboxes-more-" + id, [
            new("Move up", () => { MoveAsync(id, -1); }, Glyphs.ChevronUp, false, index > 0, "mailboxes-move-up-" + id),
            new("Move down", () => { MoveAsync(id, +1); }, Glyphs.ChevronDown, false, index < count - 1, "mailboxes-move-down-" + id),
        ]) : null;

        Border card = SettingsUi.CardBorder(SettingsKit.RightRow(4, pause, resync, reconnect, remove, more), new Thickness(12, 8, 12, 8));
        card.MinHeight = 0; // a card's actions row isn't the roomy head strip that minimum was for
        AutomationProperties.SetAutomationId(card, "mailboxes-actions-" + id);
        return card;
    }

    // === writes === optimistic with revert: a write that hasn't been confirmed yet must not read as saved, or as nothing tried — and a refused one stays retryable.
    private async Task<bool> UpdateAsync(string id, JsonObject patch, Func<Mailbox, Mailbox?> apply, Func<Mailbox?, bool> caughtUp)
    {
        // The overlay maps a missing mailbox to null, so a patch aimed at a mailbox that has since
        // disappeared never brings it back.
        Optimistic<Mailbox>.Entry e = _ov.Add(id, m => m is null ? null : apply(m), caughtUp);
        Refresh();
        try {
            await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/mailboxes/" + Uri.EscapeDataString(id), patch);
            _ov.Settled(e);
            Refresh();
            return true;
        }
        catch (Exception ex) {
            _ov.Drop(e);
            Refresh();
            Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(ex), error: true);
            return false;
        }
    }

    private async Task TogglePauseAsync(string id)
    {
        // A mailbox that is no longer listed is ignored, because the button may belong to a card
        // that is already gone.
        Mailbox? mb = Cur(id);
        if (mb is null) {
            return;
        }

        bool paused = mb.Status == "paused";

        // A resumed mailbox shows "connecting" until the state reports anything other than paused.
        // A paused one counts as caught up once the state says paused.
        if (await UpdateAsync(id, new JsonObject { ["paused"] = !paused }, m => m with { Status = paused ? "connecting" : "paused" }, m => m is null || (paused ? m.Status != "paused" : m.Status == "paused"))) {
            Ctx.Toast(paused ? $"{mb.Email} is getting mail again." : $"{mb.Email} is paused. No new mail is fetched.");
        }
    }

    private async Task ResyncAsync(string id)
    {
        Mailbox? mb = Cur(id);
        if (mb is null) {
            return;
        }

        // The resync is only sent after the confirmation dialog, with no optimistic change,
        // because nothing shown on the page changes.
        await SettingsKit.ConfirmRunAsync(Ctx, $"Download {mb.Email} again?", $"All mail of this mailbox is fetched again from {mb.ProviderLabel}. Nothing is deleted, but it can take a while and uses data.", "Download again", false, $"Downloading {mb.Email} again.", () => Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/mailboxes/" + Uri.EscapeDataString(id) + "/resync"));
    }

    private async Task RemoveAsync(string id)
    {
        Mailbox? mb = Cur(id);
        if (mb is null) {
            return;
        }

        await SettingsKit.ConfirmRunAsync(Ctx, $"Remove {mb.Email}?", $"Its mail disappears from Postern on all your devices. Nothing is deleted at {mb.ProviderLabel}.", "Remove mailbox", danger: true, $"{mb.Email} was removed.", async () => {
            await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/mailboxes/" + Uri.EscapeDataString(id));
            // The removed row stays gone until the state no longer has it.
            _ov.Settled(_ov.Add(id, _ => null, m => m is null));
            Refresh();
        });
    }

    private async Task ReconnectAsync(string id)
    {
        Mailbox? mb = Cur(id);
        if (mb is null) {
            return;
        }

        // A broken sign-in is fixed in place — nothing of the mailbox lost, nothing replaced.
        if (await ReconnectDialog.ShowAsync(Ctx, mb, updated => {
            // The overlay holds the updated mailbox until the state reports the same status.
            _ov.Settled(_ov.Add(id, m => m is null ? null : updated, m => m is null || m.Status == updated.Status));
            Refresh();
        }) == ReconnectDialog.Outcome.MicrosoftCode)
            await AddMailboxDialog.ShowAsync(Ctx, mb.Email, "microsoft", ["oauth_device"]);
    }

    private Task AddAsync()
    {
        return AddMailboxDialog.ShowAsync(Ctx);
    }

    private async Task MoveAsync(string id, int by)
    {
        if (_moving) {
            // Only one reorder runs at a time, and the flag is reset in finally.
            return; // five writes at once come back as a confusing reordering of rows the operator can't tell were already changed
        }

        int at = _current.FindIndex(m => m.Id == id);
        // Reorder returns each affected mailbox with its new SortOrder. The list is empty when the
        // move would go past either end.
        List<(Mailbox, int)> changes = SettingsKit.Reorder(_current, at, by, m => m.SortOrder);
        if (changes.Count == 0)
            return; // already at the end it's pressed past — the button is disabled then, the keyboard path still can be

        _moving = true;
        // The rows take the new order now — the operator's moving a row, the one thing it's for to do.
        List<Optimistic<Mailbox>.Entry> entries = [.. changes.Select(c => _ov.Add(c.Item1.Id, m => m is null ? null : m with { SortOrder = c.Item2 }, m => m is null || m.SortOrder == c.Item2))];
        Refresh();
        try {
            // The patches are sent in parallel. If any one fails, every entry is dropped and the
            // order falls back to whatever the state holds.
            await Task.WhenAll(changes.Select(c => Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/mailboxes/" + Uri.EscapeDataString(c.Item1.Id), new JsonObject { ["sortOrder"] = c.Item2 })));
            foreach (Optimistic<Mailbox>.Entry e in entries)
                _ov.Settled(e);
        }
        catch (Exception ex) {
            // One or several landed: still, what's there now reappears, and the message says so either way.
            foreach (Optimistic<Mailbox>.Entry e in entries)
                _ov.Drop(e);
            Ctx.Toast("The order wasn't changed. " + SettingsText.ErrorText(ex), error: true);
        }
        finally {
            // Resetting the flag here lets the next move start whether the writes succeeded or
            // failed, and the final Refresh redraws from the settled or dropped entries.
            _moving = false;
            Refresh();
        }
    }
}
