/*
 * Builds the reading pane's header pieces and handles navigation in the message body web view.
 * FolderChip and ToolButton return ready-made buttons with automation names and tooltips.
 * DisplayAddress and FolderLabel format text for the header, and FolderLabel reads unread counts
 * from _counts. The two web view handlers share state: _internalNavigation lets one navigation
 * through, and _lastBodyResult keeps the outcome of the last load.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Postern.App.Views.Settings;
using Postern.Core.Commands;
using Postern.Core.Models;
using Postern.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    private static readonly string[] TagSwatches =
        { "#e0623f", "#d9467a", "#8b5cf6", "#4b63e6", "#0ea5e9", "#169873", "#65a30d", "#c98a06", "#64748b" };

    /// <summary>
    /// Lookups ignore case, so a domain written in any mix of upper and lower case still matches an
    /// entry.
    /// </summary>
    private static readonly HashSet<string> FreeMail = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "msn.com", "yahoo.com",
        "icloud.com", "me.com", "mac.com", "gmx.de", "gmx.net", "web.de", "t-online.de", "aol.com",
        "proton.me", "protonmail.com", "mail.com", "yandex.com", "zoho.com",
    };

    private static readonly SolidColorBrush HighlightBrush = new(Windows.UI.Color.FromArgb(92, 232, 163, 23));

    // --- reading-pane header building blocks -------------------------------------

    internal static IconElement? CloneIcon(IconElement i)
    {
        // Only a FontIcon is copied, and only its Glyph, so size and other settings are lost; any
        // other IconElement type gives null.
        if (i is not FontIcon f) return null;
        return new FontIcon { Glyph = f.Glyph };
    }

    /// <summary>The reading-pane folder / label chip: a tag dot (or a folder glyph) +
    /// name + a dropdown caret when the chip has an action.</summary>
    internal static Button FolderChip(string text, string glyph, string auto, string tip,
        Func<Task>? act, Brush? dot = null)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // When a dot brush is given, the glyph argument is ignored.
        if (dot is not null)
            inner.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = dot, VerticalAlignment = VerticalAlignment.Center });
        else
            inner.Children.Add(new FontIcon { Glyph = glyph, FontSize = 11 });
        inner.Children.Add(new TextBlock { Text = text, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] });
        // The trailing caret appears only when the chip has an action, so it marks the chips that
        // can be clicked.
        if (act is not null) inner.Children.Add(new FontIcon { Glyph = "\uE711", FontSize = 9, Opacity = 0.7 });
        var chip = new Button { Content = inner, Padding = new Thickness(8, 2, 8, 3), CornerRadius = new CornerRadius(10), MinHeight = 0 };
        AutomationProperties.SetAutomationId(chip, auto);
        AutomationProperties.SetName(chip, tip);
        ToolTipService.SetToolTip(chip, tip);
        // A chip without an action stops taking pointer input, so it reads as a plain label.
        if (act is not null) chip.Click += async (_, _) => await act();
        else chip.IsHitTestVisible = false;
        return chip;
    }
    /// <summary>
    /// Wraps a synchronous action as the Func&lt;Task&gt; that FolderChip expects, returning a
    /// completed task.
    /// </summary>
    internal static Func<Task> Action(Action a) => () => { a(); return Task.CompletedTask; };

    private (string Badge, string Caption) ShortcutPill(ShortcutDef s) =>
        (s.Label, KeyHint(s.Id));

    private void OnEditShortcutsClicked(object sender, RoutedEventArgs _) =>
        SettingsWindow.Open(_s, "shortcuts");

    /// <summary>"Name &lt;email&gt;", or the bare address when there is no name.</summary>
    internal static string DisplayAddress(Address a) =>
        string.IsNullOrWhiteSpace(a.Name) ? a.Email : a.Name + " <" + a.Email + ">";

    private string FolderLabel(string name, string? id)
    {
        // A null id, a null _counts or a missing split entry all give 0. For example, 3 unread on
        // "Inbox" gives "Inbox  " plus UnreadText(3), while 0 gives just "Inbox".
        var u = id is null ? 0 : _counts?.Splits.GetValueOrDefault(id)?.Unread ?? 0;
        return u > 0 ? name + "  " + UnreadText(u) : name;
    }

    /// <summary>A flat reading-pane toolbar action: icon + optional word.</summary>
    internal static Button ToolButton(string glyph, string label, string name, string auto)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        inner.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
        // A null label gives an icon-only button, and the next two checks make that button flat.
        if (label is not null) inner.Children.Add(new TextBlock { Text = label });
        var b = new Button { Content = inner, Padding = new Thickness(10, 6, 10, 6) };
        if (label is null) b.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent); // icon-only: flat until hovered
        if (label is null) b.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(b, name);
        AutomationProperties.SetAutomationId(b, auto);
        ToolTipService.SetToolTip(b, name);
        return b;
    }

    // --- message body web view ------------------------------------------------------

    private void OnBodyNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A set flag lets exactly one navigation proceed and is then cleared, so any later
        // navigation, such as a clicked link, is cancelled below.
        if (_internalNavigation)
        {
            _internalNavigation = false;
            return;
        }
        e.Cancel = true; // links in a message open outside the app
        OpenExternal(e.Uri);
    }

    private void OnBodyNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Stores "ok" or the name of the web error status. FitBodyAsync runs only after a
        // successful load and is not awaited.
        _lastBodyResult = e.IsSuccess ? "ok" : e.WebErrorStatus.ToString();
        if (e.IsSuccess) FitBodyAsync();
    }
}
