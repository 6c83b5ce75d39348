/*
 * Shows a settings page listing keyboard shortcuts and a dialog that records a new one. The page
 * builds one row per shortcut once settings are loaded. A rebindable row's Change button opens
 * RecordAsync, which turns key presses into combos and passes them to ShortcutModel.Record, which
 * yields a single key or a two-key sequence. The recorded keys are checked for conflicts and the
 * result is saved into the account's customShortcuts map. After a settings change, the page
 * re-runs each row's registered draw callback instead of building the page again.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Postern.Core.Commands;
using Postern.Core.Settings;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace Postern.App.Views.Settings;

internal static class ShortcutRecorderDialog
{
    // Translates a virtual key plus the keyboard layout in effect to the character it produces.
    private const uint MapVkToChar = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);

    /// <summary>
    /// Reads the live key state for the current thread, so modifiers are sampled at the moment the
    /// event is handled.
    /// </summary>
    internal static bool Down(VirtualKey k) => InputKeyboardSource.GetKeyStateForCurrentThread(k).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Space maps to a literal space rather than a word. Keys not listed here and outside the
    /// letter, digit and function-key ranges fall through to the layout lookup in KeyName.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<VirtualKey, string> Named = new()
    {
        [VirtualKey.Enter] = "enter", [VirtualKey.Escape] = "escape", [VirtualKey.Tab] = "tab",
        [VirtualKey.Back] = "backspace", [VirtualKey.Delete] = "delete", [VirtualKey.Space] = " ",
        [VirtualKey.Up] = "arrowup", [VirtualKey.Down] = "arrowdown", [VirtualKey.Left] = "arrowleft", [VirtualKey.Right] = "arrowright",
        [VirtualKey.Home] = "home", [VirtualKey.End] = "end", [VirtualKey.PageUp] = "pageup", [VirtualKey.PageDown] = "pagedown",
        [VirtualKey.Insert] = "insert"
    };

    /// <summary>
    /// A key in this set is swallowed on its own and never becomes a step. That includes the lock
    /// keys.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<VirtualKey> Modifiers = new()
    {
        VirtualKey.Control, VirtualKey.LeftControl, VirtualKey.RightControl,
        VirtualKey.Shift, VirtualKey.LeftShift, VirtualKey.RightShift,
        VirtualKey.Menu, VirtualKey.LeftMenu, VirtualKey.RightMenu,
        VirtualKey.LeftWindows, VirtualKey.RightWindows, VirtualKey.CapitalLock, VirtualKey.Scroll, VirtualKey.NumberKeyLock
    };

    internal static string? KeyName(VirtualKey vk)
    {
        // The order of checks matters: named keys win, then fixed ranges. For example, F5 gives 5
        // - 0 + 1, so "f5".
        if (Named.TryGetValue(vk, out var n)) return n;
        if (vk >= VirtualKey.F1 && vk <= VirtualKey.F24) return "f" + ((int)vk - (int)VirtualKey.F1 + 1);
        if (vk >= VirtualKey.A && vk <= VirtualKey.Z) return ((char)('a' + (vk - VirtualKey.A))).ToString();
        if (vk >= VirtualKey.Number0 && vk <= VirtualKey.Number9) return ((char)('0' + (vk - VirtualKey.Number0))).ToString();
        // Numpad digits get the same names as top-row digits, so NumberPad3 and Number3 both
        // record as "3".
        if (vk >= VirtualKey.NumberPad0 && vk <= VirtualKey.NumberPad9) return ((char)('0' + (vk - VirtualKey.NumberPad0))).ToString();

        var ch = MapVirtualKeyW((uint)vk, MapVkToChar);
        // A result of 0 means the key has no character. A set high bit marks a dead key, and both
        // cases yield no name.
        if (ch == 0 || (ch & 0x80000000) != 0) return null;
        var c = (char)(ch & 0xFFFF);
        // The name is lowercased, so case never carries Shift; Shift travels as its own flag in
        // the combo.
        return char.IsControl(c) ? null : c.ToString().ToLowerInvariant();
    }

    // Captures a shortcut.
    public static async Task<string?> RecordAsync(SettingsContext ctx, string id, System.Collections.Generic.IReadOnlyDictionary<string, string> custom)
    {
        // first holds the first key of a pending two-key sequence. result stays null unless Done
        // accepts a conflict-free combo, so cancelling or closing returns null.
        string? first = null;
        string? result = null;
        DispatcherTimer? timer = null;

        var keysView = new ContentControl { IsTabStop = false, HorizontalAlignment = HorizontalAlignment.Center };
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Style = SettingsUi.StyleRes("BodyTextBlockStyle")
        };
        AutomationProperties.SetAutomationId(status, "shortcuts-recorder-status");
        // Assertive, so screen readers announce status changes such as conflict messages right
        // away.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);

        var body = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        body.Children.Add(keysView);
        body.Children.Add(status);
        var catcher = new UserControl
        {
            Content = new Border
            {
                Child = body, MinHeight = 110, Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                BorderBrush = SettingsUi.Res("ControlStrokeColorDefaultBrush"), Background = SettingsUi.Res("ControlFillColorSecondaryBrush")
            },
            IsTabStop = true, UseSystemFocusVisuals = true
        };
        // The name is kept in step with the status by Show, so the focused catcher reads the
        // current state.
        AutomationProperties.SetName(catcher, "Press the keys… Esc cancels");
        AutomationProperties.SetAutomationId(catcher, "shortcuts-recorder-keys");

        // There is no default button, so Enter does not activate one and can be recorded as a key.
        var d = new ContentDialog
        {
            Title = ShortcutModel.Label(id), Content = catcher, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.None
        };
        AutomationProperties.SetAutomationId(d, "shortcuts-recorder");

        void Show(string? keys, string text, bool clash)
        {
            // A null value hides the key display entirely, as on the initial prompt.
            keysView.Content = keys == null ? null : GeneralUi.Keys(keys);
            keysView.Visibility = keys == null ? Visibility.Collapsed : Visibility.Visible;
            status.Text = text;
            status.Foreground = clash ? SettingsUi.Res("SystemFillColorCriticalBrush") : SettingsUi.Res("TextFillColorPrimaryBrush");
            AutomationProperties.SetName(catcher,
                keys == null ? text : ShortcutModel.Display(keys) + " " + text);
        }

        void Done(string keys)
        {
            // The timer is stopped and first cleared before the conflict check, so after a
            // rejected combo the next key starts a fresh recording. The dialog stays open on
            // conflict because the method returns before Hide.
            timer?.Stop();
            first = null;
            var clash = ShortcutModel.FindConflict(id, keys, custom);
            if (clash != null)
            {
                Show(keys, "is used by “" + ShortcutModel.Label(clash) + "”. Press other keys, or Esc to cancel.", true);
                return;
            }
            result = keys;
            d.Hide();
        }

        void Step(string combo)
        {
            timer?.Stop();
            // Record decides from the pending first key and the new combo whether this cancels,
            // completes, or starts a sequence.
            var step = ShortcutModel.Record(first, combo);
            switch (step.Kind)
            {
                case "cancel": d.Hide(); return;
                case "done": Done(step.Keys!); return;
                default:
                    first = step.First!;
                    Show(first, "then… (a second key, or wait)", false);
                    // A fresh timer is made for each pending step; any earlier one was stopped
                    // above. If no second key arrives within SequenceWindow, the tick commits the
                    // first key alone.
                    timer = new DispatcherTimer { Interval = ShortcutMatcher.SequenceWindow };
                    // first may already be null if Done ran in the meantime, so the tick commits
                    // nothing then.
                    timer.Tick += (_, _) => { timer.Stop(); if (first != null) Done(first); };
                    timer.Start();
                    return;
            }
        }

        d.PreviewKeyDown += (_, e) =>
        {
            var key = e.Key;
            if (Modifiers.Contains(key)) { e.Handled = true; return; }
            var hasC = Down(VirtualKey.Control);
            var hasA = Down(VirtualKey.Menu);
            var hasS = Down(VirtualKey.Shift);
            // Ctrl+Alt on some layouts produces a printable character: leave it to CharacterReceived.
            var viaChar = hasC && hasA;
            // This handler takes named keys, F1–F24, and keys pressed with exactly one of Ctrl or
            // Alt. Everything else is left to CharacterReceived. Ctrl+K arrives here as "k" with
            // the Ctrl flag. A plain K or Shift+K returns here and is taken from its character
            // instead. Ctrl+Alt+Enter is still taken here, because Enter is named.
            if (!Named.ContainsKey(key) && !(key >= VirtualKey.F1 && key <= VirtualKey.F24) && !((hasC || hasA) && !viaChar)) return;
            // The event is marked handled even when KeyName finds no name, so such a key records
            // nothing.
            e.Handled = true;
            var name = KeyName(key);
            if (name != null) Step(ShortcutModel.Combo(name, hasC, hasA, hasS, false));
        };

        // Printable keys (and AltGr combos that produce one): the layout tells us which key it is.
        d.CharacterReceived += (_, e) =>
        {
            var c = e.Character;
            // Whitespace is skipped because Space, Tab and Enter are named keys taken in
            // PreviewKeyDown.
            if (char.IsControl(c) || char.IsWhiteSpace(c) || char.IsSurrogate(c)) return;
            var hasC = Down(VirtualKey.Control);
            var hasA = Down(VirtualKey.Menu);
            // Ctrl-only or Alt-only presses were already recorded in PreviewKeyDown. Only no
            // modifier or Ctrl+Alt gets past this check, and the final flag marks the Ctrl+Alt
            // case.
            if ((hasC || hasA) && !(hasC && hasA)) return;
            e.Handled = true;
            Step(ShortcutModel.Combo(c.ToString(), hasC, hasA, Down(VirtualKey.Shift), hasC && hasA));
        };

        d.Opened += (_, _) => catcher.Focus(FocusState.Programmatic);
        // Stops a pending sequence timer so its tick cannot fire after the dialog has gone.
        d.Closed += (_, _) => timer?.Stop();
        Show(null, "Press the keys… Esc cancels", false);
        await ctx.ShowDialogAsync(d);
        return result;
    }
}

public sealed class ShortcutsPage : SettingsPage
{
    private readonly PageBuilder _page;
    /// <summary>
    /// Guards Build so the page is built once; later setting changes only refresh.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Collects the refresh callbacks registered by rows, run by OnSettings.
    /// </summary>
    private readonly LiveSettings _live = new();

    public ShortcutsPage(SettingsContext ctx) : base(ctx)
    {
        _page = NewPage("Keyboard shortcuts", "Press ? on any screen to see them all. Ctrl+K opens the command palette.");
        Hook(() => Ctx.SettingsChanged += OnSettings, () => Ctx.SettingsChanged -= OnSettings);
        // Until settings arrive, a spinner stands in; OnSettings builds the page when they do, and
        // Build clears the spinner.
        if (Ctx.SettingsLoaded) Build();
        else _page.Body.Children.Add(SettingsUi.Spinner(20));
    }

    // Everything a shortcut row shows is derived from settings:
    // refresh in place instead of rebuilding, so focus survives a change from elsewhere.
    private void OnSettings()
    {
        if (!_built) { if (Ctx.SettingsLoaded) Build(); return; }
        _live.Refresh();
    }

    private Dictionary<string, string> Custom() => GeneralUi.StringMap(Ctx.Account, "customShortcuts");

    /// <summary>
    /// Writes the whole map back. With custom {a:"x", b:"y"}, SetKeys("a", null) saves {b:"y"},
    /// while SetKeys("a", "") saves {a:"", b:"y"}.
    /// </summary>
    private Task SetKeys(string id, string? keys)
    {
        var next = new System.Text.Json.Nodes.JsonObject();
        foreach (var (k, v) in Custom()) if (k != id) next[k] = v;
        if (keys != null) next[id] = keys; // "" means unbound; removing the pair means the default
        return Ctx.SetAccountAsync("customShortcuts", next);
    }

    /// <summary>
    /// Turns ids into automation-id fragments, so "a.b" becomes "a-b".
    /// </summary>
    private static string Safe(string id) => id.Replace('.', '-');

    private void Build()
    {
        _built = true;
        _page.Body.Children.Clear();
        var top = SettingsUi.Section(_page.Body, id: "shortcuts-section");
        top.Children.Add(SettingsUi.Card(
            "Single-key shortcuts",
            "Turn off if you use a screen reader or keyboard tools that use the same keys. Shortcuts with Ctrl keep working.",
            _live.Switch(() => Ctx.A("shortcuts", "default") == "default", v => Ctx.SetAccountAsync("shortcuts", v ? "default" : "off"),
                "Single-key shortcuts", "shortcuts-single-key"), Glyphs.Keyboard, "shortcuts-single-key-card"));

        foreach (var group in ShortcutModel.Groups)
        {
            // The group's id is the lowercased name with spaces hyphenated; "Message list" gives
            // "shortcuts-group-message-list".
            var stack = SettingsUi.Section(_page.Body, group, id: "shortcuts-group-" + group.ToLowerInvariant().Replace(' ', '-'));
            foreach (var x in ShortcutModel.All.Where(x => x.Group == group))
                stack.Children.Add(x.Rebindable ? Row(x) : SendRow(x));
            foreach (var (id, label, _, keys) in ShortcutModel.Fixed.Where(f => f.Group == group))
                stack.Children.Add(SettingsUi.Card(label, "Always this key.", GeneralUi.Keys(keys), null, "shortcuts-row-" + Safe(id)));
        }
    }

    // Send follows Reading & sending ▸ Send with: shown for discoverability, not remappable.
    private Border SendRow(ShortcutDef x)
    {
        // "mod+enter" is used when the account has no sendShortcut value.
        var keys = new ContentControl { IsTabStop = false, Content = GeneralUi.Keys(Ctx.A("sendShortcut", "mod+enter")) };
        _live.Add(() => keys.Content = GeneralUi.Keys(Ctx.A("sendShortcut", "mod+enter")));
        var caption = GeneralUi.CaptionWithLink("Follows “Send with”.", "Change it in Reading & sending", () => Ctx.Navigate("reading"), "shortcuts-send-with-link");
        return SettingsUi.Card(x.Label, caption, keys, null, "shortcuts-row-" + Safe(x.Id));
    }

    private Border Row(ShortcutDef x)
    {
        var sid = Safe(x.Id);
        var clashText = SettingsUi.FieldError(null, "shortcuts-clash-" + sid);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        string? drawn = null;
        void Draw()
        {
            var custom = Custom();
            // The indexer expects Resolve's result to contain every rebindable id.
            var keys = ShortcutModel.Resolve(custom)[x.Id];
            var isDefault = !custom.ContainsKey(x.Id);
            var clash = ShortcutModel.FindConflict(x.Id, keys, custom);
            SettingsUi.SetError(clashText, clash == null ? null : "Also used by “" + ShortcutModel.Label(clash) + "”: only one of them works. Change one.");
            // The buttons are rebuilt only when the keys or their default state change, so focus
            // on them survives unrelated refreshes. The clash text above is updated on every call.
            var sig = keys + "|" + isDefault;
            if (sig == drawn) return;
            drawn = sig;
            controls.Children.Clear();
            var row = SettingsUi.HStack(6, GeneralUi.Keys(keys, "shortcuts-keys-" + sid));
            // The alternate key is shown only while the default is in effect, and only the first
            // alternate.
            if (isDefault)
                foreach (var alt in (x.Alt ?? []).Take(1))
                { var or = SettingsUi.Caption("or"); or.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(or); row.Children.Add(GeneralUi.Keys(alt)); }
            row.Margin = new Thickness(0, 0, 8, 0);
            controls.Children.Add(row);
            controls.Children.Add(SettingsUi.Button("Change", () => Change(x), ButtonKind.Subtle, null, "shortcuts-change-" + sid));
            // Remove appears only while something is bound and unbinds it with an empty string.
            // Reset appears only when a custom entry exists and removes it.
            if (keys.Length > 0) controls.Children.Add(SettingsUi.Button("Remove", () => SetKeys(x.Id, ""), ButtonKind.Subtle, null, "shortcuts-remove-" + sid));
            if (!isDefault) controls.Children.Add(SettingsUi.Button("Reset", () => SetKeys(x.Id, null), ButtonKind.Subtle, null, "shortcuts-reset-" + sid));
        }
        Draw();
        // Keys change, but also the other shortcuts can now collide with this one.
        _live.Add(Draw);
        return SettingsUi.Card(x.Label, clashText, controls, null, "shortcuts-row-" + sid);
    }

    private async Task Change(ShortcutDef x)
    {
        var keys = await ShortcutRecorderDialog.RecordAsync(Ctx, x.Id, Custom());
        // A null result means the recording was cancelled, so nothing is saved.
        if (keys == null) return;
        Ctx.Saved("Shortcut changed");
        await SetKeys(x.Id, keys);
    }
}
