/*
 * Static helpers for the settings UI: they read typed values out of a JsonObject of settings and
 * build small display pieces. Int and StringMap return a fallback or an empty map instead of
 * failing on missing or mistyped entries. CaptionWithLink builds a caption that ends in a
 * clickable link. Keys turns a shortcut string into keycaps through ShortcutModel.Format and draws
 * each key with Cap.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

internal static class GeneralUi
{
    /// An integer setting, accepting a whole-number double too.
    public static int Int(JsonObject o, string key, int fallback)
    {
        // A missing key, a JSON null, an array or an object all return fallback.
        if (o[key] is not JsonValue value) return fallback;
        if (value.TryGetValue<int>(out var i)) return i;
        // A double is truncated toward zero, so 3.0 and 3.9 both give 3.
        if (value.TryGetValue<double>(out var d)) return (int)d;
        return fallback;
    }

    /// The string entries of an object setting; anything else is skipped.
    public static Dictionary<string, string> StringMap(JsonObject o, string key)
    {
        // A fresh map on each call; a missing key or a non-object value leaves it empty.
        var map = new Dictionary<string, string>();
        if (o[key] is JsonObject inner)
            foreach (var (k, v) in inner)
                if (v is JsonValue jv && jv.TryGetValue<string>(out var s))
                    map[k] = s;
        return map;
    }

    public static TextBlock CaptionWithLink(string text, string link, Action onClick, string id = null)
    {
        // The caption starts empty and is filled through Inlines; the trailing space after text
        // separates it from the link.
        var caption = SettingsUi.Caption("");
        caption.Inlines.Add(new Run { Text = text + " " });
        var hyperlink = new Hyperlink();
        hyperlink.Inlines.Add(new Run { Text = link });
        hyperlink.Click += (_, _) => onClick();
        if (id != null) AutomationProperties.SetAutomationId(hyperlink, id);
        caption.Inlines.Add(hyperlink);
        return caption;
    }

    /// A shortcut as keycaps, with "then" between the steps of a sequence.
    public static StackPanel Keys(string keys, string id = null)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Format gives one list of key names for each step of the sequence.
        var steps = ShortcutModel.Format(keys);
        for (int i = 0; i < steps.Count; i++)
        {
            // A "then" caption goes before every step but the first, so two steps show as keycaps,
            // "then", keycaps.
            if (i > 0)
            {
                var then = SettingsUi.Caption("then");
                then.VerticalAlignment = VerticalAlignment.Center;
                then.Margin = new Thickness(2, 0, 2, 0);
                row.Children.Add(then);
            }
            foreach (var key in steps[i]) row.Children.Add(Cap(key));
        }
        // An empty shortcut is announced as "None"; otherwise the accessible name comes from
        // ShortcutModel.Display rather than from the caps.
        AutomationProperties.SetName(row, keys.Length == 0 ? "None" : ShortcutModel.Display(keys));
        if (id != null) AutomationProperties.SetAutomationId(row, id);
        return row;
    }

    /// <summary>
    /// Each key gets a bordered cap with a thicker bottom edge; MinWidth keeps single letters from
    /// drawing narrow.
    /// </summary>
    private static Border Cap(string key) => new Border
    {
        Background = SettingsUi.Res("ControlFillColorSecondaryBrush"),
        BorderBrush = SettingsUi.Res("ControlStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1, 1, 1, 2),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(7, 1, 7, 2),
        MinWidth = 26,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = key,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = SettingsUi.Res("TextFillColorPrimaryBrush"),
        },
    };
}
