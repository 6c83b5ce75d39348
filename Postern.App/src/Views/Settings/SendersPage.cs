/*
 * Shows the Hub's sender settings as a filterable, searchable list and lets the user change them.
 * Load fetches the list into `_senders`, keyed by id, and RenderList rebuilds the filter labels,
 * status area and rows from that dictionary on every change. A press on a row goes through Change
 * and then Send. Send applies the edit locally at once, posts it as commands, and puts the old
 * copy back if the post fails. Change also builds an undo closure that sends the inverse edits
 * through the same path. A generation counter drops stale fetches, bursts of mail changes are
 * debounced into one reload, and a failed load is retried when the Hub comes back online.
 */
using System.Text.Json.Nodes;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Postern.Core.Settings;
using Postern.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Postern.App.Views.Settings;

/// <summary>Senders: the people you marked VIP, blocked, or whose images you always show, plus every Screener decision.</summary>
public sealed class SendersPage : SettingsPage
{
    /// <summary>
    /// Timeout in milliseconds for the toast's Undo button. Ctrl+Z keeps working through
    /// `_lastUndo` after the toast has gone, until the next change, the undo itself, or unloading.
    /// </summary>
    const int UndoMs = 6000;
    /// <summary>
    /// Local copy of each sender, keyed by id. Load only adds entries or replaces them with newer
    /// server copies, and Send replaces them with edited clones.
    /// </summary>
    readonly Dictionary<string, JsonObject> _senders = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of senders changed on this page. These are passed to SenderModel.Visible and counted as
    /// having data in RenderList. The set is emptied when the page unloads.
    /// </summary>
    readonly HashSet<string> _keep = new(StringComparer.Ordinal);
    readonly StackPanel _list = new() { Spacing = 4 };
    readonly StackPanel _status = new() { Spacing = 8 };
    readonly TextBox _search;
    readonly SelectorBar _filterBar = new();
    readonly Dictionary<string, SelectorBarItem> _filterItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the Tag of the selected filter item, one of the SenderModel.Filters keys.
    /// </summary>
    string _filter = "all";
    bool _loading;
    bool _fetchedOnce;
    Exception? _error;
    /// <summary>
    /// Each Load increments this. A reply whose captured number no longer matches belongs to a
    /// superseded load and is dropped.
    /// </summary>
    int _generation;
    /// <summary>
    /// Undo for the most recent change that has inverses. It is cleared when a change has none,
    /// when it runs, or on unload.
    /// </summary>
    Func<Task>? _lastUndo;
    DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Remembers the previous connection state so OnConnection can detect an offline-to-online
    /// transition.
    /// </summary>
    bool _wasOffline;

    public SendersPage(SettingsContext ctx) : base(ctx)
    {
        var page = NewPage("Senders", "People you marked as VIP, blocked, or whose images are always shown, and your Screener decisions. Change or clear them here.");
        var card = SettingsUi.Section(page.Body);

        _search = new TextBox { PlaceholderText = "Search senders", MinWidth = 240, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_search, "Search senders");
        AutomationProperties.SetAutomationId(_search, "senders-search");
        // Searching only re-filters `_senders`; it never fetches.
        _search.TextChanged += (_, _) => RenderList();
        var searchIcon = SettingsUi.Icon(Glyphs.Search, 14);
        searchIcon.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
        searchIcon.VerticalAlignment = VerticalAlignment.Center;

        AutomationProperties.SetName(_filterBar, "Show");
        AutomationProperties.SetAutomationId(_filterBar, "senders-filter");
        foreach (var key in SenderModel.Filters)
        {
            var item = new SelectorBarItem { Text = FilterLabel(key), Tag = key, IsSelected = key == _filter };
            AutomationProperties.SetAutomationId(item, "senders-filter-" + key);
            _filterItems[key] = item;
            _filterBar.Items.Add(item);
        }
        _filterBar.SelectionChanged += (_, _) =>
        {
            // The check against `_filter` skips a rebuild when the same key is reselected.
            if (_filterBar.SelectedItem is SelectorBarItem { Tag: string key } && key != _filter)
            {
                _filter = key;
                RenderList();
            }
        };

        var filterRow = new Grid { ColumnSpacing = 12 };
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filterRow.Children.Add(SettingsUi.HStack(8, searchIcon, _search));
        var filterScroll = new ScrollViewer
        {
            Content = _filterBar, HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The filter bar takes the star column and scrolls sideways when the labels, widened by
        // counts, don't fit.
        Grid.SetColumn(filterScroll, 1);
        filterRow.Children.Add(filterScroll);

        card.Children.Add(SettingsUi.CardBorder(filterRow));
        card.Children.Add(_status);

        AutomationProperties.SetName(_list, "Senders");
        AutomationProperties.SetAutomationId(_list, "senders-list");
        card.Children.Add(_list);

        // Ctrl+Z undoes the last write this page sent, as long as focus isn't in a text box that has its own undo.
        var accelerator = new KeyboardAccelerator { Key = VirtualKey.Z, Modifiers = VirtualKeyModifiers.Control };
        accelerator.Invoked += (_, e) =>
        {
            // A focused TextBox keeps its own Ctrl+Z. Returning without setting Handled lets the
            // key reach it.
            if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is TextBox) return;
            if (_lastUndo is null) return;
            e.Handled = true;
            _lastUndo();
        };
        KeyboardAccelerators.Add(accelerator);
        // Hidden placement keeps the shortcut from being shown in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Hook is given a subscribe action paired with its matching unsubscribe action.
        Hook(() => Ctx.Session.MailChanged += OnMailChanged, () => Ctx.Session.MailChanged -= OnMailChanged);
        Hook(() => Ctx.Session.ConnectionChanged += OnConnection, () => Ctx.Session.ConnectionChanged -= OnConnection);
        // Unloading forgets kept rows and the pending undo but keeps `_senders`, so a return visit
        // shows the last list while OnShown refetches.
        Unloaded += (_, _) => { _keep.Clear(); _lastUndo = null; };

        Load();
    }

