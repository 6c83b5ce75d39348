using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.App.Services;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Something a page reads from the Hub and shows: a spinner while the first load runs, then what
/// <c>render</c> makes of the data, or what went wrong with a way to try again. A Hub that can't
/// be reached shows the offline state; a Hub that doesn't have the feature says so.
/// </summary>
public sealed class Loader<T> where T : class
{
    private readonly SettingsContext _ctx;
    private readonly string _what;
    private readonly Func<Task<T>> _load;
    private readonly Func<T, UIElement> _render;
    private readonly string? _noun;
    private readonly string? _offline;
    private int _generation;

    /// <param name="what">What is loaded, in "Couldn't load {what}."</param>
    /// <param name="noun">What the Hub lacks when it doesn't know the request, in "Your Hub doesn't have {noun} yet."</param>
    /// <param name="offline">Where the data lives, said when the Hub can't be reached.</param>
    public Loader(SettingsContext ctx, string what, Func<Task<T>> load, Func<T, UIElement> render,
        string? noun = null, string? offline = null)
    {
        _ctx = ctx;
        _what = what;
        _load = load;
        _render = render;
        _noun = noun;
        _offline = offline;
        View.Content = SettingsUi.Spinner();
    }

    /// <summary>Where the loader shows its state; a page places it once.</summary>
    public ContentControl View { get; } = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        IsTabStop = false,
    };

    /// <summary>The last data loaded or set; null until the first load arrives.</summary>
    public T? Data { get; private set; }

    public bool Loading { get; private set; }

    /// <summary>Raised with new data from the Hub, after it is shown.</summary>
    public event Action<T>? Arrived;

    /// <summary>Reads the data again. What is on screen stays until the answer replaces it;
    /// an answer overtaken by a newer Reload is dropped.</summary>
    public async void Reload()
    {
        var mine = ++_generation;
        Loading = true;
        if (Data is null) View.Content = SettingsUi.Spinner();
        try
        {
            var data = await _load();
            if (mine != _generation) return;
            Loading = false;
            Data = data;
            Render();
            Arrived?.Invoke(data);
        }
        catch (Exception e)
        {
            if (mine != _generation) return;
            Loading = false;
            Log.Info($"settings: couldn't load {_what}: {e.Message}");
            if (SettingsText.IsNotImplemented(e))
                View.Content = SettingsUi.NotAvailable(_noun ?? _what);
            else if (_ctx.IsEngine && SettingsText.IsHubUnreachable(e))
                View.Content = SettingsUi.HubOffline(_ctx, _offline, Reload);
            else if (Data is not null)
                _ctx.Toast($"Couldn't load {_what}. " + SettingsText.ErrorText(e), error: true);
            else
                View.Content = SettingsUi.LoadError(_what, e, Reload);
        }
    }

    /// <summary>Shows the data again (after the page's own state changed).</summary>
    public void Render()
    {
        if (Data is not null) View.Content = _render(Data);
    }

    /// <summary>Replaces the data (a save's answer, a page loaded more) and shows it.</summary>
    public void SetData(T data)
    {
        Data = data;
        Render();
    }

    /// <summary>Changes the data in place (a row edited, added or removed) and shows it.</summary>
    public void Update(Func<T, T> change)
    {
        if (Data is not null) SetData(change(Data));
    }
}
