/*
 * Builds the appearance settings page and keeps its controls in step with the account's synced
 * values. The constructor shows a spinner until settings are loaded. The first SettingsChanged
 * after loading builds the cards, and later events only run the LiveSettings refreshes, so the
 * controls move in place. Each choice reads its value through Ctx.A or Ctx.ABool with a default
 * and writes through Ctx.SetAccountAsync. The accent row mixes preset swatches with a custom
 * circle backed by a ColorPicker. It commits preset clicks at once, waits for picker changes to
 * settle, and repaints on remote changes unless a pick is still pending.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// Theme, accent, density, the reading-pane choice, folding and time format.
/// All of them sync like the rest of the account's settings.
public sealed class AppearancePage : SettingsPage
{
    /// <summary>
    /// Holds the page shell; Build replaces whatever its Body contains.
    /// </summary>
    private readonly PageBuilder _page;
    /// <summary>
    /// Set once Build has run; OnSettings uses it to choose between a first build and a refresh.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Collects the refresh action of every live control created in Build, including the accent
    /// row's own refresh.
    /// </summary>
    private readonly LiveSettings _live = new();

    public AppearancePage(SettingsContext ctx) : base(ctx)
    {
        _page = NewPage("Appearance", "Synced to all your devices.");

        // Appearance syncs with the account and can land while this page is
        // open; rather than rebuilding, the choices just follow the new values
        // in place.
        Hook(() => Ctx.SettingsChanged += OnSettings, () => Ctx.SettingsChanged -= OnSettings);

        // If values are not loaded yet, the spinner stands in until OnSettings sees SettingsLoaded
        // and calls Build, whose Clear removes it.
        if (Ctx.SettingsLoaded)
            Build();
        else
            _page.Body.Children.Add(SettingsUi.Spinner());
    }

    private void OnSettings()
    {
        // Before the first build an event only matters once settings are loaded, and a fresh build
        // already shows current values, so no refresh follows it.
        if (!_built)
        {
            if (Ctx.SettingsLoaded) Build();
            return;
        }
        // After the build, the controls registered with _live reread their values without being
        // rebuilt.
        _live.Refresh();
    }

    /// <summary>
    /// Writes one string setting to the account; the returned task is not awaited.
    /// </summary>
    private void Set(string key, string value) => Ctx.SetAccountAsync(key, value);

    private void Build()
    {
        // Marked before building, so any later event goes to Refresh rather than a second build.
        _built = true;
        _page.Body.Children.Clear();
        var section = SettingsUi.Section(_page.Body, id: "appearance-section");

        // Each Choice pairs stored values with labels, and its getter supplies the default, such
        // as "system" here, when the account has none; a stored value outside the list leaves the
        // combo without a selection.
        section.Children.Add(SettingsUi.Card("Theme", id: "appearance-theme-card",
            control: _live.Choice(new[]
            {
                ("light", "Light"), ("dark", "Dark"), ("system", "System"),
            }, () => Ctx.A("theme", "system"), v => Set("theme", v), "Theme", "appearance-theme"),
            glyph: Glyphs.Of(0xE790)));

        section.Children.Add(SettingsUi.Card("Accent color",
            SettingsUi.VStack(1, new UIElement[]
            {
                SettingsUi.Caption("The color of selected items and main buttons."),
                SettingsUi.Caption("Applies to the web and phone apps."),
            }),
            control: AccentPicker(),
            glyph: Glyphs.Of(0xE771),
            id: "appearance-accent-card"));

        section.Children.Add(SettingsUi.Card("Density",
            "Compact fits more conversations on screen.",
            _live.Choice(new[] { ("comfortable", "Comfortable"), ("compact", "Compact") },
                () => Ctx.A("density", "comfortable"), v => Set("density", v), "Density", "appearance-density"),
            glyph: Glyphs.Of(0xE8FD), id: "appearance-density-card"));

        section.Children.Add(SettingsUi.Card("Reading pane",
            "Where an open conversation appears next to the list.",
            _live.Choice(new[] { ("right", "Right"), ("bottom", "Bottom"), ("off", "Off") },
                () => Ctx.A("readingPane", "right"), v => Set("readingPane", v),
                "Reading pane", "appearance-reading-pane"),
            glyph: Glyphs.Of(0xE89F), id: "appearance-reading-pane-card"));

        // The switch writes a bool rather than a string, so it calls SetAccountAsync directly
        // instead of going through Set.
        section.Children.Add(SettingsUi.Card("Fold messages you've read",
            "In a conversation, only the newest and unread messages open in " +
            "full. Turn off to open every message.",
            _live.Switch(() => Ctx.ABool("conversationView", true),
                v => _ = Ctx.SetAccountAsync("conversationView", v), "Fold messages you've read", "appearance-fold"),
            glyph: Glyphs.Of(0xE8BD), id: "appearance-fold-card"));

        section.Children.Add(SettingsUi.Card("Time format", control: _live.Choice(new[]
            {
                ("system", "System"), ("12h", "12-hour"), ("24h", "24-hour"),
            }, () => Ctx.A("timeFormat", "system"), v => Set("timeFormat", v), "Time format", "appearance-time-format"),
            glyph: Glyphs.Clock, id: "appearance-time-format-card"));
    }

    // -------------------------------------------------------------------- accent ---

    private static readonly string[] Accents =
        ["#3b6cf6", "#4b63e6", "#7a5af8", "#d9467a", "#e0623f", "#169873", "#0e7490", "#17181c"];

    /// The swatch row: a circle per preset and one for the reader's own color.
    private StackPanel AccentPicker()
    {
        // Runs the stored accent through HexColor and lowercases it so it compares equal to the
        // lowercase presets; when HexColor returns null the first preset is used.
        string Shown() => SettingsValidation.HexColor(Ctx.A("accent", "#3b6cf6"))?.ToLowerInvariant() ?? "#3b6cf6";

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Names the row as a whole for assistive tools; each swatch gets its own name in Swatch.
        AutomationProperties.SetName(row, "Accent color");
        AutomationProperties.SetAutomationId(row, "appearance-accent");

        // The color the row currently displays; it can run ahead of the stored value while a
        // picker change waits for its timer.
        string shown = Shown();
        // Each preset hex kept with its button, so Show can press exactly the matching one.
        var buttons = new List<(string Hex, ToggleButton Button)>();
        // Assigned only after the presets are built, so Show must not run before then.
        ToggleButton custom = null;
        Ellipse customFill = null;

        // Only the circle that is the color is pressed; a color that is none
        // of the presets fills and presses the custom circle.
        void Show(string color)
        {
            // Recording the color here lets ColorChanged and the refresh skip colors that are
            // already displayed.
            shown = color;
            foreach (var (c, t) in buttons) t.IsChecked = c == color;
            // Example: "#169873" is in Accents, so its preset is pressed and the custom circle is
            // cleared; "#123456" is not, so every preset is unpressed and the custom circle is
            // pressed and filled with that color.
            bool ours = Array.IndexOf(Accents, color) < 0;
            custom.IsChecked = ours;
            customFill.Fill = ours ? SettingsUi.BrushOf(color) : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        // Committing is separate from showing so the store round-trip doesn't
        // ride along with every tick of a live picker.
        void Commit(string color)
        {
            // Comparing with the stored value rather than with shown skips writes that would store
            // what the account already holds, such as a preset clicked a second time.
            if (color == Shown()) return;
            Ctx.SetAccountAsync("accent", color);
        }

        foreach (var c in Accents)
        {
            // Presets discard the fill, since only the custom circle is repainted later.
            var b = Swatch(c, c, out _);
            AutomationProperties.SetAutomationId(b, "appearance-accent-" + c.TrimStart('#'));
            // Clicking a ToggleButton flips its own IsChecked, so Show runs first to restore the
            // one-pressed rule, and then the value is committed at once.
            b.Click += (_, _) => { Show(c); Commit(c); };
            buttons.Add((c, b));
            row.Children.Add(b);
        }

        // A null color makes the custom circle start transparent; customFill is kept so Show can
        // paint it later.
        custom = Swatch(null, "Custom color", out customFill);
        AutomationProperties.SetAutomationId(custom, "appearance-accent-custom");

        // The plus glyph sits on top of the circle, inside the Grid that Swatch set as the
        // button's Content.
        var plus = SettingsUi.Icon(Glyphs.Add, 10);
        plus.HorizontalAlignment = HorizontalAlignment.Center;
        ((Grid)custom.Content).Children.Add(plus);

        // Alpha is off, so picks are opaque colors; the picker opens on the color currently
        // displayed.
        var picker = new ColorPicker
        {
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Color = SettingsUi.ParseColor(shown),
        };
        var flyout = new Flyout { Content = picker };

        // The open guard keeps the reset on reopen from counting as a pick.
        bool opening = false;
        // One timer per burst of changes; each new change stops the previous timer, so that timer
        // never fires.
        DispatcherTimer timer = null;
        picker.ColorChanged += (s, e) =>
        {
            if (opening) return;
            var next = SettingsUi.ToHex(e.NewColor);
            // A change to the color already displayed neither repaints the row nor restarts the
            // timer.
            if (next == shown) return;
            Show(next);
            timer?.Stop();
            // With changes at 0, 100 and 200 ms, the first two timers are stopped and only the
            // last one commits, at 550 ms, with the final color.
            timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
            // Stopping in the tick makes the timer fire once and clears IsEnabled, which the
            // refresh below checks.
            timer.Tick += (_, _) => { timer.Stop(); Commit(next); };
            timer.Start();
        };
        // The click also flips the custom toggle, and Show(shown) undoes that before the flyout
        // opens.
        custom.Click += (_, _) =>
        {
            // A reopen snaps the control back to what the reader actually has.
            Show(shown);
            opening = true;
            picker.Color = SettingsUi.ParseColor(shown);
            opening = false;
            flyout.ShowAt(custom);
        };

        row.Children.Add(custom);
        // Initial paint, run once every button and customFill exist.
        Show(shown);

        // Other devices change it too, so a change that lands while no pick is
        // waiting to be committed repaints the row.
        _live.Add(() =>
        {
            // While a timer is pending the store still holds an older color, and repainting now
            // would undo the reader's pick.
            if (timer?.IsEnabled == true) return;
            var now = Shown();
            if (now != shown) Show(now);
        });

        return row;

        // Transparent for "custom" until it holds a color.
        static ToggleButton Swatch(string color, string name, out Ellipse fill)
        {
            // A fixed 22 by 22 grid holds the circle, so the custom button can layer its plus
            // glyph on top of it.
            var dot = new Grid { Width = 22, Height = 22 };
            fill = new Ellipse
            {
                Fill = color is null ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : SettingsUi.BrushOf(color),
                Stroke = SettingsUi.Res("ControlStrokeColorDefaultBrush"),
                StrokeThickness = 1,
            };
            dot.Children.Add(fill);

            // A corner radius of 14 rounds the 28-wide button (22 for the dot plus 3 padding on
            // each side) into a circle.
            var b = new ToggleButton
            {
                Content = dot,
                Padding = new Thickness(3),
                MinWidth = 0,
                MinHeight = 0,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(2),
            };
            // The same text serves as tooltip and accessible name: the hex value for presets, and
            // "Custom color" for the custom circle.
            ToolTipService.SetToolTip(b, name);
            AutomationProperties.SetName(b, name);

            return b;
        }
    }
}
