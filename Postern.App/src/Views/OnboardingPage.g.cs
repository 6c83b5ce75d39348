// The markup glue of OnboardingPage.xaml, written in the form the XAML markup compiler generates
// (there is none in this build): Connect, by the x:ConnectionId the markup gives each element.
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Postern.App.Views;

public sealed partial class OnboardingPage : IComponentConnector
{
    /// <summary>Stores the page's named controls and hooks their events to the page's handlers.</summary>
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 2:
                Message = (InfoBar)target;
                break;
            case 3:
                HubBox = (TextBox)target;
                HubBox.TextChanged += OnHubTextChanged;
                HubBox.KeyDown += OnHubKeyDown;
                break;
            case 4:
                OpenHubLink = (HyperlinkButton)target;
                OpenHubLink.Click += OnOpenHub;
                break;
            case 5:
                ContinueButton = (Button)target;
                ContinueButton.Click += OnContinue;
                break;
            case 6:
                CancelButton = (Button)target;
                CancelButton.Click += OnCancel;
                break;
            case 7:
                Busy = (ProgressRing)target;
                break;
            case 8:
                BusyText = (TextBlock)target;
                break;
        }
        _contentLoaded = true;
    }

    public IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
