/*
 * Edits one mail rule as a mutable RuleDraft (_d), validates it, saves it to the Hub's rules API
 * and previews it against recent mail. Every control writes straight into the draft and then calls
 * Changed, which drops stale server errors, rebuilds the merged error map in RefreshView, runs
 * every registered refresher so controls redraw from the draft, and re-arms the debounced test.
 * Condition and step rows are rebuilt wholesale when added, removed, moved or re-kinded. Each row
 * registers a Validate callback in _rowRefreshers, so rows are cleared together with their
 * callbacks. _refreshing stops the Checked and TextChanged events that refreshers cause from
 * feeding back into Changed. Saving posts or patches, optionally applies the rule, reports back
 * through _onSaved, then pops the page.
 */
namespace Postern.App.Views.Settings;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Models;
using Postern.Core.Settings;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Control = Microsoft.UI.Xaml.Controls.Control;
using RadioButton = Microsoft.UI.Xaml.Controls.RadioButton;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

/// <summary>
/// Add or edit one rule. "When" and "Except when" are the same builder: any
/// number of conditions, one line each, all or any to match. "Then" is the
/// steps to run, in order. The search under "Advanced" is for anything the
/// conditions don't cover.
///
/// Building the request is RuleModel.InputFromDraft's job; this page only
/// edits the draft, shows what's wrong with it, and tries it on recent mail
/// without changing anything.
/// </summary>
public sealed class RuleEditorPage : SettingsPage
{
    /// <summary>
    /// Shared by regex value boxes and the header name box, so patterns and header names read in a
    /// fixed-width face.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Cascadia Mono, Consolas");

    // Each error label carries the control it points at. Enter and "show me"
    // have to focus an ephemeral Control, so the label has to carry a
    // reference, not a key the focus logic would have to search for again.
    private sealed record ErrorMark(Control? Focus);

    /// <summary>
    /// Used only for the wording under "Delete for good" about how long the Hub keeps a copy.
    /// </summary>
    private readonly int _retentionDays;
    /// <summary>
    /// Receives the object the server returned, or the request itself when the reply isn't an
    /// object. It is called before any apply request.
    /// </summary>
    private readonly Action<JsonObject> _onSaved;
    /// <summary>
    /// The single source of truth for the form: Snapshot, Problems, the test request and every
    /// refresher read it.
    /// </summary>
    private readonly RuleDraft _d;
    /// <summary>
    /// Null means a new rule. It is set to the saved object right after the first save succeeds. If
    /// the apply call that follows then fails, a second Save patches the rule just created instead
    /// of posting a duplicate.
    /// </summary>
    private JsonObject? _rule;
    /// <summary>
    /// JSON of the request as it stood on open or after the last successful save; Dirty compares
    /// against it.
    /// </summary>
    private string _initial;
    /// <summary>
    /// Client-side problems stay hidden until the first Save attempt. After that they are
    /// recomputed on every change.
    /// </summary>
    private bool _tried;
    /// <summary>
    /// Blocks a second save while one is running, and makes CanLeaveAsync refuse to leave mid-save.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// True only while RefreshView runs. Handlers that fire because a refresher set IsChecked or
    /// Text see it and return without calling Changed again.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Assigned in BuildThenSection; RebuildThen refills it.
    /// </summary>
    private StackPanel _thenList = null!;
    /// <summary>
    /// Assigned in BuildTestPanel, which the constructor calls before the panel is added to
    /// _layout.
    /// </summary>
    private Border _testPanel = null!;
    /// <summary>
    /// Created on first use, one-shot: its Tick stops it before running the test.
    /// </summary>
    private DispatcherTimer? _testTimer;
    /// <summary>
    /// Belongs to the latest test request only; StopTest cancels it, and a reply arriving
    /// afterwards is dropped.
    /// </summary>
    private CancellationTokenSource? _testCts;
    /// <summary>
    /// JSON of the last scheduled test request, or null when the draft isn't testable. RunTestAsync
    /// sends whatever is here when the timer fires.
    /// </summary>
    private string? _lastRequest;
    /// <summary>
    /// False until the first ScheduleTest. That first call must go through even when its null
    /// request equals the initial null _lastRequest, so that the untestable hint is rendered.
    /// </summary>
    private bool _testScheduled;
    /// <summary>
    /// Last successful test reply. It is kept while a new test is pending, so old results stay on
    /// screen with the ring spinning.
    /// </summary>
    private JsonObject? _result;
    /// <summary>
    /// Shown instead of any result when set; cleared by a successful test or when the draft becomes
    /// untestable.
    /// </summary>
    private string? _testError;
    /// <summary>
    /// Drives the progress ring; set when a test is armed and cleared only by the run that wasn't
    /// cancelled.
    /// </summary>
    private bool _testBusy;
    /// <summary>
    /// Toggled by the link under the results; switches between matched messages only and every
    /// scanned sample.
    /// </summary>
    private bool _showAll;

    /// <summary>
    /// Holds every form section in the order they are built; FocusFirstError walks it to find the
    /// topmost error.
    /// </summary>
    private readonly StackPanel _form = new() { Spacing = 24 };
    private readonly Grid _layout = new() { ColumnSpacing = 24, RowSpacing = 24 };
    private readonly StackPanel _testBody = new() { Spacing = 8 };
    /// <summary>
    /// Visible from the moment a test is armed, including the 450 ms wait, not just during the
    /// request.
    /// </summary>
    private readonly ProgressRing _testRing = new() { Width = 14, Height = 14, IsActive = true, Visibility = Visibility.Collapsed };

    public RuleEditorPage(SettingsContext ctx, JsonObject? rule, int retentionDays, Action<JsonObject> onSaved) : base(ctx)
    {
        _rule = rule;
        _retentionDays = retentionDays;
        _onSaved = onSaved;
        // The draft is built from the stored rule, or from defaults when rule is null.
        _d = RuleModel.FromRule(rule);
        // Taken before any control exists, so "dirty" means "differs from the freshly loaded
        // draft".
        _initial = Snapshot();
        var page = NewPage(rule is null ? "New rule" : "Edit rule", "Rules run on your Hub for every new message, even when all your devices are off.");
        // The buttons appear twice, top and bottom. SaveButtons adds each set to _busyButtons, so
        // SetBusy disables all six.
        foreach (var b in SaveButtons("top"))
            page.Actions.Children.Add(b);
        // BuildForm must run first: it fills _form and registers the refreshers that RefreshView
        // calls at the end of the constructor.
        BuildForm(rule);
        BuildTestPanel();
        // Column 1 (Auto) holds the test panel only when wide, and row 1 holds it only when
        // narrow; Arrange picks which.
        _layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _layout.Children.Add(_form);
        _layout.Children.Add(_testPanel);
        // Re-lays out on every resize; the 860 threshold lives in Arrange.
        _layout.SizeChanged += (_, e) => Arrange(e.NewSize.Width);
        // Starts in the narrow layout until the first SizeChanged reports a real width.
        Arrange(0);
        page.Add(_layout);
        var bottom = SettingsUi.HStack(8, SaveButtons("bottom"));
        bottom.HorizontalAlignment = HorizontalAlignment.Right;
        page.Add(bottom);
        // Installs the unsaved-changes guard; SaveAsync clears it before popping after a
        // successful save.
        Ctx.CanLeave = CanLeaveAsync;
        // Stops a pending timer and cancels an in-flight test request once the page leaves the
        // tree.
        Unloaded += (_, _) => StopTest();
        // First refresh syncs every control to the draft. _tried is still false, so no client
        // errors show yet.
        RefreshView();
        // Starts a test at once for an existing rule that is already testable; otherwise the hint
        // is rendered.
        ScheduleTest();
    }

    /// <summary>Side by side when there's room, the test panel under the form when there isn't.</summary>
    private void Arrange(double width)
    {
        // For example, 900 puts the panel in column 1, row 0 at 320 wide, while 600 stacks it
        // under the form at natural width. Spacing is dropped then because the empty Auto column
        // would otherwise leave a 24-pixel gap.
        var wide = width >= 860;
        Grid.SetColumn(_testPanel, wide ? 1 : 0);
        Grid.SetRow(_testPanel, wide ? 0 : 1);
        _testPanel.Width = wide ? 320 : double.NaN;
        _layout.ColumnSpacing = wide ? 24 : 0;
        _testPanel.VerticalAlignment = VerticalAlignment.Top;
    }

    /// <summary>
    /// The where suffix keeps automation ids unique between the top and bottom copies.
    /// </summary>
    private UIElement[] SaveButtons(string where)
    {
        var cancel = SettingsUi.Button("Cancel", () => Ctx.Pop(), ButtonKind.Standard, null, "rule-cancel-" + where);
        var saveApply = SettingsUi.AsyncButton("Save and apply to mail I already have", () => SaveAsync(true), ButtonKind.Standard, null, "rule-save-apply-" + where);
        var save = SettingsUi.AsyncButton("Save", () => SaveAsync(false), ButtonKind.Accent, null, "rule-save-" + where);
        // Cancel is included, so it is also disabled while a save runs.
        _busyButtons.AddRange([cancel, saveApply, save]);
        return [cancel, saveApply, save];
    }

