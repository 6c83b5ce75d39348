/*
 * Builds controls that show a setting's current value, and keeps a list of actions that re-read
 * those values. Each factory sets its control from a getter, wires writes through a setter where
 * there is one, and registers a refresh with Add. The owner calls Refresh when new values arrive,
 * which runs every registered action in the order they were added.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views.Settings;

/// Controls that follow their setting: each one registers a refresh, and
/// Refresh runs them all when new values land.
internal sealed class LiveSettings
{
    /// <summary>
    /// Never cleared, so refreshes stay registered as long as this instance exists.
    /// </summary>
    private readonly List<Action> _refresh = new();

    public void Add(Action refresh) => _refresh.Add(refresh);

    public void Refresh()
    {
        foreach (var refresh in _refresh) refresh();
    }

    /// A combo over (value, label) pairs; a refresh moves the selection
    /// without writing it back.
    public ComboBox Choice(IReadOnlyList<(string Value, string Label)> items, Func<string> get, Action<string> set,
        string name, string id = null, double minWidth = 200)
    {
        var box = new ComboBox { MinWidth = minWidth };
        foreach (var (_, label) in items) box.Items.Add(label);

        // Returns -1 when the stored value matches no item, which leaves the combo with no
        // selection.
        int IndexOfCurrent()
        {
            var current = get();
            for (int i = 0; i < items.Count; i++)
                if (items[i].Value == current) return i;
            return -1;
        }

        // Set while a refresh changes SelectedIndex, since that raises SelectionChanged just as a
        // user pick does.
        bool quiet = false;
        box.SelectedIndex = IndexOfCurrent();
        AutomationProperties.SetName(box, name);
        if (id != null) AutomationProperties.SetAutomationId(box, id);

        box.SelectionChanged += (_, _) =>
        {
            // Skips the refresh's own change and any cleared selection, and writes only when the
            // pick differs from the stored value.
            if (quiet || box.SelectedIndex < 0) return;
            var picked = items[box.SelectedIndex].Value;
            if (picked != get()) set(picked);
        };
        Add(() =>
        {
            int index = IndexOfCurrent();
            // An unchanged index needs no update and raises no event.
            if (box.SelectedIndex == index) return;
            quiet = true;
            box.SelectedIndex = index;
            quiet = false;
        });
        return box;
    }

    public ToggleSwitch Switch(Func<bool> get, Action<bool> set, string name, string id = null)
    {
        var toggle = SettingsUi.Toggle(get(), set, name, id);
        // On each refresh SetQuietly receives the switch and the current stored value.
        Add(() => SettingsUi.SetQuietly(toggle, get()));
        return toggle;
    }

    public TextBlock Caption(Func<string> text)
    {
        var caption = SettingsUi.Caption(text());
        Add(() => caption.Text = text());
        return caption;
    }

    public T Visible<T>(T element, Func<bool> when) where T : UIElement
    {
        element.Visibility = when() ? Visibility.Visible : Visibility.Collapsed;
        // The condition is checked at build time and again on every refresh, so visibility can
        // follow another setting.
        Add(() => element.Visibility = when() ? Visibility.Visible : Visibility.Collapsed);
        return element;
    }
}