    public override void OnShown()
    {
        // Refetches on each later showing, but only once the first fetch has finished and no load
        // is running.
        if (_fetchedOnce && !_loading) Load();
    }

    async void Load()
    {
        var mine = ++_generation;
        _loading = true;
        _error = null;
        // Rendering before the await shows the spinner when there is nothing loaded yet.
        RenderList();
        try
        {
            var response = await Ctx.Api.GetJsonAsync("/api/v1/senders");
            // A stale reply returns without touching `_loading`, because the newer Load owns it.
            if (mine != _generation) return;
            foreach (var sender in RuleModel.ObjList(response?["senders"]))
            {
                var id = RuleModel.Str(sender, "id");
                if (id.Length == 0) continue;
                // Ids absent from the reply stay in `_senders`. Existing ids are only replaced
                // when Newer says the server copy is more recent.
                if (!_senders.TryGetValue(id, out var local) || Newer(sender, local)) _senders[id] = sender;
            }
        }
        catch (Exception ex)
        {
            if (mine != _generation) return;
            _error = ex;
        }
        // Only the current generation reaches here, so a stale failure can't clear `_loading` for
        // a newer load.
        _loading = false;
        _fetchedOnce = true;
        RenderList();
    }

    /// <summary>Only take the server's copy when it's strictly newer than the one in hand, so an older reply can't overwrite a newer local edit.</summary>
    static bool Newer(JsonObject fetched, JsonObject local)
    {
        var a = SettingsText.Date(fetched["updatedAt"]);
        var b = SettingsText.Date(local["updatedAt"]);
        // Worked cases: no fetched date keeps the local copy; a fetched date with no local date
        // takes the fetched copy; equal dates keep the local copy.
        if (a is null) return false;
        if (b is null) return true;
        return a > b;
    }

    void OnMailChanged(ChangeSummary _)
    {
        // Each mail change restarts a 1.5-second timer. A burst of changes therefore yields one
        // reload, 1.5 s after the last, skipped if a load is already running.
        _refreshTimer?.Stop();
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _refreshTimer.Tick += (_, _) =>
        {
            _refreshTimer?.Stop();
            if (!_loading) Load();
        };
        _refreshTimer.Start();
    }

    void OnConnection()
    {
        var offline = !Ctx.Session.HubOnline;
        // Reloads only on an offline-to-online transition and only when the last load failed,
        // posting Load through Ctx.Post.
        if (_wasOffline && !offline && _error is not null) Ctx.Post(Load);
        _wasOffline = offline;
    }

    string FilterLabel(string f, int n = 0)
    {
        var label = f switch { "vip" => "VIP", "blocked" => "Blocked", "images" => "Always show images", "screened" => "Screener", _ => "All" };
        // For example, ("vip", 3) gives "VIP" followed by SettingsText.Count(3). "all" and zero
        // counts keep the bare label.
        return f == "all" || n <= 0 ? label : $"{label} {SettingsText.Count(n)}";
    }

