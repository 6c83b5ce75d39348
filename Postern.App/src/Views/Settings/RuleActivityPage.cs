/*
 * Builds a settings page listing what rules did to new mail, with a rule picker and outcome
 * toggles that narrow the server query. A Loader holds the fetched PagedList: FetchAsync reads a
 * page using the current filter fields, Render turns it into rows plus an older-entries button,
 * and UndoAsync patches single rows back into the loaded data. Each filter change bumps a
 * generation counter and reloads, so pages requested under earlier filters can be told apart. The
 * rule list behind the picker is fetched separately and again on each later showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// What rules did to new mail. Filterable by rule and by what happened; an
/// action that made a change can be undone, which is why it is offered.
/// </summary>
public sealed class RuleActivityPage : SettingsPage
{
    /// <summary>
    /// Fixed order used both for the toggles and for the query, so checking failed and then done
    /// still sends done,failed.
    /// </summary>
    private static readonly string[] Outcomes =
    [
        "done", "simulated", "skipped", "failed"
    ];

    private readonly Loader<PagedList> _load;
    private readonly ComboBox _rule;
    /// <summary>
    /// Picker order; picker index i from 1 maps to entry i-1, since index 0 is All rules.
    /// </summary>
    private readonly List<(string Id, string Name)> _rules = [];
    private readonly HashSet<string> _outcomes = [];
    private string _ruleId = "";
    /// <summary>
    /// Bumped by each filter change; Render captures it so loading older entries can tell whether
    /// the filters changed after that page was drawn.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Lets OnShown skip its first call, since the constructor already starts both loads.
    /// </summary>
    private bool _shownOnce;
    /// <summary>
    /// Set while LoadRulesAsync rewrites the picker items, so SelectionChanged ignores those
    /// changes.
    /// </summary>
    private bool _rebuilding;

    public RuleActivityPage(SettingsContext ctx) : base(ctx)
    {
        var page = NewPage("Rule activity",
            "What your rules did to new mail, newest first. "
            + "Rules in Test show what they would have done.");
        var list = SettingsUi.Section(page.Body, id: "activity-list");

        _rule = new ComboBox { MinWidth = 200 };
        _rule.Items.Add("All rules");
        _rule.SelectedIndex = 0;
        AutomationProperties.SetName(_rule, "Rule");
        AutomationProperties.SetAutomationId(_rule, "activity-rule");
        _rule.SelectionChanged += (_, _) =>
        {
            if (_rebuilding) return;
            // Index 0 or any index outside _rules, such as -1, means all rules; a selection that
            // maps to the current id does not reload.
            var id = _rule.SelectedIndex <= 0 || _rule.SelectedIndex > _rules.Count
                ? "" : _rules[_rule.SelectedIndex - 1].Id;
            if (id == _ruleId) return;
            _ruleId = id;
            FiltersChanged();
        };
        var outcomes = SettingsUi.HStack(6);
        AutomationProperties.SetName(outcomes, "Show");
        foreach (var o in Outcomes)
        {
            var label = RuleModel.OutcomeLabel(o);
            var toggle = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = label,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 5)
            };
            AutomationProperties.SetName(toggle, label);
            AutomationProperties.SetAutomationId(toggle, "activity-outcome-" + o);
            toggle.Click += (_, _) =>
            {
                if (toggle.IsChecked == true) _outcomes.Add(o); else _outcomes.Remove(o);
                FiltersChanged();
            };
            outcomes.Children.Add(toggle);
        }
        var filters = SettingsUi.HStack(16, _rule, outcomes);
        filters.Margin = new Thickness(0, 0, 0, 8);
        list.Children.Add(filters);

        // This fetch always asks for the first page; older pages are fetched with a cursor through
        // RulePagesKit.LoadMoreAsync.
        _load = new Loader<PagedList>(ctx, "the rule activity",
            () => FetchAsync(null), Render, noun: "the activity log");
        list.Children.Add(_load.View);
        _load.Reload();
        _ = LoadRulesAsync();
    }

    public override void OnShown()
    {
        if (!_shownOnce) { _shownOnce = true; return; }
        _ = LoadRulesAsync();
        _load.Reload();
    }

    private void FiltersChanged()
    {
        _gen++;
        _load.Reload();
    }

    private async Task<PagedList> FetchAsync(string? cursor)
    {
        var q = RulePagesKit.Query(
            ("ruleId", _ruleId),
            ("outcome", _outcomes.Count > 0 ? string.Join(",", Outcomes.Where(_outcomes.Contains)) : null),
            ("cursor", cursor),
            ("limit", "50"));
        return RulePagesKit.ToPage(await Ctx.Api.GetJsonAsync("/api/v1/rules/activity" + q));
    }

    /// <summary>
    /// The rule list feeds the filter, so it is kept fresh too.
    /// </summary>
    private async Task LoadRulesAsync()
    {
        try
        {
            var json = await Ctx.Api.GetJsonAsync("/api/v1/rules");
            // Sorted by sortOrder, with a missing value taken as 0, and ties kept in server order
            // through the original index; orders 2, missing, 1 give missing, then 1, then 2.
            List<(string Id, string Name)> fresh = [.. RuleModel.ObjList(json?["rules"])
                .Select((x, i) => (Id: RuleModel.Str(x, "id"),
                    Name: RuleModel.Str(x, "name"),
                    Order: RuleModel.Num(x["sortOrder"]) ?? 0, At: i))
                .OrderBy(x => x.Order).ThenBy(x => x.At)
                .Select(x => (x.Id, x.Name))];
            // An unchanged list leaves the picker and its selection untouched.
            if (fresh.SequenceEqual(_rules)) return;

            _rules.Clear();
            _rules.AddRange(fresh);
            var keep = _ruleId;
            _rebuilding = true;
            while (_rule.Items.Count > 1) _rule.Items.RemoveAt(1);
            foreach (var (_, name) in _rules) _rule.Items.Add(name);
            // The kept rule is found by id, so a rename or reorder keeps the same filter.
            var keptAt = _rules.FindIndex(x => x.Id == keep);
            // Setting index 0 here raises no filter change because _rebuilding is still set; the
            // lost-rule case below resets the filter itself.
            _rule.SelectedIndex = keptAt < 0 ? 0 : keptAt + 1;
            _rebuilding = false;
            if (keptAt < 0 && keep.Length > 0)
            {
                // The rule behind this filter is gone; show everything.
                _ruleId = "";
                FiltersChanged();
            }
        }
        catch { _rebuilding = false; }
    }

    private UIElement Render(PagedList d)
    {
        // Any active filter picks the no-match message instead of the first-use one.
        var filtered = _ruleId.Length > 0 || _outcomes.Count > 0;
        if (d.Items.Count == 0)
            return SettingsUi.Empty(
                filtered ? "Nothing matches these filters." : "Nothing yet. When a rule acts on new mail, it shows up here.",
                Glyphs.History);

        var stack = new StackPanel { Spacing = 4 };
        AutomationProperties.SetName(stack, "Rule activity");
        foreach (var item in d.Items) stack.Children.Add(Row(item));

        // Captured per render; the older-entries request is accepted only while _gen still equals
        // this value.
        var gen = _gen;
        if (RulePagesKit.ShowOlder(d,
            () => RulePagesKit.LoadMoreAsync(Ctx, _load, FetchAsync,
                () => gen == _gen), "activity-more") is { } more)
            stack.Children.Add(more);
        return stack;
    }

    private UIElement Row(JsonObject a)
    {
        var id = RuleModel.Str(a, "id");
        var summary = RuleModel.Str(a, "summary");
        var outcome = RuleModel.Str(a, "outcome");
        var undone = RuleModel.Str(a, "undoneAt");

        var header = RulePagesKit.HeaderLine(summary,
            SettingsUi.Badge(RuleModel.OutcomeLabel(outcome), outcome switch
            {
                "done" => Tone.Success,
                "failed" => Tone.Danger,
                "simulated" => Tone.Accent,
                _ => Tone.Neutral
            }),
            RuleModel.Str(a, "mode") == "test" && outcome != "simulated"
                ? SettingsUi.Badge("Test", Tone.Neutral) : null);

        var detail = new StackPanel { Spacing = 2 };
        detail.Children.Add(SettingsUi.Caption(RulePagesKit.Subject(a)));
        detail.Children.Add(SettingsUi.Caption(
            "from " + RuleModel.Str(a, "from") + " · " + RuleModel.Str(a, "ruleName")));
        var info = RuleModel.Str(a, "detail");
        if (info != null && info.Length > 0)
            detail.Children.Add(RulePagesKit.Detail(info, outcome == "failed"));
        if (undone.Length > 0)
            detail.Children.Add(SettingsUi.Caption("Undone " + SettingsText.InSentence(RulePagesKit.ListDate(a["undoneAt"]))));

        var when = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        when.Children.Add(RulePagesKit.Time(a["createdAt"]));
        // Undo appears only for undoable entries not yet undone; undone rows are dimmed instead.
        if (RuleModel.Bool(a, "undoable") && undone.Length == 0)
        {
            var actions = SettingsUi.AsyncButton("Undo", () => UndoAsync(a),
                kind: ButtonKind.Standard, glyph: Glyphs.Undo, id: "activity-undo-" + id);
            AutomationProperties.SetName(actions, "Undo: " + summary);
            when.Children.Add(actions);
        }

        var row = RulePagesKit.Row(header, detail, when, "activity-row-" + id, summary);
        if (undone.Length > 0) row.Opacity = 0.7;
        return row;
    }

    private async Task UndoAsync(JsonObject a)
    {
        var id = RuleModel.Str(a, "id");
        try
        {
            var json = await Ctx.Api.SendJsonAsync(HttpMethod.Post,
                "/api/v1/rules/activity/" + RulePagesKit.Enc(id) + "/undo", null);
            // Replace swaps in the server's copy by id at the same position, so the row is redrawn
            // from it; the toast shows even when the reply is not an object.
            if (json is JsonObject o) _load.Update(d => d.Replace(o));
            Ctx.Toast("Undone: " + RuleModel.Str(a, "summary"));
        }
        catch (Exception ex)
        {
            var (message, gone) = SettingsText.UndoFailure(ex);
            if (gone)
                // The stored action has nothing to go back to; stop offering it.
                _load.Update(d =>
                {
                    // Marking a clone not undoable makes the redraw drop the Undo button while a,
                    // still held by the current page, stays unchanged.
                    var copy = (JsonObject)a.DeepClone();
                    copy["undoable"] = false;
                    return d.Replace(copy);
                });
            Ctx.Toast(message, error: true);
        }
    }
}
