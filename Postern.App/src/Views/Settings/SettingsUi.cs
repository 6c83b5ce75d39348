/*
 * Builds the settings screens' shared controls in code: page shells, sections, cards, buttons,
 * switches, text boxes, badges, color pickers, QR codes and dialogs. Colors come through Res and
 * ThemeValue, which search the application's theme dictionaries for the active theme key before
 * falling back to the normal resource lookup. Most builders set automation names and ids and wire
 * a callback. Toggle, Choice, SavedTextBox and ColorPicker keep a captured last-known value, so
 * the callback runs only on a real change. Card is the base for ClickCard, and CardBorder is the
 * base for Card and Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Postern.App.Services;
using Postern.Core.Settings;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace Postern.App.Views.Settings;

/// Settings design helpers. Each exists in many panes and must look and behave the same everywhere.
public static class SettingsUi
{
    /// <summary>
    /// Upper bound on the width of a page's content column; Page applies it to the padded content
    /// stack.
    /// </summary>
    public const double MaxContentWidth = 1000;

    /// <summary>
    /// Theme dictionary key used by every Res and ThemeValue lookup; it is recomputed on each read,
    /// so results follow the current system and app settings.
    /// </summary>
    public static string ThemeKey
    {
        get
        {
            // High contrast wins over any light or dark choice; an exception while reading the
            // accessibility setting is swallowed and the light/dark logic runs instead.
            try { if (new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast) return "HighContrast"; } catch { }
            // An explicit Light or Dark from AppTheme.Requested maps directly; any other value
            // defers to the application's own RequestedTheme, where anything but Dark counts as
            // Light.
            return AppTheme.Requested switch
            {
                ElementTheme.Light => "Light",
                ElementTheme.Dark => "Dark",
                _ => Application.Current.RequestedTheme == ApplicationTheme.Dark ? "Dark" : "Light",
            };
        }
    }

    /// A brush for the active theme: a "...Brush" key is first read as its color resource for that theme
    /// and wrapped in a new solid brush; otherwise the brush resource itself is used.
    public static Brush Res(string key)
    {
        // For example "TextFillColorSecondaryBrush" is looked up as "TextFillColorSecondary" (the
        // last five characters removed), and a Color found there becomes a fresh SolidColorBrush;
        // a key without the suffix, or a missing color, goes to the brush lookup.
        if (key.EndsWith("Brush", StringComparison.Ordinal))
            if (FindInTheme(Application.Current.Resources, ThemeKey, key[..^5], 0) is Color color)
                return new SolidColorBrush(color);

        // The cast assumes the resource found is a Brush.
        return (Brush)ThemeValue(key);
    }

    /// The resource's value for the active theme, falling back to the application's own lookup.
    public static object ThemeValue(string key)
    {
        // The theme key is read once so the whole search uses one theme.
        var theme = ThemeKey;
        // When no theme dictionary holds the key, the application's resource indexer decides.
        return FindInTheme(Application.Current.Resources, theme, key, 0) ?? Application.Current.Resources[key];
    }

    /// <summary>
    /// Depth-first search: the dictionary's own entry for the theme comes first, then each merged
    /// dictionary in order, recursively; the first hit wins. Dictionaries nested more than six
    /// merges deep are not searched.
    /// </summary>
    private static object? FindInTheme(ResourceDictionary d, string theme, string key, int depth)
    {
        if (depth > 6)
            return null;
        // Only a theme entry that is itself a ResourceDictionary and contains the key counts as a
        // hit.
        if (d.ThemeDictionaries.TryGetValue(theme, out var t) && t is ResourceDictionary td && td.TryGetValue(key, out var tv))
            return tv;
        // For the "Dark" key only, a "Default" theme dictionary is also consulted; Light and
        // HighContrast do not fall back to it.
        if (theme == "Dark" && d.ThemeDictionaries.TryGetValue("Default", out var def) && def is ResourceDictionary dd && dd.TryGetValue(key, out var dv))
            return dv;

        foreach (var m in d.MergedDictionaries)
            if (FindInTheme(m, theme, key, depth + 1) is { } found)
                return found;
        return null;
    }

    /// <summary>
    /// Plain application lookup for styles, without the theme search; the cast expects a Style.
    /// </summary>
    public static Style StyleRes(string key) => (Style)Application.Current.Resources[key];

    // -- Page shell ---------------------------------------------------------

    public static PageBuilder Page(string title, string? description = null)
    {
        // Holds the page's sections; its bottom margin leaves room after the last one.
        var stack = new StackPanel { Spacing = 28, Margin = new Thickness(0, 0, 0, 40) };
        var header = new TextBlock { Text = title, Style = StyleRes("TitleTextBlockStyle"), TextWrapping = TextWrapping.Wrap };
        // Marks the title as the page's top-level heading for assistive technology.
        AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level1);
        // The description block is always created but stays collapsed when the description is null
        // or empty, so it can be filled in later without changing the layout.
        var sub = new TextBlock { Text = description ?? "", Style = StyleRes("BodyTextBlockStyle"), Foreground = Res("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, Visibility = string.IsNullOrEmpty(description) ? Visibility.Collapsed : Visibility.Visible, Margin = new Thickness(0, 6, 0, 0) };

        // Title column stretches; the tool column sizes to its content at the right.
        var header2 = new Grid { ColumnSpacing = 16 };
        header2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleBlock = new StackPanel();
        titleBlock.Children.Add(header);
        titleBlock.Children.Add(sub);
        header2.Children.Add(titleBlock);
        var headerTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Header tools go in the second, auto-sized column, top-aligned with the title.
        Grid.SetColumn(headerTools, 1);
        header2.Children.Add(headerTools);

        // Content is capped at MaxContentWidth and padded on the sides and top.
        var content = new StackPanel { Spacing = 24, MaxWidth = MaxContentWidth, Padding = new Thickness(40, 28, 40, 0) };
        content.Children.Add(header2);
        content.Children.Add(stack);

        // Only vertical scrolling is possible; horizontal scrolling is disabled so wide content
        // must wrap or shrink.
        var scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // The scroll viewer, the section stack, the header tool area and both header text blocks
        // are handed to PageBuilder.
        return new PageBuilder(scroll, stack, headerTools, header, sub);
    }

    /// <summary>
    /// A menu entry for MoreButton; an empty Label makes a separator, and the other fields are then
    /// ignored.
    /// </summary>
    public sealed record MenuItem(string Label, Action OnClick, string? Glyph = null, bool Danger = false, bool Enabled = true, string? Id = null);

    /// A section: an optional heading and description above a stack of rows, added to the parent. Returns the rows.
    public static StackPanel Section(Panel parent, string? title = null, string? description = null, bool danger = false, string? id = null)
    {
        // Heading, description and rows share this outer stack, which is what gets added to the
        // parent.
        var outer = new StackPanel { Spacing = 4 };
        if (title != null)
        {
            // Without a description, the title gets a 4-pixel bottom margin to keep the gap before
            // the rows.
            var t = new TextBlock { Text = title, Style = StyleRes("BodyStrongTextBlockStyle"), Margin = new Thickness(1, 0, 0, description == null ? 4 : 0) };
            if (danger) t.Foreground = Res("SystemFillColorCriticalBrush");
            // Section titles are second-level headings under the page's level-one title.
            AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
            outer.Children.Add(t);
        }
        if (description != null)
            outer.Children.Add(new TextBlock { Text = description, Style = StyleRes("CaptionTextBlockStyle"), Foreground = Res("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1, 0, 0, 6) });
        var rows = new StackPanel { Spacing = 4 };
        // The automation id goes on the returned rows, not on the heading.
        if (id != null) AutomationProperties.SetAutomationId(rows, id);
        outer.Children.Add(rows);

        // The section joins the parent here, so the caller only needs the returned rows.
        parent.Children.Add(outer);
        return rows;
    }

    /// A standard setting row: a name, optional description and a control at the right.
    public static Border Card(object header, object? description = null, UIElement? control = null, string? glyph = null, string? id = null, bool stack = false, bool danger = false)
    {
        // Three columns: glyph (auto), text (star) and control (auto). The second row is used only
        // when the control is stacked under the text.
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 10, MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        if (glyph != null)
        {
            // A glyph always sits in column 0, top-aligned so it stays level with the first line
            // of a wrapping header.
            var icon = Icon(glyph, 20);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(2, 0, 4, 0);
            if (danger) icon.Foreground = Res("SystemFillColorCriticalBrush");
            grid.Children.Add(icon);
        }

        var stackText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        // A UIElement header is used as given; any other value becomes a wrapping text block of
        // its ToString(), with null giving an empty line.
        stackText.Children.Add(header is UIElement u ? u : new TextBlock
        {
            Text = header?.ToString() ?? "",
            Style = StyleRes("BodyTextBlockStyle"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = danger ? Res("SystemFillColorCriticalBrush") : Res("TextFillColorPrimaryBrush"),
        });
        // A UIElement description is added as is; a non-empty string becomes a Caption; an empty
        // string, null or any other type adds nothing.
        if (description is UIElement d) stackText.Children.Add(d);
        else if (description is string s && s.Length > 0) stackText.Children.Add(Caption(s));
        Grid.SetColumn(stackText, 1);
        grid.Children.Add(stackText);

        if (control != null)
        {
            // Stacked: the control moves under the text in row 1, spanning the text and control
            // columns.
            if (stack)
            {
                Grid.SetRow((FrameworkElement)control, 1);
                Grid.SetColumn((FrameworkElement)control, 1);
                Grid.SetColumnSpan((FrameworkElement)control, 2);
                // A right-aligned control would leave the rest of the stacked row empty, so it is
                // stretched across it; other alignments are kept.
                if (control is FrameworkElement fe && fe.HorizontalAlignment == HorizontalAlignment.Right) fe.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            else
            {
                // Side by side: the control takes the auto column and is centered vertically
                // against the text.
                Grid.SetColumn((FrameworkElement)control, 2);
                if (control is FrameworkElement fe2) fe2.VerticalAlignment = VerticalAlignment.Center;
            }
            grid.Children.Add(control);
        }

        // The card look (background, stroke, padding, minimum height) comes from CardBorder,
        // shared with Empty and other panes.
        var border = CardBorder(grid);
        if (id != null) AutomationProperties.SetAutomationId(border, id);
        // Only a string header names the card for automation; an element header leaves the name
        // unset.
        if (header is string name) AutomationProperties.SetName(border, name);
        return border;
    }

    /// A bordered card holding arbitrary content (a banner, a list, an editor).
    public static Border CardBorder(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Background = Res("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = Res("CardStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = padding ?? new Thickness(16, 12, 16, 12),
        MinHeight = 68,
    };

    /// A whole card that acts as a button: the destination of a setting that opens another surface.
    public static Button ClickCard(string header, string description, Action onClick, string? glyph = null, string? id = null, UIElement? trailing = null)
    {
        // The chevron always ends the card; a trailing element is placed before it in a horizontal
        // stack.
        var chevron = Icon(Glyphs.ChevronRight, 12);
        UIElement tail = chevron;
        if (trailing != null)
            tail = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { trailing, chevron },
            };
        // Card builds the same grid layout as an ordinary setting row.
        var content = Card(header, description, tail, glyph);
        // The grid is taken out of the card border because an element can have only one parent;
        // the button takes it as content instead.
        var inner = content.Child;
        content.Child = null;
        // The button repeats CardBorder's padding, height, corners and colors so it looks like a
        // card.
        var button = new Button
        {
            Content = inner,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16, 12, 16, 12),
            MinHeight = 68,
            CornerRadius = new CornerRadius(4),
            Background = Res("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Res("CardStrokeColorDefaultBrush"),
        };
        // Click arguments are dropped; the callback takes none.
        button.Click += (_, _) => onClick();
        AutomationProperties.SetName(button, header);
        if (id != null) AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>
    /// Null entries are skipped, so callers can pass optional parts inline.
    /// </summary>
    public static StackPanel HStack(double spacing = 8, params UIElement?[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        foreach (var i in items) if (i != null) p.Children.Add(i);
        return p;
    }

    /// <summary>
    /// Vertical counterpart of HStack; null entries are skipped the same way.
    /// </summary>
    public static StackPanel VStack(double spacing = 8, params UIElement?[] items)
    {
        var p = new StackPanel { Spacing = spacing };
        foreach (var i in items) if (i != null) p.Children.Add(i);
        return p;
    }

    // -- Text ---------------------------------------------------------------

    public static TextBlock Text(string text, string style = "BodyTextBlockStyle", bool wrap = true, bool secondary = false)
    {
        // Without wrapping, overflow is cut with an ellipsis at a character boundary instead of
        // spilling out.
        var t = new TextBlock
        {
            Text = text,
            Style = StyleRes(style),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // Secondary text is the quieter explanation beside the main line.
        if (secondary) t.Foreground = Res("TextFillColorSecondaryBrush");
        return t;
    }

    public static TextBlock Strong(string text) => Text(text, "BodyStrongTextBlockStyle");
    /// <summary>
    /// Same secondary caption look as the descriptions in Section and Card.
    /// </summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        Style = StyleRes("CaptionTextBlockStyle"),
        Foreground = Res("TextFillColorSecondaryBrush"),
        TextWrapping = TextWrapping.Wrap,
    };
    /// A hint or explanation for a setting.
    public static TextBlock Hint(string text) => Caption(text);

    /// An error line under a setting: hidden while empty, and announced politely when it changes.
    public static TextBlock FieldError(string? text = null, string? id = null)
    {
        // Null and empty text both start collapsed, so the field takes no space until it has an
        // error.
        var t = new TextBlock
        {
            Text = text ?? "",
            Style = StyleRes("CaptionTextBlockStyle"),
            Foreground = Res("SystemFillColorCriticalBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible,
        };
        if (id != null) AutomationProperties.SetAutomationId(t, id);
        // The polite live setting lets screen readers announce changed error text without
        // interrupting.
        AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Polite);
        return t;
    }

    /// <summary>
    /// Pair of FieldError: sets the text and uses the same rule for visibility, so empty or null
    /// hides the line again.
    /// </summary>
    public static void SetError(TextBlock t, string? text)
    {
        t.Text = text ?? "";
        t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // -- Controls -----------------------------------------------------------

    public static TextBlock Mono(string text, double size = 14) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        FontSize = size,
        IsTextSelectionEnabled = true,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The second font family is the fallback when the first is not installed.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 16) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
    };

    /// <summary>
    /// A new Style is built on every read, based on the default button style with critical-colored
    /// background and border and white text.
    /// </summary>
    public static Style DangerButtonStyle
    {
        get
        {
            var s = new Style(typeof(Button)) { BasedOn = StyleRes("DefaultButtonStyle") };
            s.Setters.Add(new Setter(Control.BackgroundProperty, Res("SystemFillColorCriticalBrush")));
            s.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.White)));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, Res("SystemFillColorCriticalBrush")));
            return s;
        }
    }

    public static Button Button(string text, Action onClick, ButtonKind kind = ButtonKind.Standard, string? glyph = null, string? id = null)
    {
        // With a glyph the content becomes an icon-and-text stack; the automation name below is
        // always the plain text.
        var b = new Button { Content = glyph != null ? HStack(8, Icon(glyph, 14), new TextBlock { Text = text }) : text };
        // Standard keeps the default look; Subtle only makes background and border transparent.
        switch (kind)
        {
            case ButtonKind.Accent: b.Style = StyleRes("AccentButtonStyle"); break;
            case ButtonKind.Danger: b.Style = DangerButtonStyle; break;
            case ButtonKind.Subtle:
                b.Background = new SolidColorBrush(Colors.Transparent);
                b.BorderBrush = new SolidColorBrush(Colors.Transparent);
                break;
        }
        b.Click += (_, _) => onClick();
        AutomationProperties.SetName(b, text);
        if (id != null) AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    /// A button whose click does async work: it disables and shows a progress ring until the awaited work finishes.
    public static Button AsyncButton(string text, Func<Task> onClick, ButtonKind kind = ButtonKind.Standard, string? glyph = null, string? id = null)
    {
        // Declared first so the lambda can refer to the button it is attached to; the lambda runs
        // only on a click, after the assignment has completed.
        Button b = null!;
        b = Button(text, async () =>
        {
            // A disabled button means the previous run has not finished; this guard is the only
            // thing stopping overlapping runs.
            if (!b.IsEnabled) return;
            // The original content is saved so the finally block can restore the label or the
            // glyph-and-label stack exactly.
            var content = b.Content;
            b.IsEnabled = false;
            b.Content = HStack(8, new ProgressRing { Width = 14, Height = 14, IsActive = true }, new TextBlock { Text = text });
            // Restoring in finally re-enables the button even when the work throws.
            try { await onClick(); }
            finally
            {
                b.Content = content;
                b.IsEnabled = true;
            }
        }, kind, glyph, id);
        return b;
    }

    /// Transparent button showing only an icon: for example remove this person.
    public static Button IconButton(string glyph, string label, Action onClick, string? id = null)
    {
        // Icon only, so the tooltip and automation name carry the label.
        var b = new Button
        {
            Content = Icon(glyph, 14),
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = new SolidColorBrush(Colors.Transparent),
        };
        ToolTipService.SetToolTip(b, label);
        AutomationProperties.SetName(b, label);
        if (id != null) AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static HyperlinkButton Link(string text, Action onClick, string? id = null)
    {
        // Zero padding keeps the link in line with surrounding text.
        var b = new HyperlinkButton { Content = text, Padding = new Thickness(0) };
        b.Click += (_, _) => onClick();
        if (id != null) AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    /// A button whose press opens a menu of actions. Use it wherever a row carries a menu of actions.
    public static Button MoreButton(string label, string? id, params MenuItem[] items)
    {
        var flyout = new MenuFlyout();
        foreach (var item in items)
        {
            // Null items are skipped instead of failing.
            if (item == null) continue;
            // An empty label adds a separator; the entry's other fields are ignored.
            if (item.Label.Length == 0)
            {
                flyout.Items.Add(new MenuFlyoutSeparator());
                continue;
            }
            // A disabled entry is still listed, greyed out.
            var mi = new MenuFlyoutItem { Text = item.Label, IsEnabled = item.Enabled };
            if (item.Glyph != null) mi.Icon = new FontIcon { Glyph = item.Glyph };
            if (item.Danger) mi.Foreground = Res("SystemFillColorCriticalBrush");
            if (item.Id != null) AutomationProperties.SetAutomationId(mi, item.Id);
            // The callback is copied into a local before the lambda captures it.
            var act = item.OnClick;
            mi.Click += (_, _) => act();
            flyout.Items.Add(mi);
        }

        // The flyout opens on press; no Click handler is needed.
        var btn = new Button
        {
            Content = Icon(Glyphs.More, 14),
            Padding = new Thickness(8),
            Flyout = flyout,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = new SolidColorBrush(Colors.Transparent),
        };
        ToolTipService.SetToolTip(btn, label);
        AutomationProperties.SetName(btn, label);
        if (id != null) AutomationProperties.SetAutomationId(btn, id);
        return btn;
    }

    /// A setting switch that reports only real changes of its state.
    /// The "quiet" tag writes the value back without the changed callback, for revert and reload.
    public static ToggleSwitch Toggle(bool on, Action<bool> changed, string name, string? id = null)
    {
        // Zero minimum width and fixed left-to-right flow keep the switch compact and the same in
        // every layout.
        var t = new ToggleSwitch
        {
            IsOn = on,
            MinWidth = 0,
            OnContent = "On",
            OffContent = "Off",
            FlowDirection = FlowDirection.LeftToRight,
        };
        AutomationProperties.SetName(t, name);
        if (id != null) AutomationProperties.SetAutomationId(t, id);
        // settled is the last state reported or accepted quietly. For example, created on, then
        // SetQuietly(false): Toggled sees false, not equal to settled, stores false, sees the
        // quiet tag and returns without calling back. A later user flip to on then calls
        // changed(true).
        var settled = on;
        t.Toggled += (_, _) =>
        {
            // Events that leave the state equal to the settled value are dropped.
            if (t.IsOn == settled) return;
            settled = t.IsOn;
            // settled is updated before the quiet check, so a quiet change still counts as the new
            // baseline.
            if (t.Tag is "quiet") return;
            changed(t.IsOn);
        };
        return t;
    }

    /// Sets a ToggleSwitch without the changed callback: used to revert one and to set one on load.
    public static void SetQuietly(ToggleSwitch t, bool on)
    {
        // No change means no Toggled event, so the tag is not touched.
        if (t.IsOn == on) return;
        // The tag is set only while IsOn is assigned; the Toggled handler reads it during that
        // assignment and then it is cleared.
        t.Tag = "quiet";
        t.IsOn = on;
        t.Tag = null;
    }

    /// <summary>
    /// Values and labels are matched by position: the combo shows labels, and the callback gets the
    /// value at the selected index.
    /// </summary>
    public static ComboBox Choice(IReadOnlyList<(string Value, string Label)> items, string current, Action<string> changed, string name, string? id = null, double minWidth = 200)
    {
        var combo = new ComboBox { MinWidth = minWidth };
        foreach (var (_, label) in items) combo.Items.Add(label);
        // If no value equals current, the index is -1 and nothing is selected.
        var index = items.ToList().FindIndex(i => i.Value == current);
        combo.SelectedIndex = index;
        AutomationProperties.SetName(combo, name);
        if (id != null) AutomationProperties.SetAutomationId(combo, id);
        // last follows the reported index. For example, start at 0, the user picks 2: changed gets
        // items[2].Value and last becomes 2; picking 2 again, or the selection clearing to -1,
        // calls nothing.
        var last = index;
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0 || combo.SelectedIndex == last) return;
            last = combo.SelectedIndex;
            changed(items[combo.SelectedIndex].Value);
        };
        return combo;
    }

    /// A TextBox that saves when editing ends and reverts on a rejected save.
    /// <paramref name="save"/> may throw: the box then reverts and reports what was not saved.
    public static TextBox SavedTextBox(SettingsContext ctx, string value, Func<string, Task> save, string name, string? placeholder = null, bool required = false, string? id = null, double width = 280)
    {
        // The initial value is shown untrimmed; later saves and comparisons trim.
        var tb = new TextBox { Text = value, PlaceholderText = placeholder ?? "", Width = width };
        AutomationProperties.SetName(tb, name);
        if (id != null) AutomationProperties.SetAutomationId(tb, id);

        // saved is the last value the save accepted and the one every revert goes back to.
        var saved = value;
        // busy stops a second commit while a save is running, for example when Enter starts a save
        // and focus is then lost.
        var busy = false;

        async Task Commit()
        {
            // Comparison is on trimmed text. For example, saved "Ann" and typed " Ann ": nothing
            // is saved and the spaces stay in the box.
            var next = tb.Text.Trim();
            if (busy || next == saved.Trim()) return;
            // An empty required field is not saved; the last saved text comes back.
            if (required && next.Length == 0)
            {
                tb.Text = saved;
                return;
            }
            busy = true;
            try
            {
                await save(next);
                // On success the trimmed text becomes both the new saved value and the box text.
                saved = next;
                tb.Text = next;
                ctx.Saved("Saved");
            }
            catch (Exception e)
            {
                // Any exception from save rolls the box back and shows a toast with the error.
                tb.Text = saved;
                ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(e), error: true);
            }
            finally { busy = false; }
        }

        // Losing focus commits; it is the usual way editing ends.
        tb.LostFocus += async (_, _) => await Commit();
        tb.KeyDown += async (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Enter is marked handled and commits without waiting for focus to leave.
                e.Handled = true;
                await Commit();
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                // Escape discards the edit by restoring the last saved text; no save runs.
                tb.Text = saved;
                e.Handled = true;
            }
        };
        return tb;
    }

    /// Adds Enter → save to a control that otherwise only saves on focus loss.
    public static T OnEnter<T>(T box, Action onEnter) where T : UIElement
    {
        // Only Enter is handled; other keys go on as usual.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                onEnter();
            }
        };
        return box;
    }

    /// <summary>
    /// Sets the automation id, and the name only when one is given; returns the same element for
    /// inline use.
    /// </summary>
    public static T WithId<T>(T e, string id, string? name = null) where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(e, id);
        if (name != null) AutomationProperties.SetName(e, name);
        return e;
    }

    /// Foreground brush for a tone word.
    public static Brush ToneBrush(Tone tone) => tone switch
    {
        Tone.Accent => Res("AccentFillColorDefaultBrush"),
        Tone.Success => Res("SystemFillColorSuccessBrush"),
        Tone.Warning => Res("SystemFillColorCautionBrush"),
        Tone.Danger => Res("SystemFillColorCriticalBrush"),
        _ => Res("TextFillColorSecondaryBrush"),
    };

    /// A small status badge with a tone.
    public static Border Badge(string text, Tone tone = Tone.Neutral)
    {
        // Background and text pairs per tone; neutral and any unlisted tone fall to the default
        // arms.
        Brush bg = tone switch
        {
            Tone.Accent => Res("AccentFillColorDefaultBrush"),
            Tone.Success => Res("SystemFillColorSuccessBackgroundBrush"),
            Tone.Warning => Res("SystemFillColorCautionBackgroundBrush"),
            Tone.Danger => Res("SystemFillColorCriticalBackgroundBrush"),
            _ => Res("ControlFillColorSecondaryBrush"),
        };
        Brush fg = tone switch
        {
            Tone.Accent => Res("TextOnAccentFillColorPrimaryBrush"),
            Tone.Success => Res("SystemFillColorSuccessBrush"),
            Tone.Warning => Res("TextFillColorPrimaryBrush"),
            Tone.Danger => Res("SystemFillColorCriticalBrush"),
            _ => Res("TextFillColorSecondaryBrush"),
        };
        // Only the neutral badge gets a 1-pixel outline; toned badges rely on their fill.
        return new Border
        {
            Background = bg,
            BorderBrush = Res("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(tone == Tone.Neutral ? 1 : 0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 1, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 12, Foreground = fg },
        };
    }

    /// An open InfoBar with an optional action button.
    public static InfoBar Info(string title, string message, InfoBarSeverity severity = InfoBarSeverity.Informational, bool closable = false, string? id = null, UIElement? action = null)
    {
        // A null title becomes empty text.
        var bar = new InfoBar
        {
            Title = title ?? "",
            Message = message,
            Severity = severity,
            IsOpen = true,
            IsClosable = closable,
        };
        // Only a ButtonBase becomes the action button; any other element passed as action is
        // ignored.
        if (action is ButtonBase button) bar.ActionButton = button;
        if (id != null) AutomationProperties.SetAutomationId(bar, id);
        return bar;
    }

    /// <summary>
    /// Left-aligned with vertical margin so it fills a row's place while content loads.
    /// </summary>
    public static ProgressRing Spinner(double size = 20) => new()
    {
        Width = size,
        Height = size,
        IsActive = true,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(4, 8, 0, 8),
    };

    /// A centered column: a large icon, a heading, explanation, and optionally an action.
    /// For full-size states such as offline, unavailable and failed; inline reasons use a short hint instead.
    public static StackPanel State(string glyph, string title, string body, UIElement? action = null, string? id = null)
    {
        // Centered column with a capped width so long explanations wrap.
        var col = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 520,
            Margin = new Thickness(0, 32, 0, 32),
        };
        var icon = Icon(glyph, 32);
        icon.Foreground = Res("TextFillColorSecondaryBrush");
        col.Children.Add(icon);
        var heading = Text(title, "SubtitleTextBlockStyle");
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.TextAlignment = TextAlignment.Center;
        col.Children.Add(heading);
        // A null body adds no text line.
        if (body != null)
        {
            var t = Text(body, "BodyTextBlockStyle");
            t.Foreground = Res("TextFillColorSecondaryBrush");
            t.TextAlignment = TextAlignment.Center;
            col.Children.Add(t);
        }
        // Only a FrameworkElement action is added, centered below the text.
        if (action is FrameworkElement fa)
        {
            fa.HorizontalAlignment = HorizontalAlignment.Center;
            fa.Margin = new Thickness(0, 8, 0, 0);
            col.Children.Add(fa);
        }
        if (id != null) AutomationProperties.SetAutomationId(col, id);
        // Polite live setting, so a state that replaces content is announced.
        AutomationProperties.SetLiveSetting(col, AutomationLiveSetting.Polite);
        return col;
    }

    public static Border Empty(string text, string? glyph = null)
    {
        // The glyph is optional; the message is always shown.
        var col = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        if (glyph != null)
        {
            var icon = Icon(glyph, 24);
            icon.Foreground = Res("TextFillColorTertiaryBrush");
            col.Children.Add(icon);
        }
        var t = Text(text);
        t.Foreground = Res("TextFillColorSecondaryBrush");
        t.TextAlignment = TextAlignment.Center;
        col.Children.Add(t);
        var border = CardBorder(col, new Thickness(24));
        // Every empty card gets the same fixed automation id.
        AutomationProperties.SetAutomationId(border, "settings-empty");
        return border;
    }

    /// <summary>
    /// With no what and a host value, the body reads "This page comes from your Hub (host). Mail
    /// keeps working…"; with no host the parenthesis is left out. The retry button appears only
    /// when a retry action is given.
    /// </summary>
    public static StackPanel HubOffline(SettingsContext ctx, string? what = null, Action? retry = null)
    {
        return State(Glyphs.Cloud, "Your Hub can't be reached",
            $"{what ?? "This page comes from your Hub"}{(ctx.HubHost is { } host ? " (" + host + ")" : "")}. Mail keeps working on this device, and your changes are sent when the Hub is back.",
            retry == null ? null : Button("Try again", retry, ButtonKind.Standard, id: "settings-hub-retry"),
            "settings-hub-offline");
    }

    /// A daemon that doesn't know the request is not an error to retry: it needs a Hub update.
    public static StackPanel NotAvailable(string what) => State(Glyphs.Hourglass,
        "Not available on this Hub yet",
        $"Your Hub doesn't have {what} yet. It comes with a Hub update. Everything else works as usual.",
        id: "settings-not-available");

    /// <summary>
    /// The retry button is passed as the InfoBar's action button; the bar cannot be closed.
    /// </summary>
    public static InfoBar LoadError(string what, Exception error, Action retry)
    {
        var button = new Button { Content = "Try again" };
        button.Click += (_, _) => retry();
        AutomationProperties.SetAutomationId(button, "settings-load-retry");
        // A null error is replaced by a generic exception so the message text can still be built.
        return Info($"Couldn't load {what}.", SettingsText.ErrorText(error ?? new Exception("failed")), InfoBarSeverity.Error, false, "settings-load-error", button);
    }

    /// The ready colors offered for a tag or rule.
    public static readonly string[] ColorSwatches =
    {
        "#e0623f", "#d9467a", "#8b5cf6", "#4b63e6", "#0ea5e9", "#169873", "#65a30d", "#c98a06", "#64748b",
    };

    /// The value as a #rrggbb color, if it is one; otherwise the fallback.
    public static Color ParseColor(string hex, Color? fallback = null)
    {
        // HexColor decides what counts as a color; its result is sliced as '#' plus six hex
        // digits.
        var h = SettingsValidation.HexColor(hex);
        // Without a fallback, a fixed opaque color is used.
        if (h == null)
            return fallback ?? Color.FromArgb(255, 0x64, 0x74, 0x8b);
        // Each pair of hex digits becomes one channel; for example "#102030" gives R 16, G 32, B
        // 48, with alpha always 255.
        return Color.FromArgb(255, Convert.ToByte(h[1..3], 16), Convert.ToByte(h[3..5], 16), Convert.ToByte(h[5..7], 16));
    }

    /// <summary>
    /// Lower-case, two digits per channel, no alpha; this matches the swatch strings so equality
    /// checks in ColorPicker work.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
    public static SolidColorBrush BrushOf(string hex) => new(ParseColor(hex));

    public static Ellipse Dot(string hex, double size = 10) => new()
    {
        Width = size,
        Height = size,
        Fill = BrushOf(hex),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// A row of ready colors and a Custom one that opens the full picker. A ready color is reported at once;
    /// the full picker reports its color only after a short pause.
    public static StackPanel ColorPicker(string value, Action<string> onChange, string label, string? id = null)
    {
        // All swatches and the custom button share this row, which carries the picker's name and
        // id.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(row, label);
        if (id != null) AutomationProperties.SetAutomationId(row, id);

        // shown is the color currently marked. It is normalized to lower case so it can match a
        // swatch or ToHex output; an invalid value is kept as given.
        var shown = (SettingsValidation.HexColor(value) ?? value).ToLowerInvariant();
        var buttons = new List<(string Hex, ToggleButton Button)>();
        ToggleButton? custom = null;

        // Check marks the matching swatch and clears the others. The custom button is checked, and
        // its circle filled, only when the color is not a ready swatch.
        void Check(string c)
        {
            shown = c;
            foreach (var (hex, b) in buttons) b.IsChecked = hex == c;
            var known = ColorSwatches.Contains(c);
            // custom is assigned before any Check can run: the swatch clicks happen later, and the
            // first direct call comes after custom is built.
            custom!.IsChecked = !known;
            ((Ellipse)((Grid)custom.Content).Children[0]).Fill = known ? new SolidColorBrush(Colors.Transparent) : BrushOf(c);
        }

        // Round toggle with a 22-pixel circle as the first child of its grid; Check relies on that
        // circle staying at index 0.
        ToggleButton Swatch(string? color, string name)
        {
            var inner = new Grid { Width = 22, Height = 22 };
            inner.Children.Add(new Ellipse
            {
                Fill = color == null ? new SolidColorBrush(Colors.Transparent) : BrushOf(color),
                Stroke = Res("ControlStrokeColorDefaultBrush"),
                StrokeThickness = 1,
            });
            var t = new ToggleButton
            {
                Content = inner,
                Padding = new Thickness(3),
                MinWidth = 0,
                MinHeight = 0,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(2),
            };
            ToolTipService.SetToolTip(t, name);
            AutomationProperties.SetName(t, name);
            return t;
        }

        foreach (var c in ColorSwatches)
        {
            // The hex string is also the swatch's tooltip and automation name.
            var t = Swatch(c, c);
            t.Click += (_, _) =>
            {
                // A toggle button flips its own checked state on click, so Check then sets every
                // button from the chosen color.
                Check(c);
                onChange(c);
            };
            buttons.Add((c, t));
            row.Children.Add(t);
        }

        // A transparent circle with a plus icon stacked on top; the icon is added after the
        // circle, so the circle stays at index 0.
        custom = Swatch(null, "Custom color");
        var wheel = Icon(Glyphs.Add, 10);
        wheel.HorizontalAlignment = HorizontalAlignment.Center;
        ((Grid)custom.Content).Children.Add(wheel);

        var picker = new global::Microsoft.UI.Xaml.Controls.ColorPicker
        {
            // Alpha is off because colors are stored as #rrggbb.
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Color = ParseColor(shown),
        };
        var flyout = new Flyout { Content = picker };
        // One pending timer at a time: each change stops the previous one and starts a new one.
        // For example, three changes within 350 ms report only the last, 350 ms after it.
        DispatcherTimer? timer = null;
        picker.ColorChanged += (_, e) =>
        {
            var next = ToHex(e.NewColor);
            // A color equal to the one already shown, such as the picker being set to shown when
            // it opens, is not reported.
            if (next == shown) return;
            // The swatch row updates at once; only the callback waits.
            Check(next);
            timer?.Stop();
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            timer.Tick += (_, _) =>
            {
                // The timer fires only once per change.
                timer.Stop();
                onChange(next);
            };
            timer.Start();
        };
        // Clicking custom toggles it, so Check(shown) restores the marks; the picker is set to the
        // current color before the flyout opens.
        custom.Click += (_, _) =>
        {
            Check(shown);
            picker.Color = ParseColor(shown);
            flyout.ShowAt(custom);
        };
        row.Children.Add(custom);

        // Initial marks for the starting value.
        Check(shown);
        return row;
    }

    /// QR code for some text, drawn as one filled path with a quiet zone around it.
    public static Border Qr(string text, double size = 200, string? id = null)
    {
        // The encoded code exposes a module count per side and a dark/light test per module.
        var qr = QrCode.Encode(text);
        // Four light modules of margin on each side. For example, a 21-module code in 200 pixels
        // gives n = 29 and cells about 6.9 pixels wide.
        const int quiet = 4;
        var n = qr.Size + quiet * 2;
        var cell = size / n;
        // Nonzero filling keeps the small overlaps between rectangles filled instead of cancelling
        // them out.
        var geometry = new global::Microsoft.UI.Xaml.Media.GeometryGroup { FillRule = global::Microsoft.UI.Xaml.Media.FillRule.Nonzero };

        for (var y = 0; y < qr.Size; y++)
        {
            var x = 0;
            // Each horizontal run of dark modules becomes one rectangle, which keeps the geometry
            // small.
            while (x < qr.Size)
            {
                if (!qr[x, y]) { x++; continue; }
                var start = x;
                while (x < qr.Size && qr[x, y]) x++;
                geometry.Children.Add(new global::Microsoft.UI.Xaml.Media.RectangleGeometry
                {
                    // Slight overlap so the renderer does not leave hairline gaps between modules.
                    Rect = new Windows.Foundation.Rect((start + quiet) * cell, (y + quiet) * cell, (x - start) * cell + 0.3, cell + 0.3),
                });
            }
        }

        // Black modules on a white background, whatever the theme.
        var path = new global::Microsoft.UI.Xaml.Shapes.Path
        {
            Data = geometry,
            Fill = new SolidColorBrush(Colors.Black),
        };
        var border = new Border
        {
            Width = size,
            Height = size,
            Background = new SolidColorBrush(Colors.White),
            CornerRadius = new CornerRadius(8),
            Child = path,
        };
        AutomationProperties.SetName(border, "QR code");
        if (id != null) AutomationProperties.SetAutomationId(border, id);
        return border;
    }

    public static ContentDialog Dialog(string title, UIElement content, string primary, string close = "Cancel", string? secondary = null, bool danger = false, double width = 480)
    {
        // Content scrolls beyond 560 pixels of height, at the requested width.
        var dlg = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = 560,
                Width = width,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 12, 0),
            },
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = danger ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        if (secondary != null) dlg.SecondaryButtonText = secondary;
        if (danger) dlg.PrimaryButtonStyle = DangerButtonStyle;
        // The dialog's maximum width is raised to the content width plus 80, for example 560 for
        // the default 480, so the fixed-width content fits.
        dlg.Resources["ContentDialogMaxWidth"] = width + 80;
        return dlg;
    }

    /// Primary button that awaits async work, disables itself while it runs, and closes only on success.
    public static void OnPrimary(ContentDialog d, Func<Task<bool>> work)
    {
        // The deferral makes the dialog wait for the async work before deciding whether to close.
        d.PrimaryButtonClick += async (s, args) =>
        {
            var deferral = args.GetDeferral();
            // Disabling the primary button stops a second click while work runs.
            s.IsPrimaryButtonEnabled = false;
            // A false result or any exception cancels the close, so the dialog stays open.
            try { args.Cancel = !await work(); }
            catch { args.Cancel = true; }
            finally
            {
                // The button is enabled again and the deferral completed whether the work
                // succeeded or not.
                s.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };
    }
}
