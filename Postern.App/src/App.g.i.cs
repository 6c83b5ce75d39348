// The markup glue of App.xaml, written in the form the XAML markup compiler generates (there is
// none in this build): InitializeComponent.
#nullable disable
using Microsoft.UI.Xaml;

namespace Postern.App;

public partial class App : Application
{
    private bool _contentLoaded;

    /// <summary>Loads App.xaml onto the application: its merged control resources and brushes.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        var resourceLocator = new Uri("ms-appx:///App.xaml");
        Application.LoadComponent(this, resourceLocator);
    }
}
