/*
 * First-run flow that checks a typed Hub address, then completes sign-in in a separate window and
 * saves the resulting account. OnContinue drives the steps and shares _check and _signIn with
 * OnCancel, which can abort either the address check or the sign-in window. Busy state lives in
 * the progress control and gates the Continue button, the address box and the Enter key.
 */
using System;
using System.Net.Http;
using System.Threading;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Auth;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Postern.App.Views;

/// <summary>First run: find the Hub by its address, then sign in to it in a separate window.</summary>
public sealed partial class OnboardingPage : UserControl
{
    /// <summary>
    /// Shared by every page instance. Redirects are not followed, so a redirect response reaches
    /// HubClient as it is, and each request gives up after 15 seconds.
    /// </summary>
    private static readonly HttpClient HubHttp =
        new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };

    private SignInWindow? _signIn;
    private CancellationTokenSource? _check;
    private Uri? _hub;

    public event Action<Account>? SignedIn;

    /// <summary>
    /// An optional (title, detail) pair is shown as a warning on open.
    /// </summary>
    public OnboardingPage((string, string)? message)
    {
        InitializeComponent();
        if (message is { } shown)
            Show(InfoBarSeverity.Warning, shown.Item1, shown.Item2);
        Loaded += (_, _) => HubBox.Focus(FocusState.Programmatic);
    }

    private void OnHubTextChanged(object sender, TextChangedEventArgs e)
    {
        ContinueButton.IsEnabled = HubBox.Text.Trim().Length > 0 && !IsBusy;
        // The link to open the Hub belongs to the previous address, so editing hides it.
        OpenHubLink.Visibility = Visibility.Collapsed;
    }

    private void OnHubKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter && ContinueButton.IsEnabled)
        {
            // Marking the key handled stops further routing of this Enter.
            e.Handled = true;
            OnContinue(sender, e);
        }
    }

    private bool IsBusy => Busy.IsActive;

    /// <summary>
    /// A null text means idle. Any text means busy: the text is shown and the address box and
    /// Continue are disabled.
    /// </summary>
    private void SetBusy(string? text, bool cancellable)
    {
        Busy.IsActive = text is not null;
        BusyText.Text = text ?? "";
        HubBox.IsEnabled = text is null;
        ContinueButton.IsEnabled = text is null && HubBox.Text.Trim().Length > 0;
        CancelButton.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Show(InfoBarSeverity severity, string title, string detail)
    {
        Message.Severity = severity;
        Message.Title = title;
        Message.Message = detail;
        Message.IsOpen = true;
    }

    private async void OnContinue(object sender, RoutedEventArgs e)
    {
        Message.IsOpen = false;
        OpenHubLink.Visibility = Visibility.Collapsed;
        var hub = HubAddress.Normalize(HubBox.Text);
        if (hub is null)
        {
            Show(InfoBarSeverity.Error, "That doesn't look like an address",
                "Enter your Hub's address as you open it in the browser, for example mail.example.com.");
            return;
        }
        _hub = hub;
        // Each attempt gets a fresh token source, so Cancel affects only the attempt in progress.
        _check = new CancellationTokenSource();
        SetBusy("Looking for your Hub…", true);
        try
        {
            var hubName = "";
            try
            {
                var info = await new HubClient(HubHttp).GetInfoAsync(hub, null, _check.Token);
                // On a Hub that still needs setup, the method stops here and offers the browser
                // link; the finally block still clears the busy state.
                if (info.SetupRequired)
                {
                    Show(InfoBarSeverity.Informational,
                        (string.IsNullOrEmpty(info.Name) ? "This Hub" : info.Name) + " isn't set up yet",
                        "Open it in your browser to create the first account, then come back and continue.");
                    OpenHubLink.Visibility = Visibility.Visible;
                    return;
                }
                hubName = info.Name;
            }
            catch (PosternApiException gateway) when (gateway.Code == "gateway")
            {
                // A gateway answer is not fatal. Sign-in proceeds through the gateway with no Hub
                // name yet, and the name is fetched after sign-in.
                Log.Info($"{hub} is behind an access gateway; signing in through it");
            }

            SetBusy("Finish signing in in the window that opened…", true);
            _signIn = SignInWindow.Open(hub, hubName);
            var result = await _signIn.Result;
            _signIn = null;

            switch (result)
            {
                case SignInResult.Success ok:
                    // With the edge headers from sign-in, the info request can pass the gateway; a
                    // failure here only leaves the name empty.
                    if (hubName.Length == 0)
                    {
                        try
                        {
                            var info = await new HubClient(HubHttp).GetInfoAsync(hub, ok.Auth.EdgeHeaders, _check.Token);
                            hubName = info.Name;
                        }
                        catch (Exception ex) when (ex is PosternApiException or HttpRequestException)
                        {
                            Log.Info("hub name after sign-in: " + ex.Message);
                        }
                    }
                    var account = new Account(hub, hubName, ok.Auth.Token, ok.Auth.EdgeHeaders, 0);
                    AccountStore.Save(account);
                    Log.Info($"signed in to {hub} as device {ok.Auth.Device.Id}");
                    SignedIn?.Invoke(account);
                    break;
                // A cancelled failure with a title shows as information; every other failure,
                // including a cancel without a title, shows as an error.
                case SignInResult.Failure { Cancelled: true } cancelled when cancelled.Title.Length > 0:
                    Show(InfoBarSeverity.Informational, cancelled.Title, cancelled.Detail);
                    break;
                case SignInResult.Failure failed:
                    Show(InfoBarSeverity.Error, failed.Title, failed.Detail);
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (PosternApiException ex)
        {
            // An OperationCanceledException from Cancel is swallowed silently. Error codes map to
            // titles, so "network" gives "Your Hub didn't answer", and unknown codes get a generic
            // title.
            var title = ex.Code switch
            {
                "not_a_hub" => "That's not a Postern Hub",
                "gateway" => "Your Hub's access gateway turned this computer away",
                "network" => "Your Hub didn't answer",
                _ => "Couldn't connect to your Hub",
            };
            // The http hint appears only for a network failure when the user typed no scheme and
            // the address came out as https.
            var detail = ex.Code == "network" && hub.Scheme == "https" && !HubBox.Text.Contains("://", StringComparison.Ordinal)
                ? ex.Message + " If your Hub only uses plain http on your home network, type http:// in front of the address."
                : ex.Message;
            Show(InfoBarSeverity.Error, title, detail);
        }
        finally
        {
            SetBusy(null, false);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Either field may be null, depending on which step is in progress.
        _check?.Cancel();
        _signIn?.Cancel();
    }

    private async void OnOpenHub(object sender, RoutedEventArgs e)
    {
        if (_hub is not null) await Launcher.LaunchUriAsync(_hub);
    }
}