    void RenderList()
    {
        var senders = _senders.Values.ToList();
        // `counts` is indexed by every filter key below, so SenderModel.Counts has to return an
        // entry for each of them.
        var counts = SenderModel.Counts(senders);
        foreach (var (key, item) in _filterItems)
        {
            var label = FilterLabel(key, counts[key]);
            if (item.Text != label) item.Text = label;
        }

        _status.Children.Clear();
        _list.Children.Clear();
        // Despite its name, `noResults` is true when there is something to show, meaning any
        // sender or any kept id. The spinner, the first-run empty state and the offline panel
        // appear only when it is false.
        var noResults = counts["all"] > 0 || _keep.Count > 0;

        if (_error is not null)
        {
            // The full offline panel replaces everything only when there is nothing to show, in
            // engine mode, and the error means the Hub is unreachable.
            if (!noResults && Ctx.IsEngine && SettingsText.IsHubUnreachable(_error))
            {
                _status.Children.Add(SettingsUi.HubOffline(Ctx, null, Load));
                return;
            }
            // With data in hand, the error shows as a banner above the still-rendered list.
            _status.Children.Add(SettingsUi.LoadError(noResults ? "the newest list from your Hub" : "your senders", _error, Load));
        }

        var visible = SenderModel.Visible(senders, _search.Text, _filter, _keep);
        if (!noResults && _loading && _error is null) { _list.Children.Add(SettingsUi.Spinner(16)); return; }
        if (!noResults && _error is null)
        {
            _list.Children.Add(SettingsUi.Empty("Nobody here yet. Mark a sender as VIP, block one, or always show their images from the menu of a message.", Glyphs.People));
            return;
        }
        if (noResults && visible.Count == 0)
        {
            var searched = _search.Text.Trim();
            _list.Children.Add(SettingsUi.Empty(searched.Length > 0 ? $"No senders match “{searched}”." : "No senders in this list."));
            return;
        }
        foreach (var s in visible) _list.Children.Add(Row(s));
    }

    UIElement Row(JsonObject s)
    {
        var id = RuleModel.Str(s, "id");
        var email = RuleModel.Str(s, "email");
        var vip = RuleModel.Bool(s, "vip");
        var blocked = RuleModel.Bool(s, "blocked");
        var images = RuleModel.Bool(s, "allowImages");
        // `decision` is null, "allow" or "block"; only the last two add a state label and a
        // button.
        var decision = SenderModel.ScreenDecision(s);
        var clear = SenderModel.Clear(s);

        var states = new List<string>();
        if (vip) states.Add("VIP");
        if (blocked) states.Add("Blocked");
        if (images) states.Add("Always show images");
        if (decision == "allow") states.Add("Let in");
        if (decision == "block") states.Add("Screened out");

        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        AutomationProperties.SetName(controls, $"Settings for {email}");
        // Each toggle sends the opposite of the flag captured when the row was built.
        controls.Children.Add(StateToggle(vip, "VIP", Glyphs.Star, "VIP: " + email, "senders-vip-" + id,
            () => Change(s, [new SenderModel.Change("vip", !vip)], SenderModel.Message(new SenderModel.Change("vip", !vip), email))));
        controls.Children.Add(StateToggle(blocked, "Blocked", Glyphs.Block, "Blocked: " + email, "senders-block-" + id,
            () => Change(s, [new SenderModel.Change("blocked", !blocked)], SenderModel.Message(new SenderModel.Change("blocked", !blocked), email))));
        controls.Children.Add(StateToggle(images, "Always show images", Glyphs.Picture, "Always show images from " + email, "senders-images-" + id,
            () => Change(s, [new SenderModel.Change("images", !images)], SenderModel.Message(new SenderModel.Change("images", !images), email))));
        // The screen button flips the current decision. For example, "allow" sends a "block"
        // decision and is labelled "Screen out".
        if (decision is not null)
            controls.Children.Add(SettingsUi.Button(decision == "allow" ? "Screen out" : "Let in",
                () => Change(s, [new SenderModel.Change("screen", false, decision == "allow" ? "block" : "allow")],
                       SenderModel.Message(new SenderModel.Change("screen", false, decision == "allow" ? "block" : "allow"), email)),
                ButtonKind.Standard, null, "senders-screen-" + id));
        // Clear is offered only when SenderModel.Clear returns at least one change for this
        // sender.
        if (clear.Count > 0)
        {
            var clearButton = SettingsUi.Button("Clear", () => Change(s, clear, "Cleared the settings for " + email),
                ButtonKind.Subtle, null, "senders-clear-" + id);
            AutomationProperties.SetName(clearButton, $"Clear VIP, Blocked and Always show images for {email}");
            controls.Children.Add(clearButton);
        }

        var heading = SettingsUi.Text(email, "BodyTextBlockStyle", true);
        heading.IsTextSelectionEnabled = true;
        var row = SettingsUi.Card(heading, states.Count > 0 ? string.Join(" · ", states) : "Nothing set", controls, null, "senders-row-" + id);
        AutomationProperties.SetName(row, email);
        return row;
    }

