// The markup glue of OnboardingPage.xaml, written in the form the XAML markup compiler generates
// (there is none in this build): the named elements and InitializeComponent.
#nullable disable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Postern.App.Views;

public sealed partial class OnboardingPage
{
    private InfoBar Message;
    private TextBox HubBox;
    private HyperlinkButton OpenHubLink;
    private Button ContinueButton;
    private Button CancelButton;
    private ProgressRing Busy;
    private TextBlock BusyText;

    private bool _contentLoaded;

    /// <summary>Loads OnboardingPage.xaml onto this page; the loader calls Connect for each element.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        var resourceLocator = new Uri("ms-appx:///Views/OnboardingPage.xaml");
        Application.LoadComponent(this, resourceLocator, ComponentResourceLocation.Nested);
    }
}
