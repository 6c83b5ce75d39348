using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Postern.App.Views.Settings;

namespace Postern.App.Views.Compose;

/// <summary>
/// Values written once from a theme resource keep the old theme's brush after a switch. Bind through
/// here instead, and <see cref="Refresh"/> after a switch to repoint everything alive at it. Colours
/// are carried by their key rather than the instance, so each lookup goes through
/// <see cref="SettingsUi.Res"/> again.
/// </summary>
internal sealed class ThemeBrushes
{
    /// <summary>
    /// Weak references let removed controls be collected; the list alone never keeps them alive.
    /// </summary>
    private readonly List<(WeakReference<DependencyObject> Target, DependencyProperty Prop, string Key)> _set = [];

    public T Set<T>(T target, DependencyProperty property, string key) where T : DependencyObject
    {
        target.SetValue(property, SettingsUi.Res(key));
        _set.Add((new WeakReference<DependencyObject>(target), property, key));
        return target;
    }

    public void Refresh()
    {
        // Dead entries are dropped first so the list does not grow with every control ever bound.
        _set.RemoveAll(x => !x.Target.TryGetTarget(out _));
        foreach (var (target, property, key) in _set)
            if (target.TryGetTarget(out var t)) t.SetValue(property, SettingsUi.Res(key));
    }

    /// <summary>Clears a text box's background and border in every state, on both themes.</summary>
    public static void Flat(FrameworkElement box)
    {
        // One shared transparent brush serves all keys; it has no theme to follow, so it needs no
        // refresh.
        var brush = new SolidColorBrush(Colors.Transparent);
        string[] keys =
        [
            "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
            "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled",
        ];
        // Local resources override the theme lookups the text box template uses for these states.
        foreach (var key in keys) box.Resources[key] = brush;
    }
}