    /// <summary>A toggle for one sender setting. A click keeps the shown state and hands the change on; the rebuilt list then shows the new one.</summary>
    static ToggleButton StateToggle(bool on, string label, string glyph, string describe, string id, Action onToggle)
    {
        var toggle = new ToggleButton
        {
            IsChecked = on,
            Content = SettingsUi.HStack(6, SettingsUi.Icon(glyph, 13), new TextBlock { Text = label }),
            Padding = new Thickness(10, 4, 10, 5)
        };
        AutomationProperties.SetName(toggle, describe);
        AutomationProperties.SetAutomationId(toggle, id);
        ToolTipService.SetToolTip(toggle, describe);
        toggle.Click += (_, _) =>
        {
            // ToggleButton flips itself on click, so it is set back to the captured state. The new
            // state appears when Send rebuilds the list.
            toggle.IsChecked = on;
            onToggle();
        };
        return toggle;
    }

    /// <summary>
    /// Any other kind is treated as a Screen command, with "allow" when no decision is set.
    /// </summary>
    static MailCommand CommandFor(string email, SenderModel.Change c) => c.Kind switch
    {
        "vip" => MailCommand.Vip(email, c.On),
        "blocked" => MailCommand.Block(email, c.On),
        "images" => MailCommand.AllowImages(email, c.On),
        _ => MailCommand.Screen(email, c.Decision ?? "allow")
    };

    /// <summary>Apply one or more changes to a single sender and send each as its own mail.sender command. One press can set several.</summary>
    void Change(JsonObject s, List<SenderModel.Change> changes, string message)
    {
        if (changes.Count == 0) return;
        var id = RuleModel.Str(s, "id");
        var email = RuleModel.Str(s, "email");
        // This deep copy is taken before anything changes. Inverses are computed from it, and the
        // first Send rolls back to it.
        var before = (JsonObject)s.DeepClone();

        // The id is added before Send, because Send renders immediately.
        _keep.Add(id);
        // This is not awaited; Send handles its own failures. Its local apply runs before its
        // first await, so `_senders` already holds the edit when the undo is built.
        _ = Send(id, email, changes, before);

        // Undo runs the inverse of each change it made, in reverse order, as ordinary commands.
        var back = changes.Select(c => SenderModel.Inverse(c, before)).Where(c => c is not null)
                          .Cast<SenderModel.Change>().Reverse().ToList();
        // Without inverses there is nothing to undo, so any earlier undo is cleared as well,
        // leaving Ctrl+Z unable to reach a stale one.
        if (back.Count == 0)
        {
            _lastUndo = null;
            Ctx.Toast(message, timeout: 3000);
            return;
        }
        var undone = false;
        Func<Task>? undo = null;
        undo = async () =>
        {
            // The flag makes undo one-shot whether it is triggered from the toast or by Ctrl+Z.
            if (undone) return;
            undone = true;
            // `_lastUndo` is cleared only if a newer change hasn't already replaced it.
            if (ReferenceEquals(_lastUndo, undo)) _lastUndo = null;
            // Undoing after this page rebuilt itself, or after the Hub's reply arrived, works from the sender as it stands now.
            var current = _senders.TryGetValue(id, out var local) ? (JsonObject)local.DeepClone() : before;
            // Undo goes through Send, so it gets the same immediate local apply and rollback on
            // failure.
            await Send(id, email, back, current);
        };
        _lastUndo = undo;
        Ctx.Toast(message, "Undo", undo, timeout: UndoMs);
    }

    async Task Send(string id, string email, List<SenderModel.Change> changes, JsonObject before)
    {
        // From the copy in hand, not the one shown when the tap happened, so this never writes back over what another device changed in the meantime.
        var next = _senders.TryGetValue(id, out var local) ? (JsonObject)local.DeepClone() : (JsonObject)before.DeepClone();
        foreach (var change in changes) SenderModel.Apply(next, change);
        // `next` is a fresh object. Its reference is how the catch below tells whether a later
        // write has already replaced it.
        _senders[id] = next;
        RenderList();

        try
        {
            var results = await Ctx.Api.SendCommandsAsync(changes.Select(c => CommandFor(email, c)).ToList());
            // All commands go in one batch. The first failed result is thrown so it takes the same
            // rollback path as a transport error.
            if (results.Results.FirstOrDefault(r => !r.Ok) is { } failed)
                throw new PosternApiException(null, failed.Error?.Code ?? "failed", failed.Error?.Message ?? "");
        }
        catch (Exception ex)
        {
            // Put the sender back the way it was, but only if no later change of this page's own is already in its place.
            if (_senders.TryGetValue(id, out var current) && ReferenceEquals(current, next)) _senders[id] = before;
            RenderList();
            // The error toast has no Undo, and `_lastUndo` is left as it was.
            Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(ex), error: true);
        }
    }
}
