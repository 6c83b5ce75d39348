using Postern.App.Services;
using Postern.App.Services.Desktop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Postern.App;

/// <summary>First-party win32 shell.</summary>
public partial class App : Application
{
    static App? _current;
    // Activations redirected here before the window exists are kept here and replayed once the
    // window is up.
    static readonly List<AppActivationArguments> Early = new();

    MainWindow? _window;
    DispatcherQueue? _ui;

    public App()
    {
        _current = this;
        // The theme has to be assigned before InitializeComponent, because RequestedTheme cannot
        // be changed once the application is running.
        if (AppTheme.Startup(Environment.GetCommandLineArgs()) is { } theme) RequestedTheme = theme;
        InitializeComponent();
        UnhandledException += (_, e) => Log.Info("unhandled: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Info("unhandled (domain): " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Log.Info("unobserved task: " + e.Exception.GetBaseException().Message);
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // This line is logged first, so every later log entry in the session follows the version,
        // OS and instance key.
        Log.Info($"--- Postern {Services.Updates.Installation.VersionText} starting ({Environment.OSVersion}, {(Environment.Is64BitProcess ? 64 : 32)}-bit, key {Core.Desktop.DesktopRules.InstanceKey(AppPaths.DevDataFolder)})");
        _ui = DispatcherQueue.GetForCurrentThread();
        var commandLine = Environment.GetCommandLineArgs();
        if (commandLine.Contains("--register-test")) Registration.TestScope = AppPaths.IsDevData;
        // Toast callbacks may arrive off the UI thread, so they are marshalled through the
        // dispatcher, and they are dropped while no window exists.
        Toasts.Invoked += action => _ui.TryEnqueue(() => _window?.HandleToast(action));
        Toasts.Register();
        Registration.RegisterMailto();
        try
        {
            var dev = DevOptions.Parse(commandLine);
            var launch = Core.Desktop.DesktopRules.ParseLaunch(commandLine.Skip(1));
            // A background launch starts hidden only when KeepRunning is set; otherwise the window
            // is activated as usual.
            _window = new MainWindow(dev, launch.Background && DesktopSettings.KeepRunning);
            if (!launch.Background || !DesktopSettings.KeepRunning) _window.Activate();
            Log.Info("window shown");
            Taskbar.SetJumpList();
            if (Program.FirstActivation is { } first) Handle(first);
            // The drain happens after the window exists and under the lock, so a redirect racing
            // with startup lands either in this list or on the dispatcher, never in both.
            lock (Early)
            {
                foreach (var activation in Early) Handle(activation);
                Early.Clear();
            }
        }
        catch (Exception ex)
        {
            Log.Info("could not open the window: " + ex);
            // The exception is rethrown after logging, so a failed window creation still ends
            // startup.
            throw;
        }
    }

    /// <summary>A later launch redirected here by the single-instance check: `postern:` protocol
    /// handover, another mailto, a compose/inbox pin, or a toast click.</summary>
    public static void OnRedirected(AppActivationArguments e)
    {
        var app = _current;
        if (app?._ui is null || app._window is null)
        {
            // A redirect can arrive before OnLaunched sets the dispatcher and window, so it is
            // queued under the same lock that OnLaunched drains.
            lock (Early) Early.Add(e); // OnLaunched hasn't finished; replayed right after it.
            return;
        }
        // Handle touches the window, so redirected activations are always run on the UI thread.
        app._ui.TryEnqueue(() => app.Handle(e));
    }

    void Handle(AppActivationArguments e)
    {
        // Too early: nothing exists to focus yet.
        if (_window is null) return;
        try
        {
            switch (e.Kind)
            {
                case ExtendedActivationKind.Protocol when e.Data is IProtocolActivatedEventArgs protocol:
                    Log.Info("activation: protocol " + protocol.Uri.Scheme);
                    _window.HandleLaunch(Core.Desktop.DesktopRules.ParseLaunch([protocol.Uri.OriginalString]));
                    break;
                case ExtendedActivationKind.Launch when e.Data is ILaunchActivatedEventArgs launched:
                    var request = Core.Desktop.DesktopRules.ParseLaunch(Core.Desktop.DesktopRules.SplitCommandLine(launched.Arguments));
                    // Reference identity, not value equality, is what tells the gating activation
                    // apart from a later launch carrying the same arguments.
                    if (ReferenceEquals(e, Program.FirstActivation))
                    {
                        // The activation that first gated this process: only a mailto or a
                        // compose/inbox pin is passed on to the window.
                        if (request.Mailto is not null || request.Compose || request.Inbox)
                            _window.HandleLaunch(request, focus: false);
                        break;
                    }
                    Log.Info($"activation: launch (mailto={request.Mailto is not null}, compose={request.Compose}, inbox={request.Inbox})");
                    _window.HandleLaunch(request);
                    break;
                case ExtendedActivationKind.AppNotification when e.Data is AppNotificationActivatedEventArgs:
                    Log.Info("activation: notification");
                    var clicked = Toasts.Parse(((AppNotificationActivatedEventArgs)e.Data).Arguments);
                    if (clicked is not null) _window.HandleToast(clicked);
                    else _window.BringToFront(); // an unrecognised click: surface the app
                    break;
                default:
                    // The very first activation is not brought to front here.
                    if (!ReferenceEquals(e, Program.FirstActivation)) _window.BringToFront();
                    break;
            }
        }
        catch (Exception ex) { Log.Info("activation: " + ex.Message); }
    }

    /// <summary>A colour mode chosen in the app ("light", "dark" or "system"): every window takes it,
    /// and it is remembered for the next start.</summary>
    public void ApplyTheme(string theme) => AppTheme.Set(AppTheme.Parse(theme));
}
