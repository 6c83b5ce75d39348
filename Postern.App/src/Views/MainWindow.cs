using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Postern.App.Services;
using Postern.App.Services.Desktop;
using Postern.App.Services.Updates;
using Postern.App.Views;
using Postern.App.Views.Settings;
using Postern.Core.Compose;
using Postern.Core.Desktop;
using Postern.Core.Models;
using Windows.Graphics;

namespace Postern.App;

/// <summary>
/// The main window: sign-in (onboarding) while there is no account, the start-up, failure and
/// sign-out screens while the mail session is not ready, then the mail page, with the search box
/// in the window's own title bar. It carries the desktop side of the session: the window title and
/// the taskbar badge with the inbox's unread count, the tray icon (keep running after the window
/// is closed), toasts for new mail, pairing approvals, the updater's restart, and the launches and
/// toast clicks that App hands on.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly DevOptions _dev;
    private readonly Grid _root = new();
    private readonly Grid _titleBar;
    private readonly ContentControl _host = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
        IsTabStop = false,
    };
    private readonly AutoSuggestBox _search = new()
    {
        PlaceholderText = "Search mail",
        QueryIcon = new SymbolIcon(Symbol.Find),
        MaxWidth = 560,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    private readonly TrayIcon _tray;
    private AppSession? _session;
    private MailPage? _mail;
    // The session whose kept messages were reopened, so they reopen once, with its first mail page.
    private AppSession? _restoredFor;
    private string _place = "";
    private string _badge = "";
    private bool _active, _signingOut, _quitting;
    // A launch or toast click that came before the mail page was up; it runs once the page is.
    private DesktopRules.LaunchRequest? _pendingLaunch;
    private ToastAction? _pendingToast;

    public MainWindow(DevOptions dev, bool startHidden)
    {
        _dev = dev;
        Title = DesktopRules.WindowTitle(0, null);
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Postern.ico")); } catch { }
        var dpi = GetDpiForWindow(Hwnd);
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        AppWindow.Resize(new SizeInt32((int)(1280 * scale), (int)(860 * scale)));
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.PreferredMinimumWidth = 720;
            p.PreferredMinimumHeight = 520;
        }

        // Title bar: the app icon and name up the left, the search box (while the mail shows) in
        // the middle, and room on the right for the caption buttons, as in the other windows.
        _titleBar = new Grid { Height = 48, Padding = new Thickness(16, 0, 0, 0), ColumnSpacing = 12 };
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        var icon = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        try { icon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Postern-256.png")); } catch { }
        _titleBar.Children.Add(icon);
        var titleText = new TextBlock
        {
            Text = "Postern", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleText, 1);
        _titleBar.Children.Add(titleText);
        AutomationProperties.SetAutomationId(_search, "search");
        AutomationProperties.SetName(_search, "Search mail");
        Grid.SetColumn(_search, 2);
        _titleBar.Children.Add(_search);
        // The whole bar drags the window; the search box is cut out of it so it takes clicks.
        _titleBar.SizeChanged += (_, _) => UpdatePassthrough();
        _search.SizeChanged += (_, _) => UpdatePassthrough();

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_titleBar);
        Grid.SetRow(_host, 1);
        _root.Children.Add(_host);
        Content = _root;
        SetTitleBar(_titleBar);
        AppTheme.Register(this);
        // A colour mode given on the command line holds for the whole run.
        if (dev.Theme is { } theme)
        {
            AppSession.ThemeForced = true;
            AppTheme.Set(AppTheme.Parse(theme), remember: false);
        }

        Activated += (_, e) => _active = e.WindowActivationState != WindowActivationState.Deactivated;
        AppWindow.Closing += OnClosing;

        // The tray icon is there while Postern keeps running after its window closes, and always
        // while the window starts hidden: it is the way back to it.
        _tray = new TrayIcon(Hwnd) { Visible = DesktopSettings.KeepRunning || startHidden };
        _tray.Clicked += BringToFront;
        _tray.QuitRequested += () => _ = QuitAsync();
        DesktopSettings.Changed += OnDesktopSettingsChanged;
        Closed += (_, _) => DesktopSettings.Changed -= OnDesktopSettingsChanged;

        // The mail page's way back to signing in, after its own sign-out.
        AppServices.ShowSignIn = ShowSignIn;

        Updater.Current.RestartRequested += () => _ = QuitAsync();
        Updater.Current.Start(DispatcherQueue);

        var account = AccountStore.Load() ?? DevAccount(dev);
        if (account is null) ShowOnboarding(null);
        else _ = StartAsync(account);
    }

    private nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

    /// <summary>Shows the window, restored, in front of the others.</summary>
    public void BringToFront()
    {
        if (!AppWindow.IsVisible)
        {
            AppWindow.Show();
            // A hidden window has no taskbar button, so the badge goes on again.
            TaskbarBadge.Set(Hwnd, _badge);
        }
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        Activate();
        Native.SetForegroundWindow(Hwnd);
    }

    /// <summary>A launch handed on by App: a mailto link opens a message to it, --compose a new
    /// message, --inbox the inbox. Before the mail page is up it waits for it.</summary>
    public void HandleLaunch(DesktopRules.LaunchRequest request, bool focus = true)
    {
        if (focus) BringToFront();
        if (_session is not { } session || _mail is not { } mail)
        {
            _pendingLaunch = request;
            return;
        }
        if (request.Mailto is { } mailto)
        {
            // A link that can't be read still opens a message, empty.
            var parts = Addresses.ParseMailto(mailto);
            ComposeWindow.Open(session, parts is null ? new ComposeRequest(Mode: "new") : new ComposeRequest(Mode: "mailto", Mailto: parts));
        }
        else if (request.Compose) mail.NewMessage();
        else if (request.Inbox) mail.GoInbox();
    }

    /// <summary>A click on a toast: the window comes forward and opens the conversation.</summary>
    public void HandleToast(ToastAction action)
    {
        BringToFront();
        if (_mail is null)
        {
            _pendingToast = action;
            return;
        }
        _ = OpenThreadAsync(action.ThreadId, action.MessageIdHeader);
    }

    /// <summary>Opens a notification's conversation, found again by its Message-ID header when the
    /// engine has regrouped it since.</summary>
    private async Task OpenThreadAsync(string threadId, string? messageIdHeader)
    {
        if (_session?.Api is not { } api || _mail is not { } mail) return;
        var id = await api.ResolveNotificationThreadAsync(threadId, messageIdHeader ?? "", TimeSpan.FromSeconds(5));
        await mail.ShowThreadAsync(id);
    }

    // --- The account and the session ---------------------------------------

    /// <summary>A Hub and a token file given on the command line stand in for a stored account.</summary>
    private static Account? DevAccount(DevOptions dev) =>
        dev.Hub is { } hub && dev.TokenFile is { } file && File.Exists(file)
            ? new Account(hub, "", File.ReadAllText(file).Trim(), null, 0)
            : null;

    private void ShowOnboarding((string, string)? message)
    {
        var page = new OnboardingPage(message);
        // The page has saved the account before it says so.
        page.SignedIn += account => _ = StartAsync(account);
        Show(page);
    }

    /// <summary>The sign-in screen, unless it shows already: the session, if any is left, is over.</summary>
    private void ShowSignIn()
    {
        if (_host.Content is OnboardingPage) return;
        var old = _session;
        EndSession();
        if (old is not null) _ = old.DisposeAsync().AsTask();
        ShowOnboarding(null);
    }

    private async Task StartAsync(Account account)
    {
        var session = new AppSession(account, DispatcherQueue);
        _session = session;
        session.StatusChanged += OnStatusChanged;
        session.InboxUnreadChanged += OnInboxUnreadChanged;
        session.Notified += OnNotified;
        session.PairingRequested += OnPairingRequested;
        session.SettingsChanged += OnSettingsChanged;
        await session.StartAsync();
    }

    private void OnStatusChanged()
    {
        if (_session is not { } session) return;
        switch (session.Status)
        {
            case SessionStatus.Ready:
                if (_mail is null) ShowMail(session);
                else _mail.SetRestarting(false);
                break;
            // The engine restarting under the mail page: the page says so and stays.
            case SessionStatus.Restarting when _mail is not null:
                _mail.SetRestarting(true);
                break;
            case SessionStatus.Starting or SessionStatus.Restarting:
                ShowStatus(StatusPage.Mode.Starting);
                break;
            case SessionStatus.Failed:
                ShowStatus(StatusPage.Mode.Failed);
                break;
            case SessionStatus.SignedOut:
                // Signed out here, the sign-in screen starts clean; signed out by the Hub, it says why.
                var message = _signingOut ? null : session.Problem;
                EndSession();
                ShowOnboarding(message);
                break;
        }
    }

    private void ShowStatus(StatusPage.Mode mode)
    {
        var session = _session!;
        var page = new StatusPage(mode, session.Account.HubName, session.Problem, session.ProblemTechnical);
        page.RetryRequested += session.Retry;
        page.SignOutRequested += () => _ = SignOutAsync();
        Show(page);
    }

    private void ShowMail(AppSession session)
    {
        _search.Text = "";
        var page = new MailPage(session, _search, () => Hwnd) { HostWindow = this };
        page.SignOutRequested += () => _ = SignOutAsync();
        page.PlaceChanged += place =>
        {
            _place = place;
            UpdateTitle();
        };
        Show(page);
        _mail = page;
        _search.Visibility = Visibility.Visible;
        UpdateTitle();
        if (!ReferenceEquals(_restoredFor, session))
        {
            _restoredFor = session;
            ComposeWindow.RestoreKept(session);
        }
        if (_pendingLaunch is { } launch)
        {
            _pendingLaunch = null;
            HandleLaunch(launch, focus: false);
        }
        if (_pendingToast is { } toast)
        {
            _pendingToast = null;
            _ = OpenThreadAsync(toast.ThreadId, toast.MessageIdHeader);
        }
        if (_dev.Open is { } open)
        {
            // "what" or "what:argument", as the mail page's dev targets take them.
            var target = open.Split(':', 2);
            page.OpenDevTarget(target[0], target.Length > 1 ? target[1] : null);
        }
        if (_dev.IsSmoke) _ = SmokeAsync(page);
    }

    /// <summary>Shows a screen below the title bar; the search box belongs to the mail page only.</summary>
    private void Show(UIElement page)
    {
        _mail = null;
        _search.Visibility = Visibility.Collapsed;
        UpdatePassthrough();
        _host.Content = page;
    }

    private async Task SignOutAsync()
    {
        if (_session is not { } session) return;
        _signingOut = true;
        Show(new StatusPage(StatusPage.Mode.SigningOut, session.Account.HubName));
        try { await session.SignOutAsync(); }
        finally { _signingOut = false; }
    }

    /// <summary>The session is over (signed out): the window lets go of it and its counts.</summary>
    private void EndSession()
    {
        if (_session is { } session)
        {
            session.StatusChanged -= OnStatusChanged;
            session.InboxUnreadChanged -= OnInboxUnreadChanged;
            session.Notified -= OnNotified;
            session.PairingRequested -= OnPairingRequested;
            session.SettingsChanged -= OnSettingsChanged;
        }
        _session = null;
        _place = "";
        OnInboxUnreadChanged(0);
    }

    // --- Title, badge, tray ---------------------------------------------------

    private void UpdateTitle() => Title = DesktopRules.WindowTitle(_session?.InboxUnread ?? 0, _place);

    private void OnInboxUnreadChanged(int unread)
    {
        UpdateTitle();
        _badge = DesktopRules.BadgeText(unread);
        TaskbarBadge.Set(Hwnd, _badge);
        _tray.Tooltip = DesktopRules.TrayTooltip(unread);
    }

    private void OnDesktopSettingsChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        if (!_quitting) _tray.Visible = DesktopSettings.KeepRunning || !AppWindow.IsVisible;
    });

    /// <summary>Closing the window hides it in the tray when Postern keeps running; otherwise
    /// Postern quits.</summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        if (_quitting) return;
        e.Cancel = true;
        if (DesktopSettings.KeepRunning)
        {
            _tray.Visible = true;
            AppWindow.Hide();
        }
        else _ = QuitAsync();
    }

    /// <summary>Stops the mail session and ends the app; Program installs a staged update on the way out.</summary>
    private async Task QuitAsync()
    {
        if (_quitting) return;
        _quitting = true;
        AppWindow.Hide();
        _tray.Dispose();
        if (_session is { } session) await session.DisposeAsync();
        Application.Current.Exit();
    }

    // --- What the session announces -------------------------------------------

    /// <summary>New mail: a toast when the window isn't in front and this computer's notifications
    /// are on, a note on the mail page when it is, nothing while the window is hidden.</summary>
    private void OnNotified(MailNotification n)
    {
        var visible = AppWindow.IsVisible && AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized };
        var enabled = _session?.DeviceBool("notifications", true) ?? false;
        switch (DesktopRules.Channel(_active && visible, visible, enabled))
        {
            case NotifyChannel.System:
                Toasts.Show(n, _session?.DeviceBool("sound", true) ?? true);
                break;
            case NotifyChannel.InApp:
                _mail?.ShowNotification(n, () => OpenThreadAsync(n.ThreadId, n.MessageIdHeader));
                break;
        }
    }

    /// <summary>A device asks to sign in: the approval shows over the settings window, on its
    /// devices, once that window has loaded.</summary>
    private async void OnPairingRequested(WsPairingRequest request)
    {
        if (_session is not { } session) return;
        SettingsWindow.Open(session, "devices");
        if (SettingsWindow.OpenContext is not { } ctx) return;
        if (ctx.Window.Content is FrameworkElement { IsLoaded: false } root)
        {
            var loaded = new TaskCompletionSource();
            root.Loaded += (_, _) => loaded.TrySetResult();
            await loaded.Task;
        }
        await PairingApprovalDialog.ShowAsync(ctx, request.ClaimId, request.DeviceName, request.Client, request.ExpiresAt, request.Code);
    }

    /// <summary>The account's accent colour, when the settings arrive or change.</summary>
    private void OnSettingsChanged() => AppAccent.Apply(_session?.Setting("accent", AppAccent.Default));

    /// <summary>The verifier's run: opens the first conversation, waits, reports and quits.</summary>
    private async Task SmokeAsync(MailPage page)
    {
        await page.SmokeOpenFirstAsync();
        await Task.Delay(TimeSpan.FromSeconds(_dev.SmokeSeconds));
        Log.Info("smoke: " + (page.SmokeReport() ? "pass" : "fail"));
        await QuitAsync();
    }

    /// <summary>Cuts the search box out of the title bar's drag region, in physical pixels.</summary>
    private void UpdatePassthrough()
    {
        if (_search.XamlRoot is not { } root) return;
        var scale = root.RasterizationScale;
        var box = _search.TransformToVisual(null).TransformBounds(new Windows.Foundation.Rect(0, 0, _search.ActualWidth, _search.ActualHeight));
        RectInt32[] rects = _search.Visibility == Visibility.Visible
            ? [new RectInt32((int)(box.X * scale), (int)(box.Y * scale), (int)(box.Width * scale), (int)(box.Height * scale))]
            : [];
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, rects);
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
