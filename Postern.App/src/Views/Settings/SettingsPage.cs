using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views.Settings;

/// <summary>
/// A page of the settings window: built once from the window's context, shown again and again
/// as its section is picked. Its subscriptions (Hook) are live only while it is on screen; a page
/// that must catch up on what happened while hidden does so in OnShown.
/// </summary>
public abstract class SettingsPage : UserControl
{
    private readonly List<(Action Attach, Action Detach)> _hooks = [];
    private bool _attached;

    protected SettingsPage(SettingsContext ctx)
    {
        Ctx = ctx;
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    public SettingsContext Ctx { get; }

    /// <summary>The page's shell (title, description, scrolling body), set as its content.</summary>
    protected PageBuilder NewPage(string title, string? description = null)
    {
        var page = SettingsUi.Page(title, description);
        Content = page.Root;
        return page;
    }

    /// <summary>A subscription made while the page is in the window and undone when it leaves.</summary>
    protected void Hook(Action attach, Action detach)
    {
        _hooks.Add((attach, detach));
        // Hooked after the page is already showing: it takes effect at once.
        if (_attached) attach();
    }

    /// <summary>The window shows the page (again): from the rail, a link or a Back to it.</summary>
    public virtual void OnShown() { }

    private void Attach()
    {
        if (_attached) return;
        _attached = true;
        foreach (var (attach, _) in _hooks) attach();
    }

    private void Detach()
    {
        if (!_attached) return;
        _attached = false;
        foreach (var (_, detach) in _hooks) detach();
    }
}