    /// <summary>
    /// Compares what Save would send, not the draft objects themselves, so dirtiness follows the
    /// request.
    /// </summary>
    private string Snapshot() => RuleModel.InputFromDraft(_d).ToJsonString();

    private bool Dirty => Snapshot() != _initial;

    /// <summary>
    /// Refuses while a save is running, leaves freely when nothing changed, and otherwise asks.
    /// Only "Discard" lets the page go.
    /// </summary>
    private async Task<bool> CanLeaveAsync()
    {
        if (_saving) return false;
        if (!Dirty) return true;
        return await Ctx.ConfirmAsync("Discard your changes?", "The changes to this rule aren't saved yet.", "Discard", true, "Keep editing");
    }

    private void Changed()
    {
        // Ignores changes raised by refreshers writing values back into controls during
        // RefreshView.
        if (_refreshing) return;
        // Server field errors describe the request as it was when saved, so any edit clears them.
        _server = [];
        RefreshView();
        // ScheduleTest itself skips the work when the test request is unchanged, for example after
        // an edit that doesn't affect it.
        ScheduleTest();
    }

    /// <summary>Recomputes the errors, then lets every control and row show its own.</summary>
    private void RefreshView()
    {
        // Set for the whole pass so control events raised by the refreshers below don't recurse
        // into Changed.
        _refreshing = true;
        try
        {
            // Client problems appear only after a save attempt. Test and server field errors are
            // merged in regardless, later entries overwriting earlier ones: if Problems and the
            // server both report "query", the server's message wins.
            Dictionary<string, string> errors = _tried ? RuleModel.Problems(_d) : new Dictionary<string, string>();
            foreach (var (key, message) in _test) errors[key] = message;
            foreach (var (key, message) in _server) errors[key] = message;
            _errors = errors;
            // Page-wide refreshers run before the per-row Validate callbacks of the conditions,
            // exceptions and then buckets.
            foreach (var r in _refreshers) r();
            foreach (var list in _rowRefreshers.Values)
                foreach (var r in list) r();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Null when the key has no error, which SetError and the form InfoBar treat as "nothing to
    /// show".
    /// </summary>
    private string? Err(string key) => _errors.GetValueOrDefault(key);

    private void SetBusy(bool busy)
    {
        foreach (var b in _busyButtons) b.IsEnabled = !busy;
    }

    /// <summary>
    /// Validates, then saves; with apply true it also runs the rule over existing mail. It leaves
    /// the page only on full success.
    /// </summary>
    private async Task SaveAsync(bool apply)
    {
        if (_saving) return;
        // Unlocks client validation for the rest of the page's life, including later edits.
        _tried = true;
        // Only client problems block saving; stale test or server errors don't.
        if (RuleModel.Problems(_d).Count > 0)
        {
            RefreshView();
            FocusFirstError();
            return;
        }
        _saving = true;
        SetBusy(true);
        try
        {
            // Built fresh from the draft, so the request matches what Snapshot will report
            // afterwards.
            var input = RuleModel.InputFromDraft(_d);
            JsonObject saved;
            if (_rule is not null)
            {
                // Existing rules are patched by id. If the reply isn't an object, a copy of the
                // input with the id added stands in for it.
                var id = RuleModel.Str(_rule, "id");
                saved = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/rules/" + Uri.EscapeDataString(id), input, default) as JsonObject
                    ?? With(input, "id", id);
            }
            else
            {
                // New rules get their id on the client before the POST; if the reply isn't an
                // object the input itself, id included, stands in.
                input["id"] = ClientIds.New("rule");
                saved = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/rules", input, default) as JsonObject ?? input;
            }
            // Recorded before apply, so the rule counts as saved and clean even if the apply
            // request then fails.
            _rule = saved;
            _initial = Snapshot();
            _onSaved(saved);
            if (apply)
            {
                // Uses the id from the saved object, so apply targets the rule just saved whether
                // it was posted or patched.
                var result = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/rules/" + Uri.EscapeDataString(RuleModel.Str(saved, "id")) + "/apply", null, default);
                // The count defaults to 0 when the reply has no number.
                var n = (long)(RuleModel.Num(result?["matched"]) ?? 0);
                // A rule in Test mode only simulates: the toast says nothing changed and gives the
                // would-match count.
                if (RuleModel.Bool(result, "simulated", false))
                    Ctx.Toast(SettingsText.Plural(n,
                        "Rule saved. It's in Test, so nothing was changed: {n} conversation you already have matches.",
                        "Rule saved. It's in Test, so nothing was changed: {n} conversations you already have match."), null, null, false);
                else
                    Ctx.Toast(SettingsText.Plural(n,
                        "Rule saved and applied to {n} conversation you already have.",
                        "Rule saved and applied to {n} conversations you already have."), null, null, false);
            }
            else Ctx.Saved("Rule saved");
            // Cleared before popping because CanLeaveAsync refuses while _saving is true; CanLeave
            // is dropped for the same reason.
            _saving = false;
            StopTest();
            Ctx.CanLeave = null;
            Ctx.Pop();
        }
        catch (Exception ex)
        {
            // A field-level rejection is mapped from the server's path to a draft key. It stays in
            // _server until the next edit clears it.
            if (SettingsText.ParseFieldError(ex) is { } fe)
            {
                _server = new() { [RuleModel.FieldKeyForPath(_d, fe.Item1)] = fe.Item2 };
                RefreshView();
                Ctx.Toast("The rule wasn't saved. Check the marked field.", null, null, true);
                FocusFirstError();
                return;
            }
            // Any other failure only raises a toast; the page and draft stay as they were, so the
            // user can retry.
            Ctx.Toast("The rule wasn't saved. " + SettingsText.ErrorText(ex, null), null, null, true);
        }
        finally
        {
            // Runs on every path, including after a successful pop, so the buttons never stay
            // disabled.
            _saving = false;
            SetBusy(false);
        }
    }

    private static JsonObject With(JsonObject o, string key, string value)
    {
        // Deep-cloned so the request object sent to the server is left unchanged.
        var copy = (JsonObject)o.DeepClone();
        copy[key] = value;
        return copy;
    }

    /// <summary>Scrolls to the first visible error and focuses the field it points at.</summary>
    private void FocusFirstError()
    {
        // Queued so it runs after the current call chain, including the RefreshView just done, has
        // finished.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            // Walk is depth-first in document order, so this is the topmost visible error label in
            // the form.
            var label = Walk(_form).OfType<TextBlock>()
                .FirstOrDefault(t => t.Tag is ErrorMark && t.Visibility == Visibility.Visible);
            if (label is null) return;
            label.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.5, AnimationDesired = true });
            // The label is still scrolled to when its target is disabled or missing; only the
            // focus is skipped.
            if (label.Tag is ErrorMark { Focus: { IsEnabled: true } focus })
                _ = focus.Focus(FocusState.Programmatic);
        });
    }

    /// <summary>Every element in the tree, input first. Error labels sit after
    /// their input in document order, so this finds a control's label.</summary>
    private static IEnumerable<UIElement> Walk(UIElement e)
    {
        // Each element is yielded before its children.
        yield return e;
        // Only these containers are entered. The Expander arm comes before ContentControl, and a
        // collapsed Expander's content is still walked, so an error under "Advanced" is found.
        IEnumerable<UIElement> children = e switch
        {
            Panel p => p.Children,
            Border { Child: { } c } => [c],
            Expander { Content: UIElement c } => [c],
            ContentControl { Content: UIElement c } => [c],
            _ => [],
        };
        // Recursion depth follows tree depth.
        foreach (var child in children)
            foreach (var element in Walk(child)) yield return element;
    }

    // The empty label that shows nothing when a field is fine is the standard
    // settings pattern; the focus target rides along in its tag.
    private static TextBlock ErrLabel(Control? focus, string? id = null)
    {
        // The ErrorMark tag is how FocusFirstError tells error labels from other text, and it
        // carries where focus should land.
        var t = SettingsUi.FieldError(null, id);
        t.Tag = new ErrorMark(focus);
        return t;
    }

    // ---------- form ----------

    // The conditions list is rebuilt in place when a row is added or removed,
    // so these pick them out by the bucket path instead of holding on to any
    // one control.
    private readonly Dictionary<string, StackPanel?> _conditionLists = [];

    /// <summary>
    /// Replaced, never mutated, by SaveAsync; Changed resets it.
    /// </summary>
    private Dictionary<string, string> _server = [];
    /// <summary>
    /// Field errors from the last test request; replaced by RunTestAsync and cleared on its next
    /// success.
    /// </summary>
    private Dictionary<string, string> _test = [];
    /// <summary>
    /// The merged map every refresher and Validate reads; rebuilt only in RefreshView.
    /// </summary>
    private Dictionary<string, string> _errors = [];
    /// <summary>
    /// Page-wide refreshers; the form is built once, so this list only grows during construction.
    /// </summary>
    private readonly List<Action> _refreshers = [];
    /// <summary>
    /// Row Validate callbacks per bucket. Each bucket is cleared whenever its rows are rebuilt, so
    /// removed rows stop being refreshed.
    /// </summary>
    private readonly Dictionary<string, List<Action>> _rowRefreshers = new()
    {
        ["conditions"] = [],
        ["exceptions"] = [],
        ["then"] = [],
    };
    /// <summary>
    /// Every Save and Cancel button from both copies; SetBusy toggles them together.
    /// </summary>
    private readonly List<Button> _busyButtons = [];

    /// <summary>
    /// Builds the sections top to bottom; each control writes to the draft and registers a
    /// refresher that redraws it from the draft.
    /// </summary>
    private void BuildForm(JsonObject? rule)
    {
        var name = new TextBox { Text = _d.Name, PlaceholderText = "For example: Receipts, tag and archive", HorizontalAlignment = HorizontalAlignment.Stretch };
        SettingsUi.WithId(name, "rule-name", "Name");
        // Every keystroke updates the draft name and re-runs validation and the test check.
        name.TextChanged += (_, _) => { _d.Name = name.Text; Changed(); };
        // Enter in the name box saves without applying to existing mail.
        SettingsUi.OnEnter(name, () => _ = SaveAsync(false));
        // Only a new rule grabs focus on load; an edited one leaves focus alone.
        if (rule is null)
            name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);
        var nameErr = ErrLabel(name, "rule-name-error");
        _refreshers.Add(() => SettingsUi.SetError(nameErr, Err("name")));
        var section = SettingsUi.Section(_form, null, null, false, null);
        section.Children.Add(SettingsUi.Card("Name", null, SettingsUi.VStack(4, name, nameErr), null, "rule-name-card", true, false));

        // A fresh group name per page instance keeps these two radios from grouping with any other
        // radios using a fixed name.
        var group = "rule-mode-" + Guid.NewGuid().ToString("N");
        var live = new RadioButton { Content = "Live", GroupName = group, MinWidth = 0 };
        var test = new RadioButton { Content = "Test", GroupName = group, MinWidth = 0 };
        SettingsUi.WithId(live, "rule-mode-live");
        SettingsUi.WithId(test, "rule-mode-test");

        void SetMode(string mode)
        {
            // Ignores Checked events raised by the refresher and clicks on the mode already
            // selected.
            if (_refreshing || _d.Mode == mode) return;
            _d.Mode = mode;
            // Marks the mode as chosen on this page.
            _d.ModeTouched = true;
            Changed();
        }
        live.Checked += (_, _) => SetMode("live");
        test.Checked += (_, _) => SetMode("test");

        var modeHint = SettingsUi.Caption("");
        var sendTest = SettingsUi.Info(null, "This rule sends mail, so it starts in Test. Check the activity log for a few days, then switch it to Live.", InfoBarSeverity.Informational, false, "rule-mode-callout", null);
        var sendLive = SettingsUi.Info(null, "This rule sends mail as soon as you save it.", InfoBarSeverity.Warning, false, "rule-mode-warning", null);
        // Keeps the radios, hint and callouts in line with the draft. Only one callout shows, and
        // only when the rule has a sending step.
        _refreshers.Add(() =>
        {
            live.IsChecked = _d.Mode == "live";
            test.IsChecked = _d.Mode == "test";
            modeHint.Text = _d.Mode == "live"
                ? "Steps run on new mail."
                : "Nothing is changed or sent. Each step is written to the activity log as simulated.";
            var sends = RuleModel.HasSendingStep(_d);
            sendTest.Visibility = sends && _d.Mode == "test" ? Visibility.Visible : Visibility.Collapsed;
            sendLive.Visibility = sends && _d.Mode == "live" ? Visibility.Visible : Visibility.Collapsed;
        });
        var modes = SettingsUi.HStack(16, live, test);
        AutomationPropertiesName(modes, "Mode");
        section.Children.Add(SettingsUi.Card("Mode", modeHint, SettingsUi.VStack(8, modes, sendTest, sendLive), null, "rule-mode-card", true, false));
        section.Children.Add(MailboxesCard());

        // The choice writes the draft's match mode, "all" or "any".
        var match = SettingsUi.Choice((IReadOnlyList<(string, string)>)[("all", "all of these match"), ("any", "any of these matches")],
            _d.Match, v => { _d.Match = v; Changed(); }, "Which conditions must match", "rule-match", 180);
        // Hidden with zero or one condition, where all and any give the same result.
        _refreshers.Add(() => match.Visibility = _d.Conditions.Count > 1 ? Visibility.Visible : Visibility.Collapsed);
        BuildConditionSection("conditions", "When", match, "Condition", "Add a condition");

        // Exceptions have no all/any switch; this caption is shown once there is at least one
        // exception.
        var anyHint = SettingsUi.Caption("any of these matches");
        _refreshers.Add(() => anyHint.Visibility = _d.Exceptions.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
        BuildConditionSection("exceptions", "Except when", anyHint, "Exception", "Add an exception");

        // Spell check is off and the font is fixed-width because the text is search syntax, not
        // prose.
        var query = new TextBox
        {
            Text = _d.Query,
            PlaceholderText = "from:@acme.com OR subject:invoice",
            FontFamily = new("Cascadia Mono, Consolas"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsSpellCheckEnabled = false,
        };
        SettingsUi.WithId(query, "rule-query", "Search");
        // Edits flow into the draft like the name box; Enter saves without apply.
        query.TextChanged += (_, _) => { _d.Query = query.Text; Changed(); };
        SettingsUi.OnEnter(query, () => _ = SaveAsync(false));
        var queryErr = ErrLabel(query, "rule-query-error");
        _refreshers.Add(() => SettingsUi.SetError(queryErr, Err("query")));
        // Opens on load only for an existing rule whose stored query is not blank.
        var adv = new Expander
        {
            Header = "Advanced: match with a search",
            IsExpanded = rule is not null && RuleModel.Str(rule, "query").Trim().Length > 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = SettingsUi.VStack(6,
                SettingsUi.Text("Search", "BodyStrongTextBlockStyle", true),
                query,
                SettingsUi.Caption("Written like a search: from:, to:, subject:, has:attachment, list:, -word, OR. When set, mail must match the search and the conditions above."),
                queryErr),
        };
        SettingsUi.WithId(adv, "rule-advanced");
        // Only ever opens the expander, so a query error is visible; it never closes it behind the
        // user.
        _refreshers.Add(() =>
        {
            if (Err("query") is not null) adv.IsExpanded = true;
        });
        _form.Children.Add(adv);

        BuildThenSection();

        // Shows errors reported under the "form" key, which belong to no single field.
        var formErr = SettingsUi.Info("The rule wasn't saved.", "", InfoBarSeverity.Error, false, "rule-form-error", null);
        _refreshers.Add(() =>
        {
            var m = Err("form");
            formErr.Message = m ?? "";
            formErr.Visibility = m is null ? Visibility.Collapsed : Visibility.Visible;
        });
        _form.Children.Add(formErr);
    }

    private static void AutomationPropertiesName(UIElement e, string name) =>
        AutomationProperties.SetName(e, name);

    /// <summary>"All" is an empty list; ticking a mailbox narrows the rule to it.</summary>
    private Border MailboxesCard()
    {
        // The "All" box and per-mailbox boxes share one list; the refresher decides their checked
        // states from MailboxIds.
        var list = new StackPanel { Spacing = 2 };
        var all = new CheckBox { Content = "All" };
        SettingsUi.WithId(all, "rule-mailboxes-all", "All mailboxes");
        list.Children.Add(all);
        var boxes = new List<(string Id, CheckBox Box)>();
        foreach (var mb in Ctx.State.Mailboxes)
        {
            var cb = new CheckBox
            {
                Content = SettingsUi.HStack(8, SettingsUi.Dot(mb.Color, 10), new TextBlock { Text = mb.Email }),
            };
            SettingsUi.WithId(cb, "rule-mailbox-" + mb.Id, mb.Email);
            var id = mb.Id;
            // Click, not Checked, so the refresher setting IsChecked never writes back into the
            // draft.
            cb.Click += (_, _) =>
            {
                if (cb.IsChecked == true)
                {
                    // Guards against a duplicate id if the list already holds it.
                    if (!_d.MailboxIds.Contains(id)) _d.MailboxIds.Add(id);
                }
                else _d.MailboxIds.Remove(id);
                Changed();
            };
            boxes.Add((id, cb));
            list.Children.Add(cb);
        }
        // Clicking "All" always empties the list. If it was ticked, the click unticks it, and the
        // refresher ticks it straight back.
        all.Click += (_, _) =>
        {
            _d.MailboxIds.Clear();
            Changed();
        };
        // Ticking Work then unticking it leaves MailboxIds empty, so "All" shows ticked again.
        _refreshers.Add(() =>
        {
            all.IsChecked = _d.MailboxIds.Count == 0;
            foreach (var (id, box) in boxes)
                box.IsChecked = _d.MailboxIds.Contains(id);
        });
        return SettingsUi.Card("In mailboxes", null, list, null, "rule-mailboxes-card", true, false);
    }

    /// <summary>A section title with an optional control on its right; returns the body to fill.</summary>
    private StackPanel SectionHead(string title, UIElement? right, string id)
    {
        // The section is appended to _form at once, so the order of SectionHead calls is the order
        // on screen.
        var outer = new StackPanel { Spacing = 4 };
        var head = new Grid { ColumnSpacing = 12, Margin = new(1, 0, 0, 4), MinHeight = 32 };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var text = new TextBlock { Text = title, Style = SettingsUi.StyleRes("BodyStrongTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level2);
        head.Children.Add(text);
        // A right-hand element that isn't a FrameworkElement is left out.
        if (right is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, 1);
            head.Children.Add(fe);
        }
        outer.Children.Add(head);
        var body = new StackPanel { Spacing = 4 };
        SettingsUi.WithId(body, id);
        outer.Children.Add(body);
        _form.Children.Add(outer);
        return body;
    }

    /// <summary>
    /// Section-level errors have no field to focus, so the mark carries no target.
    /// </summary>
    private TextBlock SectionError(string key, string id)
    {
        var t = ErrLabel(null, id);
        _refreshers.Add(() => SettingsUi.SetError(t, Err(key)));
        return t;
    }

    private static Border RowCard(UIElement child)
    {
        var b = SettingsUi.CardBorder(child, new Thickness(12, 10, 12, 10));
        // Clears the card's minimum height so short rows stay compact.
        b.MinHeight = 0;
        return b;
    }

    /// <summary>
    /// Switches a row's border between the critical and default card stroke.
    /// </summary>
    private static void MarkInvalid(Border row, bool invalid) =>
        row.BorderBrush = invalid ? SettingsUi.Res("SystemFillColorCriticalBrush") : SettingsUi.Res("CardStrokeColorDefaultBrush");

    /// <summary>
    /// Any path other than "conditions" means the exceptions list.
    /// </summary>
    private List<ConditionItem> ListOf(string path) =>
        path == "conditions" ? _d.Conditions : _d.Exceptions;

    /// <summary>
    /// A "When" / "Except when" section: the same row list under both, named
    /// for its bucket.
    /// </summary>
    private void BuildConditionSection(string path, string title, UIElement right, string rowLabel, string addLabel)
    {
        // The bucket path doubles as the error key and automation id stem, such as
        // "rule-exceptions".
        var c = SectionHead(title, right, "rule-" + path);
        var panel = new StackPanel { Spacing = 4 };
        _conditionLists[path] = panel;
        c.Children.Add(panel);

        var add = SettingsUi.Button(addLabel, () =>
        {
            // A new row starts as an address condition with a fresh key, and focus goes to its
            // kind picker after the rebuild.
            var item = new ConditionItem(RuleModel.NewKey(), RuleModel.DefaultCondition("address"));
            ListOf(path).Add(item);
            RebuildConditions(path, rowLabel, item.Key);
            Changed();
        }, kind: ButtonKind.Subtle, glyph: Glyphs.Add, id: "rule-" + path + "-add");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        // Adding is disabled at 20 rows per bucket.
        _refreshers.Add(() => add.IsEnabled = ListOf(path).Count < 20);
        c.Children.Add(add);
        c.Children.Add(SectionError(path, "rule-" + path + "-error"));
        // First build; no row is focused.
        RebuildConditions(path, rowLabel, null);
    }

    /// <summary>
    /// Throws away every row in the bucket and builds them again from the draft, with matching
    /// Validate callbacks.
    /// </summary>
    private void RebuildConditions(string path, string rowLabel, string? focusKey)
    {
        var list = _conditionLists[path]!;
        list.Children.Clear();
        // Cleared with the rows so callbacks of removed rows don't run.
        _rowRefreshers[path].Clear();
        var items = ListOf(path);
        Control? focus = null;
        for (var i = 0; i < items.Count; i++)
        {
            var (row, c) = ConditionRow(path, items[i], i, rowLabel);
            list.Children.Add(row);
            if (items[i].Key == focusKey) focus = c;
        }
        list.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Outside a refresh the new rows' Validate run at once, so errors show without waiting for
        // the next RefreshView.
        if (!_refreshing)
            foreach (var r in _rowRefreshers[path]) r();
        // Focus is queued so it happens after the rebuilt row has been added.
        if (focus is not null)
            _ = DispatcherQueue.TryEnqueue(() => focus.Focus(FocusState.Programmatic));
    }

    private static string S(JsonObject c, string key) => RuleModel.Str(c, key);

    /// <summary>
    /// One condition line: the kind on the left, then whatever that kind needs.
    /// Changing the kind starts the condition over with that kind's defaults.
    /// </summary>
    private (Border Row, Control Focus) ConditionRow(string path, ConditionItem item, int index, string rowLabel)
    {
        // Error keys are built from the item key, so they follow the row when others are removed.
        // Key k7 in conditions gives "conditions.k7" and "conditions.k7.value".
        var p = path + "." + item.Key;
        // Automation ids use the position instead, so they shift when rows above are removed.
        var id = $"rule-{path}-{index}";
        var c = item.C;
        // The row's controls are chosen once for this kind; changing the kind rebuilds the row.
        var kind = S(c, "kind");

        var kinds = new List<(string, string)>();
        kinds.AddRange(RuleModel.ConditionKinds.Select(k => (k, RuleModel.ConditionLabel(k))));
        var kindPick = SettingsUi.Choice(kinds, kind, k =>
        {
            // Replaces the whole condition object with the new kind's defaults, dropping every
            // field of the old kind.
            item.C = RuleModel.DefaultCondition(k);
            RebuildConditions(path, rowLabel, item.Key);
            Changed();
        }, rowLabel, id + "-kind", 150);

        var remove = SettingsUi.IconButton(Glyphs.Cancel, "Remove", () =>
        {
            // Removes by reference, so the right row goes even after others have moved.
            _ = ListOf(path).Remove(item);
            RebuildConditions(path, rowLabel, null);
            Changed();
        }, id + "-remove");
        SettingsUi.WithId(remove, id + "-remove", "Remove this condition");

        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(kindPick);
        head.Children.Add(line);
        Grid.SetColumn(remove, 1);
        remove.VerticalAlignment = VerticalAlignment.Top;
        head.Children.Add(remove);

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(head);
        var fields = new List<(string Key, Control Ui)>();

        // Kinds not listed here get only the kind picker, with no fields.
        switch (kind)
        {
            case "address" or "text":
            {
                var isAddress = kind == "address";
                var parts = isAddress ? RuleModel.AddressParts : RuleModel.TextParts;
                var ops = isAddress ? RuleModel.AddressOps : RuleModel.TextOps;
                // Spell check is on for text conditions and off for addresses.
                var value = new TextBox { Text = S(c, "value"), HorizontalAlignment = HorizontalAlignment.Stretch, IsSpellCheckEnabled = !isAddress };
                SettingsUi.WithId(value, id + "-value", isAddress ? "Address to look for" : "Text to look for");

                // Applied on build and after each op change: regex uses the mono font, and the
                // placeholder fits the op.
                void UpdateLook()
                {
                    var op = S(item.C, "op");
                    value.FontFamily = op == "regex" ? MonoFont : (FontFamily)Application.Current.Resources["ContentControlThemeFontFamily"];
                    value.PlaceholderText = isAddress
                        ? op == "domain" ? "acme.com" : op == "regex" ? "^billing@" : "name or address"
                        : op == "regex" ? "invoice|receipt" : "text";
                }

                // Writes into the condition object in place; item.C is the same object the draft
                // holds.
                line.Children.Add(SettingsUi.Choice(parts, S(c, "part"), v => { item.C["part"] = v; Changed(); },
                    isAddress ? "Which address" : "Which text", id + "-part", 120));
                line.Children.Add(SettingsUi.Choice(ops, S(c, "op"), v => { item.C["op"] = v; UpdateLook(); Changed(); },
                    "How to compare", id + "-op", 150));
                value.TextChanged += (_, _) => { item.C["value"] = value.Text; Changed(); };
                UpdateLook();
                body.Children.Add(value);
                fields.Add(("value", value));
                break;
            }
            case "header":
            {
                var name = new AutoSuggestBox { Text = S(c, "name"), PlaceholderText = "List-Id", Width = 200, FontFamily = MonoFont };
                SettingsUi.WithId(name, id + "-name", "Header name");
                // Suggestions are filtered only for typed input. Typing "list" keeps every
                // suggestion containing it in any case, and an empty box shows them all.
                name.TextChanged += (_, e) =>
                {
                    if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                    {
                        var typed = name.Text.Trim();
                        name.ItemsSource = RuleModel.HeaderSuggestions
                            .Where(h => typed.Length == 0 || h.Contains(typed, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                    }
                    // Skips Changed when the text already matches the stored name, as when a text
                    // set by code repeats it.
                    if (S(item.C, "name") == name.Text) return;
                    item.C["name"] = name.Text;
                    Changed();
                };
                // Opens the full list on focus only when the box is empty.
                name.GotFocus += (_, _) =>
                {
                    if (name.Text.Trim().Length == 0)
                    {
                        name.ItemsSource = RuleModel.HeaderSuggestions.ToList();
                        name.IsSuggestionListOpen = true;
                    }
                };
                // Setting Text here raises TextChanged, which stores the chosen name.
                name.SuggestionChosen += (_, e) => name.Text = e.SelectedItem?.ToString() ?? name.Text;

                var value = new TextBox { Text = S(c, "value"), HorizontalAlignment = HorizontalAlignment.Stretch, IsSpellCheckEnabled = false };
                SettingsUi.WithId(value, id + "-value", "Header value to look for");

                // "exists" and "not_exists" have no value to compare with.
                void UpdateLook()
                {
                    // Hides the value box for the two presence checks.
                    var op = S(item.C, "op");
                    value.Visibility = op is "exists" or "not_exists" ? Visibility.Collapsed : Visibility.Visible;
                    value.FontFamily = op == "regex" ? MonoFont : (FontFamily)Application.Current.Resources["ContentControlThemeFontFamily"];
                }

                line.Children.Add(name);
                line.Children.Add(SettingsUi.Choice(RuleModel.HeaderOps, S(c, "op"), v =>
                {
                    // The presence ops rebuild the object with just kind, name and op, so no stale
                    // value is saved. Switching back restores the value from the box, which kept
                    // its text while hidden.
                    if (v is "exists" or "not_exists")
                        item.C = new JsonObject { ["kind"] = "header", ["name"] = S(item.C, "name"), ["op"] = v };
                    else
                    {
                        item.C["op"] = v;
                        item.C["value"] = value.Text;
                    }
                    UpdateLook();
                    Changed();
                }, "How to compare", id + "-op", 150));
                // Edits in the hidden box are ignored while a presence op is chosen.
                value.TextChanged += (_, _) =>
                {
                    if (S(item.C, "op") is "exists" or "not_exists") return;
                    item.C["value"] = value.Text;
                    Changed();
                };
                UpdateLook();
                body.Children.Add(value);
                // Name comes first, so it is the default focus target for this row's errors.
                fields.Add(("name", name));
                fields.Add(("value", value));
                break;
            }
            case "has_attachments" or "is_reply" or "is_automated":
            {
                // With no stored value the choice shows "yes", because Bool falls back to true
                // here.
                var (yes, no) = RuleModel.YesNoWords(kind);
                line.Children.Add(SettingsUi.Choice((IReadOnlyList<(string, string)>)[("yes", yes), ("no", no)],
                    RuleModel.Bool(c, "value", true) ? "yes" : "no",
                    v => { item.C["value"] = v == "yes"; Changed(); },
                    RuleModel.ConditionLabel(kind), id + "-value", 220));
                break;
            }
            case "size":
            {
                line.Children.Add(SettingsUi.Choice((IReadOnlyList<(string, string)>)[("gt", "Larger than"), ("lt", "Smaller than")],
                    S(c, "op"), v => { item.C["op"] = v; Changed(); }, "Larger or smaller", id + "-op", 140));
                // Limits are 1 to 1,000,000 KB. A missing or non-numeric kb shows as NaN, which
                // leaves the box empty.
                var kb = new NumberBox
                {
                    Minimum = 1,
                    Maximum = 1e6,
                    Value = RuleModel.Num(c["kb"]) ?? double.NaN,
                    Width = 130,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                    SmallChange = 100,
                };
                SettingsUi.WithId(kb, id + "-kb", "Size in KB");
                kb.ValueChanged += (_, e) =>
                {
                    var v = e.NewValue;
                    // 250 is stored as the whole number 250 and 12.5 as 12.5. A cleared box gives
                    // NaN, which stores null.
                    item.C["kb"] = double.IsFinite(v)
                        ? v == Math.Floor(v) ? JsonValue.Create((long)v) : JsonValue.Create(v)
                        : null;
                    Changed();
                };
                var unit = SettingsUi.Caption("KB");
                unit.VerticalAlignment = VerticalAlignment.Center;
                line.Children.Add(kb);
                line.Children.Add(unit);
                fields.Add(("kb", kb));
                break;
            }
            case "received_time":
            {
                // Seven toggles, one per weekday index 0 to 6, labelled from Weekdays.
                var days = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                AutomationPropertiesName(days, "Days");
                for (var day = 0; day < 7; day++)
                {
                    // The for variable is shared by every closure in the loop; this copy gives
                    // each chip its own index.
                    var weekday = day;
                    var chip = new ToggleButton
                    {
                        Content = RuleModel.Weekdays[weekday],
                        IsChecked = RuleModel.IntList(item.C["days"]).Contains(weekday),
                        MinWidth = 48,
                        Padding = new(8, 4, 8, 5),
                    };
                    SettingsUi.WithId(chip, $"{id}-day-{weekday}", RuleModel.Weekdays[weekday]);
                    chip.Click += (_, _) =>
                    {
                        // Re-read from item.C on each click, so chips in the same row see each
                        // other's changes. A ticked day is added once and appended to the end.
                        var list = RuleModel.IntList(item.C["days"]);
                        if (chip.IsChecked == true)
                        {
                            if (!list.Contains(weekday)) list.Add(weekday);
                        }
                        else list.Remove(weekday);
                        // The array is replaced whole, not edited in place.
                        item.C["days"] = new JsonArray(list.Select(x => (JsonNode?)x).ToArray());
                        Changed();
                    };
                    days.Children.Add(chip);
                }
                var from = TimeBox(item, "from", id + "-from", "From");
                var to = TimeBox(item, "to", id + "-to", "To");
                var fromLabel = SettingsUi.Caption("from");
                fromLabel.VerticalAlignment = VerticalAlignment.Center;
                var toLabel = SettingsUi.Caption("to");
                toLabel.VerticalAlignment = VerticalAlignment.Center;
                body.Children.Add(days);
                body.Children.Add(SettingsUi.HStack(8, fromLabel, from, toLabel, to));
                // The first chip stands in as the focus target for "days" errors.
                fields.Add(("days", (Control)days.Children[0]));
                fields.Add(("from", from));
                fields.Add(("to", to));
                break;
            }
        }

        var slow = SettingsUi.Caption("This needs the message text, so the rule may run a little later.");
        var midnight = SettingsUi.Caption("Runs over midnight.");
        // Rows with no fields, such as the yes/no kinds, point errors at the kind picker.
        var focusFor = fields.Count > 0 ? fields[0].Ui : kindPick;
        var err = ErrLabel(focusFor, id + "-error");
        body.Children.Add(slow);
        body.Children.Add(midnight);
        body.Children.Add(err);
        var row = RowCard(body);
        SettingsUi.WithId(row, id);

        void Validate()
        {
            // The row-level message for this condition's key prefix decides the label text and the
            // red border.
            var m = RuleModel.ErrorAt(_errors, p);
            SettingsUi.SetError(err, m);
            // Focus goes to the first field with an exact error key. When none has one,
            // FirstOrDefault returns a tuple with a null control, and the ?? falls back to the
            // default target.
            var marked = (fields.FirstOrDefault(f => _errors.ContainsKey(p + "." + f.Key)).Ui ?? focusFor);
            err.Tag = new ErrorMark(marked);
            MarkInvalid(row, m is not null);
            // The slow-rule note and the midnight note are both hidden while the row shows an
            // error.
            slow.Visibility = m is null && RuleModel.NeedsBody(item.C) ? Visibility.Visible : Visibility.Collapsed;
            // Zero-padded "hh:mm" strings compare in time order, so "from 22:00 to 06:00" gives
            // "06:00" < "22:00" and the note shows. Equal times don't.
            midnight.Visibility = m is null && S(item.C, "kind") == "received_time"
                && string.CompareOrdinal(S(item.C, "to"), S(item.C, "from")) < 0
                ? Visibility.Visible : Visibility.Collapsed;
        }
        _rowRefreshers[path].Add(Validate);

        // The kind picker is what a newly added or re-kinded row focuses.
        return (row, kindPick);
    }

    /// <summary>A 24-hour picker that stores "hh:mm", or "" when cleared.</summary>
    private TimePicker TimeBox(ConditionItem item, string key, string id, string name)
    {
        var picker = new TimePicker { ClockIdentifier = "24HourClock", MinuteIncrement = 1, MinWidth = 0 };
        // Only exact "hh:mm" in the invariant culture is read; anything else shows an empty
        // picker.
        if (TimeSpan.TryParseExact(S(item.C, key), @"hh\:mm", CultureInfo.InvariantCulture, out var time))
            picker.SelectedTime = time;
        else
            picker.SelectedTime = null;
        SettingsUi.WithId(picker, id, name);
        picker.SelectedTimeChanged += (_, e) =>
        {
            // 7 hours 5 minutes is stored as "07:05", keeping the zero padding the midnight check
            // compares on; clearing stores "".
            item.C[key] = e.NewTime is { } t ? $"{t.Hours:00}:{t.Minutes:00}" : "";
            Changed();
        };
        return picker;
    }

    // ---------- then ----------

    private void BuildThenSection()
    {
        var c = SectionHead("Then", null, "rule-then");
        _thenList = new StackPanel { Spacing = 4 };
        c.Children.Add(_thenList);

        // The menu is rebuilt each time it opens, so it reflects the steps the draft has right
        // then.
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        menu.Opening += (_, _) => FillAddMenu(menu);
        var add = new DropDownButton
        {
            Content = SettingsUi.HStack(8, SettingsUi.Icon(Glyphs.Add, 14), new TextBlock { Text = "Add a step" }),
            Flyout = menu,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = new SolidColorBrush(Colors.Transparent),
        };
        SettingsUi.WithId(add, "rule-then-add", "Add a step");
        // Adding is disabled at 20 steps.
        _refreshers.Add(() => add.IsEnabled = _d.Then.Count < 20);
        c.Children.Add(add);

        var terminalNote = SettingsUi.Caption("");
        // The note appears once the draft has a terminal step and names that step.
        _refreshers.Add(() =>
        {
            var terminal = RuleModel.TerminalItem(_d);
            terminalNote.Visibility = terminal is null ? Visibility.Collapsed : Visibility.Visible;
            if (terminal is not null)
                terminalNote.Text = "“" + RuleModel.ThenLabel(terminal.Type) + "” takes the message out of its folder, so it runs last. A rule can do that only once.";
        });
        c.Children.Add(terminalNote);
        c.Children.Add(SectionError("then", "rule-then-error"));

        var stop = new CheckBox { Content = "Skip the rules below this one", IsChecked = _d.StopProcessing, Margin = new(0, 8, 0, 0) };
        SettingsUi.WithId(stop, "rule-stop");
        // Click, not Checked, so the refresher path never writes back into the draft.
        stop.Click += (_, _) =>
        {
            _d.StopProcessing = stop.IsChecked == true;
            Changed();
        };
        var stopNote = SettingsUi.Caption("While the rule is in Test, the rules below still run.");
        // Shown only for a stop-processing rule that is still in Test.
        _refreshers.Add(() => stopNote.Visibility = _d.StopProcessing && _d.Mode == "test" ? Visibility.Visible : Visibility.Collapsed);
        c.Children.Add(stop);
        c.Children.Add(stopNote);
        RebuildThen(null);
    }

    /// <summary>
    /// The step menu, grouped. Steps the rule already has are left out; steps
    /// that can't be added right now are shown disabled with the reason.
    /// </summary>
    private void FillAddMenu(MenuFlyout menu)
    {
        // Starts empty each time; the same menu object is reused across openings.
        menu.Items.Clear();
        var terminal = RuleModel.TerminalItem(_d);
        var first = true;
        foreach (var (group, types) in RuleModel.AddGroups)
        {
            // Steps the draft already has are dropped, and a group left empty is skipped with its
            // separator.
            var shown = types.Where(t => RuleModel.CannotAdd(_d, t) != "already").ToList();
            if (shown.Count == 0) continue;
            // A separator goes only between shown groups, never before the first.
            if (!first) menu.Items.Add(new MenuFlyoutSeparator());
            first = false;
            // Group names are disabled items used as headings.
            menu.Items.Add(new MenuFlyoutItem { Text = group, IsEnabled = false, FontWeight = FontWeights.SemiBold, FontSize = 12 });
            foreach (var type in shown)
            {
                // A null reason means the step can be added now. Other reasons leave the item
                // visible but disabled, with a short note in the accelerator slot.
                var why = RuleModel.CannotAdd(_d, type);
                var item = new MenuFlyoutItem { Text = RuleModel.ThenLabel(type), IsEnabled = why is null };
                if (why == "terminal" && terminal is not null)
                    item.KeyboardAcceleratorTextOverride = "Only one";
                else if (why == "conflict")
                    item.KeyboardAcceleratorTextOverride = "Conflicts";
                // Steps that send mail carry a send icon in the menu.
                if (RuleModel.SendingSteps.Contains(type))
                    item.Icon = new FontIcon { Glyph = Glyphs.Send };
                SettingsUi.WithId(item, "rule-then-add-" + type);
                item.Click += (_, _) => AddStep(type);
                menu.Items.Add(item);
            }
        }
    }

    private void AddStep(string type)
    {
        var tags = Ctx.State.Tags;
        // A tag step is preselected only when exactly one tag exists; otherwise the user picks.
        var action = RuleModel.DefaultAction(type, tags.Count == 1 ? tags[0].Id : null, null);
        RuleModel.AddAction(_d, action);
        // Focuses whichever step ends up last after AddAction.
        RebuildThen(_d.Then[^1].Key);
        Changed();
    }

    private void RebuildThen(string? focusKey)
    {
        // Same rebuild pattern as RebuildConditions, applied to the single "then" bucket.
        _thenList.Children.Clear();
        _rowRefreshers["then"].Clear();
        Control? focus = null;
        for (var i = 0; i < _d.Then.Count; i++)
        {
            var (row, c) = ThenRow(_d.Then[i], i);
            _thenList.Children.Add(row);
            if (_d.Then[i].Key == focusKey) focus = c;
        }
        _thenList.Visibility = _d.Then.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!_refreshing)
            foreach (var r in _rowRefreshers["then"]) r();
        if (focus is not null)
            _ = DispatcherQueue.TryEnqueue(() => focus.Focus(FocusState.Programmatic));
    }

    /// <summary>
    /// With three steps, moving index 1 by +1 removes it to give [0, 2], then inserts at 2 to give
    /// [0, 2, 1]. The arrow buttons are disabled at the ends, so index + by stays in range.
    /// </summary>
    private void MoveStep(int index, int by)
    {
        var item = _d.Then[index];
        _d.Then.RemoveAt(index);
        _d.Then.Insert(index + by, item);
        RebuildThen(null);
        Changed();
    }

    /// <summary>
    /// One "Then" step. The kinds people actually build in the UI get named
    /// fields; anything else shows a line of wording and keeps its object, so a
    /// rule written by hand still loads and still saves.
    /// </summary>
    private (Border Row, Control Focus) ThenRow(ThenItem item, int index)
    {
        var a = item.A;
        var type = item.Type;
        // Error keys follow the item key, like "then.k3.folderId".
        var p = "then." + item.Key;
        var id = $"rule-then-{index}";
        // Read at build time, so a rebuild is needed after any add, remove or move to update the
        // arrows.
        var count = _d.Then.Count;
        var label = RuleModel.ThenLabel(type);

        var up = SettingsUi.IconButton(Glyphs.ChevronUp, "Move up", () => MoveStep(index, -1), id + "-up");
        up.IsEnabled = index > 0;
        var down = SettingsUi.IconButton(Glyphs.ChevronDown, "Move down", () => MoveStep(index, 1), id + "-down");
        down.IsEnabled = index < count - 1;
        var remove = SettingsUi.IconButton(Glyphs.Cancel, "Remove", () =>
        {
            _ = _d.Then.Remove(item);
            RebuildThen(null);
            Changed();
        }, id + "-remove");
        // Which step, not just "remove": a screen reader walks the whole list,
        // and four identically labelled buttons don't say which one they are.
        SettingsUi.WithId(remove, id + "-remove", "Remove " + label);
        var tools = SettingsUi.HStack(0, up, down, remove);
        tools.VerticalAlignment = VerticalAlignment.Top;

        // The "Sends mail" badge is decided once, when the row is built.
        var name = SettingsUi.HStack(8, SettingsUi.Strong(label), RuleModel.IsSending(a) ? SettingsUi.Badge("Sends mail", Tone.Accent) : null);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.MinWidth = 140;

        // field sits in the head's middle column; extra holds anything that goes under the head.
        UIElement? field = null;
        var extra = new StackPanel { Spacing = 8 };
        var fields = new List<(string Key, Control Ui)>();

        switch (type)
        {
            case "move" or "copy":
            {
                var opts = new List<(string, string)> { ("", "Pick a folder") };
                foreach (var mb in Ctx.State.Mailboxes)
                    foreach (var f in Ctx.State.FoldersOf(mb.Id).Where(f => f.Role is "custom" or "archive"))
                        opts.Add((f.Id, mb.Email.Split('@')[0] + " / " + f.Path));
                var current = S(a, "folderId");
                // A stored folder id that isn't listed is kept as "Unknown folder", so the picker
                // can show it and the step keeps its value.
                if (current.Length > 0 && opts.All(o => o.Item1 != current))
                    opts.Add((current, "Unknown folder"));
                var pick = SettingsUi.Choice(opts, current, v => { a["folderId"] = v; Changed(); }, "Folder", id + "-folder", 220);
                pick.HorizontalAlignment = HorizontalAlignment.Stretch;
                field = pick;
                fields.Add(("folderId", pick));
                break;
            }
            case "addTag":
            {
                var opts = new List<(string, string)> { ("", "Pick a tag") };
                opts.AddRange(Ctx.State.Tags.Select(t => (t.Id, t.Name)));
                var current = S(a, "tagId");
                // A stored tag id not among the current tags is kept under "Unknown tag", as for
                // folders.
                if (current.Length > 0 && opts.All(o => o.Item1 != current))
                    opts.Add((current, "Unknown tag"));
                var pick = SettingsUi.Choice(opts, current, v => { a["tagId"] = v; Changed(); }, "Tag", id + "-tag", 220);
                pick.HorizontalAlignment = HorizontalAlignment.Stretch;
                field = pick;
                fields.Add(("tagId", pick));
                break;
            }
            case "category":
            {
                // No fields entry here, so errors for this step focus its remove button.
                var pick = SettingsUi.Choice((IReadOnlyList<(string, string)>)[("people", "People"), ("notifications", "Notifications"), ("newsletters", "Newsletters")],
                    S(a, "category"), v => { a["category"] = v; Changed(); }, "Inbox tab", id + "-category", 220);
                pick.HorizontalAlignment = HorizontalAlignment.Stretch;
                field = pick;
                break;
            }
            case "notify":
            {
                var pick = SettingsUi.Choice((IReadOnlyList<(string, string)>)[("always", "Always"), ("never", "Never")],
                    S(a, "notify"), v => { a["notify"] = v; Changed(); }, "Notify me", id + "-notify", 220);
                pick.HorizontalAlignment = HorizontalAlignment.Stretch;
                field = pick;
                break;
            }
            case "delete":
            {
                var permanent = new CheckBox { Content = "Delete for good instead of moving to Trash", IsChecked = RuleModel.Bool(a, "permanent") };
                SettingsUi.WithId(permanent, id + "-permanent");
                var keep = SettingsUi.Caption(SettingsText.Plural(_retentionDays,
                    "Your Hub keeps a copy for {n} day, so you can still get it back.",
                    "Your Hub keeps a copy for {n} days, so you can still get it back."));
                // The caption is shown only for permanent deletes and is indented to sit under the
                // checkbox text.
                keep.Margin = new(28, -6, 0, 0);
                permanent.Click += (_, _) =>
                {
                    // The step object is replaced whole. Unticking leaves no "permanent" key at
                    // all, not false.
                    item.A = permanent.IsChecked == true
                        ? new JsonObject { ["type"] = "delete", ["permanent"] = true }
                        : new JsonObject { ["type"] = "delete" };
                    keep.Visibility = permanent.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    Changed();
                };
                keep.Visibility = permanent.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

                extra.Children.Add(permanent);
                extra.Children.Add(keep);
                break;
            }
            case "redirect":
            {
                var to = AddressList(item, "Redirect to", id + "-to");
                field = to;
                fields.Add(("to", to));
                var prefix = new TextBox { Text = S(a, "subjectPrefix"), PlaceholderText = "Nothing", Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
                SettingsUi.WithId(prefix, id + "-prefix", "Put before the subject");
                prefix.TextChanged += (_, _) => { a["subjectPrefix"] = prefix.Text; Changed(); };
                extra.Children.Add(SettingsUi.VStack(4, SettingsUi.Caption("Put before the subject"), prefix));
                fields.Add(("subjectPrefix", prefix));
                break;
            }
            case "forward":
            {
                var to = AddressList(item, "Forward to", id + "-to");
                field = to;
                fields.Add(("to", to));
                var comment = new TextBox
                {
                    Text = S(a, "comment"),
                    PlaceholderText = "Note above the forwarded message (optional)",
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                SettingsUi.WithId(comment, id + "-comment", "Note above the forwarded message");
                comment.TextChanged += (_, _) => { a["comment"] = comment.Text; Changed(); };
                extra.Children.Add(comment);
                fields.Add(("comment", comment));
                // Missing keys read as false for the attachment box and true for keeping a copy in
                // Sent.
                extra.Children.Add(Check(item, "asAttachment", false, "Forward as an attachment", id + "-attachment"));
                extra.Children.Add(Check(item, "keepSentCopy", true, "Keep a copy in Sent", id + "-keep-sent"));
                break;
            }
            case "reply":
            {
                var text = new TextBox
                {
                    Text = S(a, "text"),
                    PlaceholderText = "Thanks for your message. I'm away until Monday.",
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 76,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                SettingsUi.WithId(text, id + "-text", "Reply text");
                text.TextChanged += (_, _) => { a["text"] = text.Text; Changed(); };
                extra.Children.Add(text);
                fields.Add(("text", text));
                extra.Children.Add(SettingsUi.Caption("Sent at most once a day to each sender, and never to newsletters or no-reply addresses."));
                extra.Children.Add(Check(item, "keepSentCopy", true, "Keep a copy in Sent", id + "-keep-sent"));
                break;
            }
            case "webhook":
            {
                var url = new TextBox { Text = S(a, "url"), PlaceholderText = "https://example.com/hook", FontFamily = new("Cascadia Mono, Consolas"), IsSpellCheckEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch, InputScope = Scope(InputScopeNameValue.Url) };
                SettingsUi.WithId(url, id + "-url", "Web address");
                url.TextChanged += (_, _) =>
                {
                    // Skips Changed when the text already equals the stored URL.
                    if (url.Text == S(a, "url")) return;
                    a["url"] = url.Text;
                    Changed();
                };
                field = url;
                fields.Add(("url", url));
                extra.Children.Add(SettingsUi.Caption("Gets the rule name, mailbox, sender and subject. Never the message text."));
                break;
            }
            case "notifyMessage":
            {
                var msg = new TextBox { Text = S(a, "message"), PlaceholderText = $"Same as for new mail", HorizontalAlignment = HorizontalAlignment.Stretch };
                SettingsUi.WithId(msg, id + "-message", "Notification text");
                msg.TextChanged += (_, _) => { a["message"] = msg.Text; Changed(); };
                field = msg;
                fields.Add(("message", msg));
                extra.Children.Add(Check(item, "alertChannels", false, "Also send it to your alert channels", id + "-alert-channels"));
                break;
            }
        }

        // Steps with nothing to edit show the step's hint, if it has one, in the field column. It
        // isn't a field, so errors focus the remove button.
        if (field is null && extra.Children.Count == 0 && RuleModel.ThenHint(type) is { } hint)
        {
            var caption = SettingsUi.Caption(hint);
            caption.VerticalAlignment = VerticalAlignment.Center;
            field = caption;
        }

        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Three columns: label, field stretching between them, and the move and remove tools.
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(name);
        if (field is FrameworkElement fe)
        {
            Grid.SetColumn(fe, 1);
            fe.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(fe);
        }
        Grid.SetColumn(tools, 2);
        head.Children.Add(tools);

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(head);
        if (extra.Children.Count > 0) body.Children.Add(extra);

        // Errors land on the first named field, or on remove for steps without one.
        var focusFor = fields.Count > 0 ? fields[0].Ui : remove;
        var err = ErrLabel(focusFor, id + "-error");

        body.Children.Add(err);
        var row = RowCard(body);
        SettingsUi.WithId(row, id, label);

        void Validate()
        {
            var m = RuleModel.ErrorAt(_errors, p);
            SettingsUi.SetError(err, m);
            // Enter or "show me" should land on the field it's about; the
            // action field (destination, address list) is where people fix it.
            var marked = (fields.FirstOrDefault(f => _errors.ContainsKey(p + "." + f.Key)).Ui ?? focusFor);
            err.Tag = new ErrorMark(marked);
            MarkInvalid(row, m is not null);
        }
        _rowRefreshers["then"].Add(Validate);

        // A newly added step focuses its first field, or its remove button when it has none.
        return (row, fields.Count > 0 ? fields[0].Ui : remove);
    }

    private static ComboBox Stretch(ComboBox c)
    {
        c.HorizontalAlignment = HorizontalAlignment.Stretch;
        return c;
    }

    private static InputScope Scope(InputScopeNameValue v) =>
        new() { Names = { new(v) } };

    /// <summary>A checkbox that writes straight back into the step's object.</summary>
    private CheckBox Check(ThenItem item, string key, bool fallback, string text, string id)
    {
        // Missing keys read as fallback, and each click stores an explicit true or false.
        var cb = new CheckBox { Content = text, IsChecked = RuleModel.Bool(item.A, key, fallback) };
        SettingsUi.WithId(cb, id);
        cb.Click += (_, _) =>
        {
            item.A[key] = cb.IsChecked == true;
            Changed();
        };
        return cb;
    }

    /// <summary>"yes@example.com, no@example.com" for the redirect and forward <c>to</c> lists.</summary>
    private TextBox AddressList(ThenItem item, string label, string id)
    {
        // Shows the stored list joined by ", ", skipping empty entries.
        var tb = new TextBox
        {
            Text = string.Join(", ", RuleModel.StrList(item.A["to"]).Where(x => x.Length > 0)),
            PlaceholderText = "name@example.com, other@example.com",
            IsSpellCheckEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch,
            InputScope = Scope(InputScopeNameValue.EmailNameOrAddress),
        };
        SettingsUi.WithId(tb, id, label);
        tb.TextChanged += (_, _) =>
        {
            var addrs = Regex.Split(tb.Text, @"[,;\s]+").Where(x => x.Length > 0);
            item.A["to"] = new JsonArray(addrs.Select(x => (JsonNode?)x).ToArray());
            Changed();
        };
        return tb;
    }

    // ---------- test against recent mail ----------

    private void BuildTestPanel()
    {
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(SettingsUi.HStack(8, SettingsUi.Icon(Glyphs.Flask, 16), SettingsUi.Strong("Test against recent mail")));
        Grid.SetColumn(_testRing, 1);
        head.Children.Add(_testRing);
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(head);
        panel.Children.Add(_testBody);
        // The card border wraps the header row and the result body.
        _testPanel = SettingsUi.CardBorder(panel, null);
        SettingsUi.WithId(_testPanel, "rule-test", "Test against recent mail");
        // The counts sit above the list, which is where eyes go first; tell
        // assistive tech that a finished result is worth announcing.
        AutomationProperties.SetLiveSetting(_testBody, AutomationLiveSetting.Polite);
        // Draws the initial state before any test runs.
        RenderTest();
    }

    private void StopTest()
    {
        // Stops a pending debounce and cancels the in-flight request, if any; both are null before
        // the first test.
        _testTimer?.Stop();
        _testCts?.Cancel();
    }

    /// <summary>
    /// (Re)arm the test for the current draft: a 450 ms timer, restarted while
    /// the draft keeps moving, cancelling anything in flight, and no request at
    /// all for a draft that isn't testable or whose request hasn't changed.
    /// </summary>
    private void ScheduleTest()
    {
        // Null when the draft isn't testable, so "nothing to test" is remembered like any other
        // request.
        var request = RuleModel.Testable(_d) ? RuleModel.TestRequestFromDraft(_d).ToJsonString() : null;
        // Same request as the one already armed: the pending or finished test stays, and nothing
        // restarts.
        if (_testScheduled && request == _lastRequest) return;
        _testScheduled = true;
        _lastRequest = request;
        StopTest();
        // An untestable draft clears any old result or error and renders the hint at once.
        if (request is null) { _result = null; _testError = null; _testBusy = false; RenderTest(); return; }

        _testBusy = true;
        _testRing.Visibility = Visibility.Visible;
        // The timer is created once; its Tick stops it, so each Start fires a single run.
        if (_testTimer is null)
        {
            _testTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
            _testTimer.Tick += (_, _) => { _testTimer.Stop(); _ = RunTestAsync(); };
        }
        // StopTest has just stopped it, so this begins a full 450 ms wait from now.
        _testTimer.Start();
    }

    private async Task RunTestAsync()
    {
        // Takes the latest scheduled request at fire time, not the one current when the timer was
        // armed.
        var request = _lastRequest;
        if (request is null) return;
        // Each run owns its token source; once a newer schedule cancels it, this run discards its
        // reply.
        var cts = new CancellationTokenSource();
        _testCts = cts;
        try
        {
            var json = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/rules/test", JsonNode.Parse(request), cts.Token);
            if (cts.IsCancellationRequested) return;
            // A reply that isn't an object becomes an empty object, which RenderTest shows as a
            // count of 0.
            _result = json as JsonObject ?? new JsonObject();
            _testError = null;
            // Earlier test field errors are cleared on success; the refresh runs only when there
            // were some.
            if (_test.Count > 0) { _test = []; RefreshView(); }
        }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested) return;
            if (SettingsText.ParseFieldError(ex) is { } fe)
            {
                // A field rejection from the test is mapped to a draft key and shown beside the
                // field even before any save attempt, since _test is merged regardless of _tried.
                _test = new() { [RuleModel.FieldKeyForPath(_d, fe.Item1)] = fe.Item2 };
                _testError = "Fix the marked field to see what the rule catches.";
                RefreshView();
            }
            else _testError = SettingsText.ErrorText(ex, "The test didn't run. Try again.");
        }
        finally
        {
            // A cancelled run leaves the busy state and the rendering to the run that replaced it.
            if (!cts.IsCancellationRequested) { _testBusy = false; RenderTest(); }
        }
    }

    /// <summary>
    /// Count, then the list, with "Show all" as the way to the messages that
    /// didn't match. The subject line sits under each sender.
    /// </summary>
    private void RenderTest()
    {
        // Precedence: error, then the untestable hint, then "checking", then the count-only reply,
        // then the full list.
        _testRing.Visibility = _testBusy ? Visibility.Visible : Visibility.Collapsed;
        _testBody.Children.Clear();

        if (_testError is not null)
        {
            var t = SettingsUi.Text(_testError, "BodyTextBlockStyle", true);
            t.Foreground = SettingsUi.Res("SystemFillColorCriticalBrush");
            SettingsUi.WithId(t, "rule-test-error");
            _testBody.Children.Add(t);
            return;
        }
        if (!RuleModel.Testable(_d))
        {
            _testBody.Children.Add(SettingsUi.Caption("Add a condition to see which of your recent messages it catches. Nothing is changed."));
            return;
        }
        if (_result is null)
        {
            _testBody.Children.Add(SettingsUi.Caption("Checking your recent mail…"));
            return;
        }

        // An empty or missing message list means the reply carries only a count.
        var all = RuleModel.ObjList(_result["messages"]);
        if (all.Count == 0)
        {
            // The server sent only a count, so show just that.
            var n = (long)(RuleModel.Num(_result["count"]) ?? 0);
            _testBody.Children.Add(BigCount(n));
            _testBody.Children.Add(SettingsUi.Caption(SettingsText.Plural(n, "{n} conversation matches.", "{n} conversations match.")));
            return;
        }

        // Undecided messages are counted over all samples, matched or not.
        var matched = all.Where(m => RuleModel.Bool(m, "matched")).ToList();
        var undecided = all.Count(m => RuleModel.Bool(m, "undecided"));
        // Without a "scanned" number, the sample count stands in.
        var scanned = (long)(RuleModel.Num(_result["scanned"]) ?? all.Count);

        _testBody.Children.Add(BigCount(matched.Count));
        // With 3 matches out of 50 scanned, this shows a large "3" and then "of your last 50
        // messages match."
        _testBody.Children.Add(SettingsUi.Caption("of your last " + SettingsText.Count(scanned) + " messages match. Nothing was changed."));
        if (undecided > 0)
            _testBody.Children.Add(SettingsUi.Caption(SettingsText.Plural(undecided,
                "{n} message needs its text to decide, which didn't load in time.",
                "{n} messages need their text to decide, which didn't load in time.")));

        // Without "Show all" only matches are listed; the link below is added even when nothing
        // matched.
        var list = _showAll ? all : matched;
        if (list.Count > 0)
        {
            var stack = new StackPanel { Spacing = 10, Margin = new(0, 4, 0, 0) };
            SettingsUi.WithId(stack, "rule-test-messages");
            foreach (var m in list) stack.Children.Add(Sample(m));
            _testBody.Children.Add(stack);
        }

        var toggle = SettingsUi.Link(_showAll ? "Show only matches" : "Show all " + SettingsText.Count(all.Count) + " messages",
            () => { _showAll = !_showAll; RenderTest(); }, "rule-test-toggle");
        _testBody.Children.Add(toggle);
    }

    private static TextBlock BigCount(long n)
    {
        // Large title style, formatted by SettingsText.Count.
        var t = SettingsUi.Text(SettingsText.Count(n), "TitleLargeTextBlockStyle", false);
        SettingsUi.WithId(t, "rule-test-count");
        return t;
    }

    /// <summary>
    /// One sample message. A non-matching undecided one is named "Can't tell
    /// yet" rather than "No match". Every action the real run would take is
    /// listed under a match, in the server's own wording.
    /// </summary>
    private static StackPanel Sample(JsonObject m)
    {
        var matched = RuleModel.Bool(m, "matched");
        // Non-matching samples are drawn at 60% opacity.
        var row = new StackPanel { Spacing = 1, Opacity = matched ? 1 : 0.6 };
        var f = m["from"] as JsonObject;
        // The sender's name if it has one, otherwise the address.
        var from = RuleModel.Str(f, "name") is { Length: > 0 } n ? n : RuleModel.Str(f, "email");
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(SettingsUi.Text(from, "BodyStrongTextBlockStyle", false));
        // An unreadable date leaves the date column empty.
        var date = SettingsText.Date(m["date"]) is { } d ? SettingsText.ListDate(d) : "";
        var when = SettingsUi.Caption(date);
        when.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(when, 1);
        head.Children.Add(when);
        row.Children.Add(head);

        var subject = RuleModel.Str(m, "subject");
        row.Children.Add(SettingsUi.Text(subject.Length > 0 ? subject : "(no subject)", "BodyTextBlockStyle", false));

        if (matched)
        {
            foreach (var a in RuleModel.ObjList(m["actions"]))
            {
                // Skipped actions get the server's detail, or "skipped" when it gives none, and
                // are dimmed. "Move to Receipts" with no detail reads "· Move to Receipts ·
                // skipped".
                var wouldNot = RuleModel.Str(a, "outcome") == "skipped";
                var t = "· " + RuleModel.Str(a, "summary");
                if (wouldNot) t += " · " + (RuleModel.Str(a, "detail") is { Length: > 0 } w ? w : "skipped");
                var line = SettingsUi.Caption(t);
                if (wouldNot) line.Opacity = 0.7;
                row.Children.Add(line);
            }
        }
        else row.Children.Add(SettingsUi.Caption(RuleModel.Bool(m, "undecided") ? "Can't tell yet" : "No match"));
        // The accessible name uses the raw subject, which is empty when the message has none.
        AutomationProperties.SetName(row, from + ", " + subject);
        return row;
    }
}
