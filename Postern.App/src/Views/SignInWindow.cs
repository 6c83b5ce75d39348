using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Auth;
using Windows.Graphics;

namespace Postern.App.Views;

/// <summary>How the sign-in ceremony ended (the result of <see cref="SignInWindow"/>).</summary>
public abstract record SignInResult
{
    public sealed record Success(Core.Models.AuthResult Auth) : SignInResult;

    /// <summary>Sign-in did not complete: the person backed out (<paramref name="Cancelled"/>), or something went wrong.</summary>
    public sealed record Failure(bool Cancelled, string Title, string Detail) : SignInResult;
}

/// <summary>
/// A window hosting WebView2 for the Hub app sign-in ceremony.
/// <para>
/// The Hub's login page renders in the embedded view, starting at [AppLogin.LoginUrl]. The app
/// watches for the exit [AppLogin.IsAuthRedirect], exchanges the code with the Hub off-screen,
/// then signs the view out and clears its browsing data. Closing the window cancels the attempt.
/// </para>
/// </summary>
public sealed class SignInWindow : Window
{
    /// <summary>Used for the token exchange; never follows redirects.</summary>
    private static readonly HttpClient HubHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // This caps the whole exchange request at 20 seconds. Redirects come back as responses
        // rather than being followed.
        Timeout = TimeSpan.FromSeconds(20),
    };

    private readonly Uri _hub;
    private readonly Pkce _pkce;
    private readonly Uri _start;
    private readonly WebView2 _web = new();
    private readonly TaskCompletionSource<SignInResult> _done = new();
    private bool _exchanging;
    // How often the Hub has landed the view in the mailbox instead of the connect step.
    private int _returns;

    private SignInWindow(Uri hub, string hubName)
    {
        _hub = hub;
        _pkce = Pkce.Create();
        _start = AppLogin.LoginUrl(hub, _pkce, AppLogin.DeviceName(Environment.MachineName));
        // An empty hub name falls back to the Hub's host.
        Title = "Sign in to " + (string.IsNullOrEmpty(hubName) ? hub.Host : hubName);
        Content = new Grid { Children = { _web } };
        SystemBackdrop = new MicaBackdrop();
        AppWindow.Resize(new SizeInt32(520, 720));
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Postern.ico"));
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsMinimizable = false;
            p.IsMaximizable = false;
        }
        Closed += (_, _) =>
        {
            // Closing the window during the exchange is not a cancellation, because the exchange's
            // outcome still sets the result.
            if (!_exchanging)
            {
                _done.TrySetResult(new SignInResult.Failure(true, "Sign-in cancelled", "The sign-in window was closed before you finished."));
            }
        };
    }

    /// <summary>
    /// This is a placeholder until Open assigns the running ceremony.
    /// </summary>
    public Task<SignInResult> Result { get; private set; } = Task.FromResult<SignInResult>(new SignInResult.Failure(true, "", ""));

    public static SignInWindow Open(Uri hub, string hubName)
    {
        var window = new SignInWindow(hub, hubName);
        window.Activate();
        // The ceremony starts only after the window is activated. Callers should await Result
        // rather than watch the window.
        window.Result = window.RunAsync();
        return window;
    }

    /// <summary>The person gave up: finish as a cancellation.</summary>
    public void Cancel()
    {
        // Once the exchange has started, it decides the result.
        if (_exchanging)
        {
            return;
        }
        _done.TrySetResult(new SignInResult.Failure(true, "Sign-in cancelled", "You cancelled the sign-in."));
    }

    private async Task<SignInResult> RunAsync()
    {
        try
        {
            await InitAsync();
        }
        catch (Exception ex)
        {
            // Almost always a missing WebView2 Runtime (preinstalled on Windows 11).
            Log.Info("sign-in: WebView2 failed: " + ex.Message);
            _done.TrySetResult(new SignInResult.Failure(false, "Couldn't open the sign-in page",
                "Postern needs the Microsoft Edge WebView2 Runtime, which comes with Windows 11. Install it from microsoft.com/edge/webview2 and try again."));
        }
        // This is reached even when InitAsync threw. Because every writer uses TrySetResult,
        // whichever result comes first is kept.
        SignInResult result = await _done.Task;
        try
        {
            // Close runs on every path. It throws when the person already closed the window.
            Close();
        }
        catch (Exception)
        {
            // Already closed (the cancellation path).
        }
        return result;
    }

    private async Task InitAsync()
    {
        // The sign-in profile lives in its own data folder, which is created before the
        // environment is built on it. This keeps cookies out of any other view and lets them be
        // cleared afterwards.
        Directory.CreateDirectory(AppPaths.SignInWebViewData);
        CoreWebView2Environment env = await CoreWebView2Environment.CreateWithOptionsAsync(
            null, AppPaths.SignInWebViewData, new CoreWebView2EnvironmentOptions());
        await _web.EnsureCoreWebView2Async(env);

        CoreWebView2 core = _web.CoreWebView2;
        CoreWebView2Settings settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // This appends to the default user agent. When the assembly has no version, only the bare
        // "PosternWindows/" suffix is added.
        settings.UserAgent = settings.UserAgent + " PosternWindows/" + typeof(SignInWindow).Assembly.GetName().Version?.ToString(3);

        core.NavigationStarting += OnNavigationStarting;
        // Never hand a custom scheme to Windows; the app's own redirect is handled here.
        core.LaunchingExternalUriScheme += (sender, e) =>
        {
            // Every external scheme is cancelled first. Only the app's own redirect is then acted
            // on.
            e.Cancel = true;
            if (AppLogin.IsAuthRedirect(e.Uri))
            {
                _ = HandleRedirectAsync(e.Uri);
            }
        };
        // The sign-in page must never spawn pages the in-window logic can't see: open an https
        // hop in place, drop anything else.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            // Only absolute https targets are loaded, and they open in this same view. Everything
            // else is dropped silently.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u) && u.Scheme == "https")
            {
                core.Navigate(e.Uri);
            }
        };
        // Permission prompts are denied and downloads are cancelled.
        core.PermissionRequested += static (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += static (_, e) => e.Cancel = true;
        core.NavigationCompleted += OnNavigationCompleted;
        // SourceChanged also fires for same-document route changes, which NavigationCompleted does
        // not report.
        core.SourceChanged += (_, _) => ResumeIfInMailbox(core.Source);

        core.Navigate(_start.AbsoluteUri);
    }

    /// <summary>
    /// Catches the app's redirect; otherwise the view may only go to https pages, or to plain http
    /// on the Hub's own authority.
    /// </summary>
    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (AppLogin.IsAuthRedirect(e.Uri))
        {
            e.Cancel = true;
            _ = HandleRedirectAsync(e.Uri);
            return;
        }
        // Anything that is not http or https is refused here, including relative or unparsable
        // URIs.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u) || (u.Scheme != "https" && u.Scheme != "http"))
        {
            e.Cancel = true;
        }
        else if (u.Scheme == "http" && !string.Equals(u.Authority, _hub.Authority, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
        }
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A page of our own Hub that failed to load ends the attempt.
        if (e.IsSuccess || _exchanging || _done.Task.IsCompleted)
        {
            return;
        }
        // A navigation cancelled by OnNavigationStarting completes with OperationCanceled. That
        // case must not count as a Hub failure.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            return; // our own NavigationStarting cancel on an unsupported URL scheme
        }
        // Failures on other hosts are ignored, so the person stays on that page instead of the
        // attempt ending.
        if (!Uri.TryCreate(sender.Source, UriKind.Absolute, out Uri? u)
            || !string.Equals(u.Authority, _hub.Authority, StringComparison.OrdinalIgnoreCase))
        {
            return; // only our own Hub's failures count
        }
        _done.TrySetResult(new SignInResult.Failure(false, "Couldn't open your Hub's sign-in page",
            $"Check that your Hub is reachable from this computer, then try again. ({e.WebErrorStatus})"));
    }

    /// <summary>
    /// The Hub opened the mailbox instead of the connect step: start the ceremony again, a few
    /// times at most before giving up.
    /// </summary>
    private void ResumeIfInMailbox(string source)
    {
        if (_exchanging || _done.Task.IsCompleted)
        {
            return;
        }
        // The path must be exactly /mail or start with /mail/, so a path such as /mailbox on the
        // Hub is ignored.
        if (!Uri.TryCreate(source, UriKind.Absolute, out Uri? u)
            || !string.Equals(u.Authority, _hub.Authority, StringComparison.OrdinalIgnoreCase)
            || (u.AbsolutePath != "/mail" && !u.AbsolutePath.StartsWith("/mail/", StringComparison.Ordinal)))
        {
            return;
        }
        // This is a pre-increment, so the first three landings in the mailbox restart the ceremony
        // and the fourth ends it as a failure.
        if (++_returns > 3)
        {
            _done.TrySetResult(new SignInResult.Failure(false, "Couldn't finish signing in",
                "Your Hub kept opening your mailbox instead of asking to connect this computer. Try again; if it keeps happening, update your Hub."));
            return;
        }
        // The title changes so the person sees why the page reloads.
        Title = "Finishing sign-in…";
        _web.CoreWebView2.Navigate(_start.AbsoluteUri);
    }

    /// <summary>The app hop returned: match it to THIS ceremony, exchange off-screen, then either hand back or map the Hub's failure.</summary>
    private async Task HandleRedirectAsync(string url)
    {
        // The same redirect can arrive from both NavigationStarting and
        // LaunchingExternalUriScheme. Only the first one is handled, and nothing is handled once a
        // result exists.
        if (_exchanging || _done.Task.IsCompleted)
        {
            return;
        }
        // ParseRedirect is given this attempt's state, so a redirect from another ceremony shows
        // up as state_mismatch.
        switch (AppLogin.ParseRedirect(url, _pkce.State))
        {
            // access_denied means the person declined, so it is reported as a cancellation rather
            // than an error.
            case AuthRedirect.Failure { Error: "access_denied" }:
                _done.TrySetResult(new SignInResult.Failure(true, "Sign-in cancelled",
                    "You didn't allow Postern on this computer. Connect again whenever you like."));
                break;
            case AuthRedirect.Failure { Error: "state_mismatch" }:
                _done.TrySetResult(new SignInResult.Failure(false, "Couldn't finish signing in",
                    "The answer from the sign-in page didn't match this request. Try again."));
                break;
            case AuthRedirect.Failure f:
                _done.TrySetResult(new SignInResult.Failure(false, "Couldn't finish signing in",
                    f.Message ?? "The sign-in page sent an incomplete answer. Try again."));
                break;
            case AuthRedirect.Success s:
                // This is set before any await so that Cancel and the Closed handler stop
                // recording a cancellation while the exchange is in flight.
                _exchanging = true;
                // The window is hidden rather than closed, so the view and its profile stay alive
                // for DropBrowserSessionAsync.
                AppWindow.Hide();
                SignInResult result;
                try
                {
                    Core.Models.AuthResult auth = await new HubClient(HubHttp).ExchangeAppTokenAsync(
                        _hub, s.Code, _pkce.Verifier, s.EdgeHeaders, default);
                    result = new SignInResult.Success(auth);
                }
                catch (PosternApiException ex)
                {
                    Log.Info("sign-in: exchange failed: " + ex.Code);
                    result = new SignInResult.Failure(false, "Couldn't finish signing in", ex.Message);
                }
                // The browser session is dropped before the result is set, because RunAsync closes
                // the window as soon as _done completes.
                await DropBrowserSessionAsync();
                _done.TrySetResult(result);
                break;
        }
    }

    /// <summary>
    /// Signs the view out of the Hub when it is still on the Hub (best effort, waiting at most
    /// 3 seconds), then clears the view's browsing data.
    /// </summary>
    private async Task DropBrowserSessionAsync()
    {
        try
        {
            CoreWebView2 core = _web.CoreWebView2;
            // Logout is only attempted while the view is on the Hub's authority, so the relative
            // fetch goes to the Hub.
            if (Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? u)
                && string.Equals(u.Authority, _hub.Authority, StringComparison.OrdinalIgnoreCase))
            {
                Task clear = core.ExecuteScriptAsync(
                    "fetch('/api/v1/auth/logout',{method:'POST',credentials:'include',headers:{'X-MC-Client':'web'}}).then(()=>1,()=>0)")
                    .AsTask();
                // WhenAny only bounds the wait. The logout script keeps running after 3000 ms, and
                // the browsing data is cleared either way.
                _ = await Task.WhenAny(clear, Task.Delay(3000)); // best effort
            }
            await core.Profile.ClearBrowsingDataAsync();
        }
        catch (Exception ex)
        {
            Log.Info("sign-in: clearing the browser session: " + ex.Message);
        }
    }
}
