/*
 * Two settings panels, each of which clears and rebuilds its own StackPanel View from a cached
 * JSON object. The alerts panel fetches alerts from the Hub and shows those not yet dismissed,
 * with navigation links and a Dismiss button that hides the card before the POST finishes. The
 * limits panel stages edits in a deep-cloned draft of the loaded settings, checks that every
 * number is at least 1, and PUTs the whole draft. It then redraws from the Hub's reply and reports
 * it back through a callback.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using Postern.App.Services;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>The needs-attention panel: open alerts, each with a way out and a "Dismiss".
/// Dismissing hides the alert; the POST runs in the background and the card goes away at once.</summary>
public sealed class RuleOpenAlerts
{
    private readonly SettingsContext _ctx;
    public StackPanel View { get; } = new();
    /// <summary>
    /// Each Reload takes a new number, and a reply is dropped if a newer Reload started meanwhile.
    /// For example, Reload A gets 1 and Reload B gets 2; if A's reply arrives last, 1 != 2 and it
    /// is ignored.
    /// </summary>
    private int _generation;
    private List<JsonObject> _alerts = new();

    public RuleOpenAlerts(SettingsContext ctx)
    {
        _ctx = ctx;
        // The panel stays hidden until Render finds at least one open alert.
        View.Visibility = Visibility.Collapsed;
        View.WithId("rules-alerts");
    }

    /// <summary>
    /// Any exception from the fetch or render is caught here, so the panel keeps whatever it showed
    /// before.
    /// </summary>
    public async void Reload()
    {
        var mine = ++_generation;
        try
        {
            var result = await _ctx.Api.GetJsonAsync("/api/v1/alerts");
            if (mine != _generation) return;
            _alerts = RuleModel.ObjList(result?["alerts"]);
            Render();
        }
        catch { }
    }

    private void Render()
    {
        View.Children.Clear();
        // An alert is open while its dismissedAt reads as empty. This filter also removes cards
        // dismissed locally by DismissAsync, which sets that field first.
        var open = _alerts.Where(a => RuleModel.Str(a, "dismissedAt").Length == 0).ToList();
        View.Visibility = open.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (open.Count == 0) return;
        var body = SettingsUi.Section(View, "Needs your attention");
        foreach (var alert in open)
        {
            var id = RuleModel.Str(alert, "id");
            var kind = RuleModel.Str(alert, "kind");
            var meta2 = SettingsUi.HStack(4);
            var created = SettingsText.Date(alert["createdAt"]);
            var meta = created.HasValue ? SettingsText.ListDate(created.Value) : "";
            meta2.Children.Add(SettingsUi.Caption(meta));
            // An alert linked to an outbound message gets the queue link whatever its kind. A
            // mailbox_needs_signin alert that also has an outboundId shows both links.
            if (kind == "queue_needs_attention" || RuleModel.Str(alert, "outboundId").Length > 0)
            {
                meta2.Children.Add(SettingsUi.Caption(" · "));
                meta2.Children.Add(SettingsUi.Link("Open the sending queue", () => _ctx.Navigate("rule-queue"), "rules-alert-queue-" + id));
            }
            if (kind == "mailbox_needs_signin")
            {
                meta2.Children.Add(SettingsUi.Caption(" · "));
                meta2.Children.Add(SettingsUi.Link("Open mailboxes", () => _ctx.Navigate("mailboxes"), "rules-alert-mailboxes-" + id));
            }
            var dismiss = SettingsUi.Button("Dismiss",
                () => _ = DismissAsync(alert), ButtonKind.Subtle, null, "rules-alert-dismiss-" + id);
            body.Children.Add(SettingsUi.Card(RuleModel.Str(alert, "message"), meta2, dismiss, Glyphs.Warning,
                "rules-alert-" + id));
        }
    }

    private async Task DismissAsync(JsonObject alert)
    {
        var id = RuleModel.Str(alert, "id");
        // This changes the object held in _alerts itself, so the next Render already filters the
        // card out.
        alert["dismissedAt"] = DateTimeOffset.UtcNow.ToString("o"); // optimistic
        Render();
        try
        {
            await _ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/alerts/" + Uri.EscapeDataString(id) + "/dismiss");
        }
        catch (Exception ex)
        {
            // A fresh fetch shows the Hub's real state again, bringing the card back if it is
            // still open there.
            Reload();
            _ctx.Toast(SettingsText.ErrorText(ex), null, null, true);
        }
    }
}

/// <summary>The "Limits and storage" card group.  Counts are NumberBoxes (whole numbers >= 1), the
/// time zone a combo; Save lights up from the loaded settings + staged edits, PUTs the whole
/// thing, then shows the Hub's state again from the reply.  Cancel drops the staged edits.</summary>
public sealed class RuleLimitsSection
{
    private readonly SettingsContext _ctx;
    private readonly Action<JsonObject> _saved;
    public StackPanel View { get; } = new();

    /// <summary>
    /// _data is the last state from the Hub. _draft stays null until the first edit, then holds a
    /// deep clone that all edits go into. The footer shows only while a draft exists.
    /// </summary>
    private JsonObject? _data;
    private JsonObject? _draft;
    /// <summary>
    /// True while a save is in flight; it disables both Save and Cancel.
    /// </summary>
    private bool _busy;
    private StackPanel? _footer;
    private TextBlock? _invalid;
    private Button? _save;
    private Button? _cancel;

    public RuleLimitsSection(SettingsContext ctx, Action<JsonObject> saved)
    {
        _ctx = ctx;
        _saved = saved;
        View.WithId("rules-limits");
    }

    public void Show(JsonObject? data, Exception? error, Action retry)
    {
        // The Rules tab is available on a version that does not have this as well; the
        // section just stays hidden there rather than showing a read error.
        if (error != null && SettingsText.IsNotImplemented(error)) { View.Children.Clear(); View.Visibility = Visibility.Collapsed; return; }
        View.Visibility = Visibility.Visible;
        // No data yet: show a load error with retry, or a spinner while loading.
        if (data == null)
        {
            View.Children.Clear();
            var pending = SettingsUi.Section(View, "Limits and storage");
            if (error != null) pending.Children.Add(SettingsUi.LoadError("the rule settings", error, retry));
            else pending.Children.Add(SettingsUi.Spinner(16));
            return;
        }
        _data = data;
        // New data is stored but the form is not rebuilt, so typing isn't lost. Cancel later
        // rebuilds from this newer _data.
        if (_draft != null) return; // keep what the user is typing
        Build();
    }

    /// <summary>
    /// Requires Show to have supplied data at least once.
    /// </summary>
    private JsonObject Current => _draft ?? _data!;

    private static JsonObject Limits(JsonObject s) =>
        s["limits"] as JsonObject ?? new JsonObject();

    /// <summary>
    /// A missing or non-numeric value becomes NaN, which makes Valid false.
    /// </summary>
    private static double N(JsonObject o, string key) => RuleModel.Num(o[key]) ?? double.NaN;

    private void Build()
    {
        View.Children.Clear();
        var s = Current;
        var limits = Limits(s);
        var body = SettingsUi.Section(View, "Limits and storage",
            "Rules that send mail stop at these limits. The mail waits in the sending queue, and you get an alert.");

        body.Children.Add(NumberCard("rl-per-rule", "Per rule, each day", null, N(limits, "perRulePerDay"), "messages",
            100000, v => SetLimit("perRulePerDay", v)));
        body.Children.Add(NumberCard("rl-per-mb", "Per mailbox, each day", null, N(limits, "perMailboxPerDay"), "messages",
            100000, v => SetLimit("perMailboxPerDay", v)));
        body.Children.Add(NumberCard("rl-breaker", "Pause sending after",
            "More than this many in one minute pauses a mailbox's rule mail.",
            N(limits, "breakerPerMinute"), "a minute", 100000, v => SetLimit("breakerPerMinute", v)));
        body.Children.Add(NumberCard("rl-pause", "Pause for", null, N(limits, "breakerPauseMinutes"), "minutes",
            100000, v => SetLimit("breakerPauseMinutes", v)));
        body.Children.Add(NumberCard("rl-keep", "Keep removed mail for",
            "Copies of redirected mail and mail deleted for good. Captured mail stays until you delete it.",
            N(s, "custodyRetentionDays"), "days", 3650, v => Set("custodyRetentionDays", v)));
        body.Children.Add(NumberCard("rl-log", "Keep the activity log for", null, N(s, "activityRetentionDays"), "days",
            3650, v => Set("activityRetentionDays", v)));

        var time = RuleModel.Str(s, "timeZone");
        var zones = TimeZones();
        // Putting an unlisted saved zone first lets the combo still select it.
        if (time.Length > 0 && !zones.Contains(time)) zones.Insert(0, time); // a zone the host doesn't list
        // The empty value stands for the Hub's own zone and is always the first choice.
        var items = new List<(string Value, string Title)> { ("", "Your Hub's time zone") };
        // Titles swap underscores for spaces, so "America/New_York" shows as "America/New York".
        items.AddRange(zones.Select(z => (z, z.Replace('_', ' '))));
        var zone = SettingsUi.Choice(items, time, v => Set("timeZone", v), "Time zone for “Time received”", "rl-tz", 240);
        body.Children.Add(SettingsUi.Card("Time zone for “Time received”", null, zone, Glyphs.Globe, null));

        _invalid = SettingsUi.FieldError("Use whole numbers of 1 or more.", "rl-invalid");
        _invalid.VerticalAlignment = VerticalAlignment.Center;
        _cancel = SettingsUi.Button("Cancel", Cancel, ButtonKind.Standard, null, "rl-cancel");
        _save = SettingsUi.AsyncButton("Save", SaveAsync, ButtonKind.Accent, null, "rl-save");
        _footer = SettingsUi.HStack(8, _invalid, _cancel, _save);
        _footer.HorizontalAlignment = HorizontalAlignment.Right;
        _footer.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(_footer);
        // With no draft this leaves the footer collapsed.
        UpdateFooter();
    }

    private Border NumberCard(string id, string label, string? hint, double value, string unit, double max,
        Action<double> changed)
    {
        var box = new NumberBox
        {
            Minimum = 1, Maximum = max, Value = value, SmallChange = 1, LargeChange = 10, Width = 130,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
        };
        box.WithId(id, label);
        // Value is set in the initializer before this handler is attached, so building the form
        // doesn't create a draft. The equality check skips no-op events; NaN.Equals(NaN) is true,
        // so clearing an empty box stages nothing.
        box.ValueChanged += (_, e) => { if (!e.NewValue.Equals(e.OldValue)) changed(e.NewValue); };
        var unitText = SettingsUi.Caption(unit);
        unitText.VerticalAlignment = VerticalAlignment.Center;
        unitText.MinWidth = 60;
        var right = SettingsUi.HStack(8, box, unitText);
        return SettingsUi.Card(label, hint, right, null, id + "-card");
    }

    /// <summary>
    /// Edits go into the clone, so _data keeps the loaded state until a save succeeds. This needs
    /// _data to be set.
    /// </summary>
    private void EnsureDraft() { _draft ??= (JsonObject)_data!.DeepClone(); }

    // A whole number is stored as an integer.
    private static JsonNode? NumNode(double v) =>
        double.IsFinite(v) ? (v == Math.Floor(v) && Math.Abs(v) < 2147483647 ? (JsonNode?)(int)v : JsonValue.Create(v)) : null;

    private void SetLimit(string key, double v)
    {
        EnsureDraft();
        // A draft without a limits object gets one, so the key can be written.
        if (_draft!["limits"] is not JsonObject limits) { limits = new JsonObject(); _draft["limits"] = limits; }
        // 5.0 is stored as the integer 5, 2.5 as a double, and NaN as null, which then fails
        // Valid.
        limits[key] = NumNode(v);
        UpdateFooter();
    }

    private void Set(string key, double v) { EnsureDraft(); _draft![key] = NumNode(v); UpdateFooter(); }
    private void Set(string key, string v) { EnsureDraft(); _draft![key] = v; UpdateFooter(); }

    // Every limit is a whole number of 1 or more; the two retention periods too.
    private bool Valid
    {
        get
        {
            var s = Current;
            var limits = Limits(s);
            // A value must be finite and at least 1. A cleared box that ends up as NaN blocks
            // Save.
            return new[] { N(limits, "perRulePerDay"), N(limits, "perMailboxPerDay"), N(limits, "breakerPerMinute"),
                N(limits, "breakerPauseMinutes"), N(s, "custodyRetentionDays"), N(s, "activityRetentionDays") }
                .All(n => double.IsFinite(n) && n >= 1);
        }
    }

    private void UpdateFooter()
    {
        if (_footer == null) return;
        _footer.Visibility = _draft == null ? Visibility.Collapsed : Visibility.Visible;
        var ok = Valid;
        _invalid!.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        // Save needs valid values and no save in progress.
        _save!.IsEnabled = ok && !_busy;
        _cancel!.IsEnabled = !_busy;
    }

    /// <summary>
    /// Dropping the draft and rebuilding from _data also hides the footer.
    /// </summary>
    private void Cancel() { _draft = null; Build(); }

    private async Task SaveAsync()
    {
        // This guards against a second click while a save is running or with invalid values.
        if (_draft == null || !Valid || _busy) return;
        _busy = true;
        UpdateFooter();
        try
        {
            // The whole settings object is sent, not only the changed fields.
            var saved = await _ctx.Api.SendJsonAsync(HttpMethod.Put, "/api/v1/rules/settings", _draft.DeepClone());
            _draft = null;
            // If the reply isn't an object, _data keeps its earlier state and the callback isn't
            // called, but the draft is still dropped.
            if (saved is JsonObject obj) { _data = obj; _saved(obj); } // the Hub's state, not the form's
            // Cleared before Build, so the rebuilt footer's buttons are enabled.
            _busy = false;
            Build();
            _ctx.Saved("Saved");
        }
        catch (Exception ex)
        {
            // On failure the draft stays, so the user can correct it. A field-specific message
            // from the error is shown when one can be parsed.
            var field = SettingsText.ParseFieldError(ex);
            _ctx.Toast("That wasn't saved. " + (field?.Item2 ?? SettingsText.ErrorText(ex)), null, null, true);
        }
        finally { _busy = false; UpdateFooter(); }
    }

    // Every IANA zone the host knows (Windows' own zones mapped to their IANA names); Etc/UTC is swapped
    // for "UTC".
    private static List<string> TimeZones()
    {
        // The ordinal set sorts the zones and removes duplicates, since several Windows zones can
        // map to the same IANA id.
        var set = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
            {
                // A zone with no IANA id that can't be converted is left out.
                if (zone.HasIanaId) set.Add(zone.Id);
                else if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana)) set.Add(iana);
            }
        }
        catch { }
        // After this the list always has exactly one UTC entry, named "UTC", even if reading the
        // system zones failed.
        set.Remove("Etc/UTC");
        set.Add("UTC");
        return set.ToList();
    }
}
