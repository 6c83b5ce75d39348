/*
 * Shows the user's mail rules from the Hub as an ordered list of cards, where each card can turn
 * its rule on or off, move it up or down, open it for editing or delete it. The loader fetches the
 * rules through FetchRulesAsync, sorts them and draws them with RenderRules. Every local change
 * goes through Replace, which puts one rule into the loader's list by id and sorts the list again.
 * Toggling and moving update the list before the Hub answers and restore the earlier copies if the
 * request throws. A separate rule-settings object feeds the limits section and the editor, and a
 * target opened early is held until the list arrives.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Api;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Rules: tag and move mail as it arrives. Ordered, with move up / move down and
/// a match counter per rule.
/// </summary>
public sealed class RulesPage : SettingsPage, ISettingsTarget
{
    private readonly PageBuilder _page;
    /// <summary>
    /// Holds the sorted rule list; Data stays null until the first fetch arrives, and several
    /// methods use that null to mean not loaded yet.
    /// </summary>
    private readonly Loader<List<JsonObject>> _rules;
    private readonly RuleOpenAlerts _alerts;
    private readonly RuleLimitsSection _limits;
    private readonly StackPanel _content = new() { Spacing = 28 };
    private readonly ContentControl _gate = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    private readonly Button _new;
    /// <summary>
    /// Set both by LoadSettings and by the limits section's callback, so OpenEditor reads the
    /// latest retention value.
    /// </summary>
    private JsonObject? _ruleSettings;
    /// <summary>
    /// Counts LoadSettings calls so that only the newest response, or its error, is applied.
    /// </summary>
    private int _settingsGeneration;
    /// <summary>
    /// True while a reorder is in flight; it disables every move button and makes MoveAsync return
    /// at once.
    /// </summary>
    private bool _moving;
    private string? _pendingTarget;

    public RulesPage(SettingsContext ctx) : base(ctx)
    {
        _page = NewPage("Rules", "Sort new mail automatically, in all your mailboxes. Rules run on your Hub, from top to bottom.");
        _new = SettingsUi.Button("New rule", () => OpenEditor(null), ButtonKind.Accent, Glyphs.Add, id: "rules-new");
        _page.Actions.Children.Add(_new);

        _alerts = new RuleOpenAlerts(ctx);
        _rules = new Loader<List<JsonObject>>(ctx, "your rules", FetchRulesAsync, RenderRules, noun: "rules");
        // A target asked for before the list existed is opened here, once the rules have arrived.
        _rules.Arrived += _ => OpenPendingTarget();

        _limits = new RuleLimitsSection(ctx, s => _ruleSettings = s);

        _content.Children.Add(_alerts.View);
        _content.Children.Add(_rules.View);
        _content.Children.Add(_limits.View);
        _gate.Content = _content;
        _page.Add(_gate);
    }

    public override void OnShown()
    {
        // The page is swapped out only when a Hub is connected and lacks "rules"; with no Hub the
        // normal content shows, and the early return skips every reload.
        if (Ctx.State.Hub is not null && !Ctx.Has("rules"))
        {
            _gate.Content = SettingsUi.NotAvailable("rules");
            _new.Visibility = Visibility.Collapsed;
            return;
        }
        _gate.Content = _content;
        _new.Visibility = Visibility.Visible;
        _rules.Reload();
        _alerts.Reload();
        LoadSettings();
    }

    // --- ISettingsTarget -------------------------------------------------

    public void OpenTarget(string target)
    {
        // "new" needs no loaded data, so the blank editor opens at once.
        if (target == "new") { OpenEditor(null); return; }
        _pendingTarget = target;
        // If the list is not loaded yet, the Arrived handler opens the target later.
        if (_rules.Data is not null) OpenPendingTarget();
    }

    private void OpenPendingTarget()
    {
        var id = _pendingTarget;
        if (id is null || _rules.Data is null) return;
        // Cleared before the lookup, so an id with no matching rule is dropped instead of being
        // tried again on each reload.
        _pendingTarget = null;
        if (_rules.Data.FirstOrDefault(r => RuleModel.Str(r, "id") == id) is { } r) OpenEditor(r);
    }

    // --- Rules -----------------------------------------------------------------

    /// <summary>GET /api/v1/rules returns the user's rules, not sorted on the wire.</summary>
    private async Task<List<JsonObject>> FetchRulesAsync()
    {
        var json = await Ctx.Api.GetJsonAsync("/api/v1/rules");
        // Rules sort by sortOrder ascending, with a missing value as 0, and ties go by name,
        // ignoring case; e.g. sortOrders 2, none, 2 with names "b", "x", "a" give x, a, b.
        return Sorted(RuleModel.ObjList(json?["rules"]));
    }

    private static List<JsonObject> Sorted(IEnumerable<JsonObject> rules)
        => rules.OrderBy(r => RuleModel.Num(r["sortOrder"]) ?? 0).ThenBy(r => RuleModel.Str(r, "name"), StringComparer.CurrentCultureIgnoreCase).ToList();

    private async void LoadSettings()
    {
        var mine = ++_settingsGeneration;
        // The loading state shows only before the first success; later reloads keep the old values
        // on screen.
        if (_ruleSettings is null) _limits.Show(null, null, LoadSettings);
        try
        {
            var json = await Ctx.Api.GetJsonAsync("/api/v1/rules/settings") as JsonObject;
            // A newer call has started since this one, so this response is stale and is dropped.
            if (mine != _settingsGeneration) return;
            // A body that is not an object counts as loaded empty settings, so later reloads no
            // longer show the loading state.
            _ruleSettings = json ?? new JsonObject { };
            _limits.Show(_ruleSettings, null, LoadSettings);
        }
        catch (Exception e)
        {
            if (mine != _settingsGeneration) return;
            // The error shows only if nothing was ever loaded; otherwise the last good settings
            // stay, with the retry still attached.
            _limits.Show(_ruleSettings, error: _ruleSettings is null ? e : null, retry: LoadSettings);
        }
    }

    private UIElement RenderRules(List<JsonObject> rules)
    {
        var stack = new StackPanel();
        var section = SettingsUi.Section(stack, id: "rules-list");
        if (rules.Count == 0)
        {
            section.Children.Add(SettingsUi.Empty("No rules yet. A rule can tag, archive or move mail as it arrives.", Glyphs.Filter));
            return stack;
        }
        // Each card gets its index in the sorted list, which sets the move bounds and the
        // direction MoveAsync works from.
        for (var i = 0; i < rules.Count; i++) section.Children.Add(RuleCard(rules, i));
        return stack;
    }

    private Border RuleCard(List<JsonObject> rules, int i)
    {
        var r = rules[i];
        var id = RuleModel.Str(r, "id");
        var name = RuleModel.Str(r, "name");

        var heading = new TextBlock
        {
            Style = SettingsUi.StyleRes("CaptionTextBlockStyle"),
            Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        };
        // A rule with a query and no conditions shows the raw query; otherwise
        // the plain-language list.
        var query = RuleModel.Str(r, "query").Trim();
        if (query.Length > 0 && RuleModel.ObjList(r["conditions"]).Count == 0)
        {
            heading.Inlines.Add(new Run { Text = query, FontFamily = new FontFamily("Cascadia Mono, Consolas") });
        }
        else heading.Inlines.Add(new Run { Text = RuleModel.MatchText(r) });

        // A missing matchCount counts as 0, which shows "matched 0 times".
        var count = (long)(RuleModel.Num(r["matchCount"]) ?? 0);
        var counter = " · " + SettingsText.Plural(count, "matched {n} time", "matched {n} times");
        if (SettingsText.Date(r["lastMatchedAt"]) is { } last)
            counter += " · last " + SettingsText.InSentence(SettingsText.ListDate(last));
        heading.Inlines.Add(new Run { Text = counter });

        UIElement content = heading;
        // Test-mode rules get a badge in an auto-width column, and the heading fills the rest of
        // the row.
        if (RuleModel.Str(r, "mode") == "test")
        {
            var g = new Grid { ColumnSpacing = 6 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badge = SettingsUi.Badge("Test", Tone.Accent);
            badge.VerticalAlignment = VerticalAlignment.Top;
            g.Children.Add(badge);
            Grid.SetColumn(heading, 1);
            g.Children.Add(heading);
            content = g;
        }

        // A rule with no enabled field is shown as on.
        var toggle = SettingsUi.Toggle(RuleModel.Bool(r, "enabled", fallback: true),
            v => SetEnabledAsync(r, v), $"Use the rule {name}", $"rules-row-{id}-enabled");
        var up = SettingsUi.IconButton(Glyphs.ChevronUp, "Move up", () => MoveAsync(i, -1), $"rules-row-{id}-up");
        SettingsUi.WithId(up, $"rules-row-{id}-up", $"Move {name} up");
        // The first card cannot move up and the last cannot move down; MoveAsync checks the same
        // bounds against the current list.
        up.IsEnabled = i > 0 && !_moving;
        var down = SettingsUi.IconButton(Glyphs.ChevronDown, "Move down", () => MoveAsync(i, +1), $"rules-row-{id}-down");
        SettingsUi.WithId(down, $"rules-row-{id}-down", $"Move {name} down");
        down.IsEnabled = i < rules.Count - 1 && !_moving;
        var edit = SettingsUi.Button("Edit", () => OpenEditor(r), ButtonKind.Subtle, id: $"rules-row-{id}-edit");
        var del = SettingsUi.IconButton(Glyphs.Delete, "Delete", () => DeleteAsync(r), $"rules-row-{id}-delete");
        SettingsUi.WithId(del, $"rules-row-{id}-delete", $"Delete the rule {name}");

        var trailing = SettingsUi.HStack(4, toggle, up, down, edit, del);
        return SettingsUi.Card(name, content, trailing, Glyphs.Filter, id: $"rules-row-{id}");
    }

    /// <summary>
    /// Swap in <paramref name="next"/> by id and re-sort. Called once with the
    /// optimistic value and again with the Hub's copy.
    /// </summary>
    private void Replace(JsonObject next)
    {
        var id = RuleModel.Str(next, "id");
        // Whatever copy has this id is removed and the new one appended, then the list is sorted
        // again, so an id not yet listed is simply added.
        _rules.Update(l => Sorted(l.Where(x => RuleModel.Str(x, "id") != id).Concat(new[] { next }).ToList()));
    }

    private async Task SetEnabledAsync(JsonObject r, bool on)
    {
        // Kept untouched so the rule can be put back if the PATCH throws.
        var before = (JsonObject)r.DeepClone();
        var next = (JsonObject)r.DeepClone();
        next["enabled"] = on;
        Replace(next); // optimistic
        try
        {
            // Only a JSON object reply replaces the optimistic copy; any other reply leaves that
            // copy in place.
            if (await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/rules/" + Uri.EscapeDataString(RuleModel.Str(r, "id")),
                    new JsonObject { ["enabled"] = on }) is JsonObject saved)
                Replace(saved);
        }
        catch (Exception e)
        {
            Replace(before);
            Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(e), null, null, true);
        }
    }

    private async Task MoveAsync(int index, int by)
    {
        var list = _rules.Data;
        // Returns if the list is not loaded, another move is running or the neighbour would fall
        // outside the list.
        if (list is null || _moving || index + by < 0 || index + by >= list.Count) return;
        var a = (JsonObject)list[index].DeepClone();
        var b = (JsonObject)list[index + by].DeepClone();
        var slot = RuleModel.Num(a["sortOrder"]) ?? 0;
        var other = RuleModel.Num(b["sortOrder"]) ?? 0;
        // The two rules swap sortOrders, but equal values would not change the order, so a is
        // pushed one step past b: a=5, b=5, by=+1 gives a=6, b=5; a=5, b=7 gives a=7, b=5.
        var newA = other == slot ? slot + by : other;
        var newB = slot;
        _moving = true;
        var na = (JsonObject)a.DeepClone();
        na["sortOrder"] = Num(newA);
        var nb = (JsonObject)b.DeepClone();
        nb["sortOrder"] = Num(newB);
        // Both new copies go in before the requests, so the list shows the new order at once.
        Replace(na); Replace(nb);
        try
        {
            // Both PATCHes run together; if either throws, the catch puts back both pre-move
            // copies.
            var results = await Task.WhenAll(
                Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/rules/" + Uri.EscapeDataString(RuleModel.Str(a, "id")),
                    new JsonObject { ["sortOrder"] = Num(newA) }),
                Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/rules/" + Uri.EscapeDataString(RuleModel.Str(b, "id")),
                    new JsonObject { ["sortOrder"] = Num(newB) }));
            _moving = false;
            if (results[0] is JsonObject aj) Replace(aj);
            if (results[1] is JsonObject bj) Replace(bj);
        }
        catch (Exception e)
        {
            _moving = false;
            Replace(a); Replace(b);
            Ctx.Toast("The order wasn't changed. " + SettingsText.ErrorText(e), null, null, true);
        }
        finally { _moving = false; _rules.Render(); }
    }

    /// <summary>
    /// A sortOrder for the wire: whole numbers go out as integers.
    /// </summary>
    private static JsonNode Num(double v)
        => v == Math.Floor(v) && Math.Abs(v) < 9_223_372_036_854_775_807.0
            ? JsonValue.Create((long)v)!
            : JsonValue.Create(v)!;

    private async Task DeleteAsync(JsonObject r)
    {
        var name = RuleModel.Str(r, "name");
        var ok = await Ctx.ConfirmAsync($"Delete the rule “{name}”?",
            "New mail is no longer sorted by it. Mail it already sorted stays where it is.",
            confirm: "Delete rule", destructive: true);
        // Cancelling the confirmation leaves everything unchanged.
        if (!ok) return;
        var id = RuleModel.Str(r, "id");
        try
        {
            await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/rules/" + Uri.EscapeDataString(id));
            // The rule leaves the local list only after the DELETE has succeeded; there is no
            // optimistic removal.
            _rules.Update(l => l.Where(x => RuleModel.Str(x, "id") != id).ToList());
            Ctx.Toast($"The rule “{name}” was deleted.");
        }
        catch (Exception e) { Ctx.Toast(SettingsText.ErrorText(e), null, null, true); }
    }

    private void OpenEditor(JsonObject? rule)
    {
        // Uses 30 days when the settings are not loaded or lack custodyRetentionDays.
        var days = (int)(RuleModel.Num(_ruleSettings?["custodyRetentionDays"]) ?? 30);
        var page = new RuleEditorPage(Ctx, rule, days, saved =>
        {
            // A save made while the list is still unloaded shows up only on the next reload.
            if (_rules.Data is not null) Replace(saved);
        });
        // A new rule's screen is titled "New rule"; an existing one uses its name.
        Ctx.Push(rule is null ? "New rule" : RuleModel.Str(rule, "name"), page);
    }
}
