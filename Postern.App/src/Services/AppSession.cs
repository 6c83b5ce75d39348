using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;

using Postern.App.Services.Desktop;

using Postern.Core.Api;
using Postern.Core.Auth;
using Postern.Core.Compose;
using Postern.Core.Engine;
using Postern.Core.Live;
using Postern.Core.Models;
using Postern.Core.State;

namespace Postern.App.Services;

/// <summary>
/// One mail session: the engine process, the Hub API client, the live connection and
/// the sidebar state.
/// </summary>
public sealed class AppSession : IAsyncDisposable
{
    // One handler and one connection pool for every request of the app.
    private static readonly HttpClient EngineHttp = new(
        new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    { Timeout = TimeSpan.FromSeconds(60) };

    private readonly DispatcherQueue _ui;
    private Account _account;
    private EngineSupervisor? _engine;
    private LiveConnection? _live;
    private bool _disposed;

    public MailState State { get; } = new();

    public string ProblemTechnical { get; private set; } = "";

    /// <summary>
    /// Whether the engine currently reaches the Hub.
    /// </summary>
    public bool HubOnline { get; private set; } = true;
    public JsonObject AccountSettings { get; private set; } = [];
    public JsonObject DeviceSettings { get; private set; } = [];
    public AppSession(Account account, DispatcherQueue ui)
    {
        _account = account;
        _ui = ui;
    }
    public Account Account => _account;
    public PosternApiClient? Api { get; private set; }
    public SessionStatus Status { get; private set; }
    public (string Title, string Hint)? Problem { get; private set; }

    public bool IsLive { get; private set; }

    public event Action? StatusChanged;
    public event Action? NavigationChanged;
    public event Action<ChangeSummary>? MailChanged;
    public event Action? ConnectionChanged;
    public event Action<MailNotification>? Notified;
    public event Action<WsPairingRequest>? PairingRequested;
    public event Action<int>? InboxUnreadChanged;
    public int InboxUnread { get; private set; }

    /// <summary>The conversation open in the reading pane, set by the mail page; null when none is.</summary>
    public string? OpenThreadId { get; set; }

    /// <summary>
    /// The newest body loaded for the reading pane: a generation counting the loads (0 before the
    /// first), the uid of its conversation and the body, so a body viewer that starts after it
    /// arrived can still show it.
    /// </summary>
    public (long generation, string uid, MessageBody body) Body { get; private set; } = (0, "", new MessageBody());

    /// <summary>A conversation's uid as Body records it: its id, or "" for none.</summary>
    public string UidOf(string? threadId) => threadId ?? "";

    private readonly TaskCompletionSource<ThreadStore> _store = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The engine's conversations, once the session has reached the engine.</summary>
    public Task<ThreadStore> GetStoreAsync() => _store.Task;

    /// <summary>
    /// Changes the signed-in user (the screen name, the job title or a picture), and
    /// tells every part of the app.
    /// </summary>
    public void UpdateUser(Func<User, User> change)
    {
        var user = State.User;
        if (user == null) return;
        State.SetUser(change(user));
        NavigationChanged?.Invoke();
    }
    /// <summary>
    /// Changes the Hub's name, saves it with the account when it differs, and tells
    /// every part of the app.
    /// </summary>
    public void UpdateHubName(string name)
    {
        var hub = State.Hub;
        // An empty name, or no Hub in the state yet, changes nothing.
        if (hub == null || name.Length == 0) return;
        State.SetHub(hub with { Name = name });
        if (_account.HubName != name)
        {
            _account = _account with { HubName = name };
            // A failed save keeps the new name in memory for this run only.
            try { AccountStore.Save(_account); }
            catch (IOException) { }
        }
        NavigationChanged?.Invoke();
    }
    public void SetInboxUnread(int n)
    {
        // Listeners hear only real changes in the unread count.
        if (n == InboxUnread) return;
        InboxUnread = n;
        InboxUnreadChanged?.Invoke(n);
    }
    public event Action? SettingsChanged;

    /// <summary>
    /// The account setting, or the fallback when it was never set.
    /// </summary>
    public string Setting(string key, string fallback) =>
        AccountSettings[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : fallback;
    /// <summary>
    /// Returns the fallback when the value is missing or is not a JSON boolean.
    /// </summary>
    public bool SettingBool(string key, bool fallback = false) =>
        AccountSettings[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
    /// <summary>
    /// The boolean device setting, or the fallback when it was never set.
    /// </summary>
    public bool DeviceBool(string key, bool fallback) =>
        DeviceSettings[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>
    /// Applies settings fetched elsewhere (the settings window saving them).
    /// </summary>
    public void SetSettings(JsonObject account, JsonObject device)
    {
        // Copies are kept so that later edits by the caller do not change these settings.
        AccountSettings = (JsonObject)account.DeepClone();
        DeviceSettings = (JsonObject)device.DeepClone();
        SettingsChanged?.Invoke();
    }

    private async Task LoadSettingsAsync()
    {
        if (Api == null) return;
        try
        {
            var node = await Api.GetJsonAsync("/api/v1/settings");
            // A response that lacks a section keeps the settings already held for it.
            if (node?["account"] is JsonObject account)
                AccountSettings = (JsonObject)account.DeepClone();
            if (node?["device"] is JsonObject device)
                DeviceSettings = (JsonObject)device.DeepClone();
            // The account theme beats the remembered one, unless this run forced one.
            if (!ThemeForced)
                AppTheme.Set(AppTheme.Parse(Setting("theme", "system")), remember: false);
            SettingsChanged?.Invoke();
        }
        catch (PosternApiException ex) { Log.Info("settings: " + ex.Message); }
    }

    /// <summary>
    /// A theme was forced on the command line: the account theme then stays out of
    /// the way for the whole run.
    /// </summary>
    public static bool ThemeForced { get; set; }

    public async Task StartAsync()
    {
        SetStatus(SessionStatus.Starting);
        var id = HubAddress.IdFor(_account.Hub);
        _engine = new EngineSupervisor(new EngineOptions
        {
            EnginePath = AppPaths.EngineBinary,
            HubOrigin = HubAddress.Origin(_account.Hub),
            DataDir = AppPaths.EngineData(id),
            HubToken = _account.Token,
            EdgeHeaders = _account.EdgeHeaders,
            RememberedPort = _account.EnginePort,
        }, onLine: Log.Engine.Write);

        _engine.PortChosen += port =>
        {
            // A port equal to the stored one causes no save.
            if (port == _account.EnginePort) return;
            _account = _account with { EnginePort = port };
            try { AccountStore.Save(_account); }
            catch (IOException) { /* starting next time on a new port is harmless */ }
        };
        _engine.Restarted += ep => OnUi(async () => await ConnectAsync(ep));
        _engine.Crashed += (code, delay) => OnUi(() =>
        {
            Log.Info($"engine exited ({code}), restarting in {delay.TotalSeconds:0.#} s");
            // The UI shows Restarting until Restarted reconnects or GaveUp fails the session.
            SetStatus(SessionStatus.Restarting);
        });
        _engine.SignedOut += () => OnUi(SignedOutByHub);
        _engine.GaveUp += e => OnUi(() => Fail(e));

        try
        {
            var ep = await _engine.StartAsync();
            await ConnectAsync(ep);
        }
        catch (EngineSignedOutException) { SignedOutByHub(); }
        catch (EngineStartException e) { Fail(e); }
    }

    /// <summary>
    /// Starts again after a failure, without leaving the app.
    /// </summary>
    public void Retry()
    {
        // Before StartAsync there is no engine to restart, and Retry does nothing.
        if (_engine == null) return;
        SetStatus(SessionStatus.Starting);
        // A failed bootstrap leaves the engine running: it is connected to again rather than
        // restarted, which a healthy engine would ignore.
        if (_engine.Current is { } ep) OnUi(async () => await ConnectAsync(ep));
        else _engine.RestartNow();
    }

    private async Task ConnectAsync(EngineEndpoint ep)
    {
        // A restart can arrive after dispose, and must not build a client or connection again.
        if (_disposed) return;
        Log.Info($"engine ready on {ep.Url}");
        Api = new PosternApiClient(EngineHttp, ep.Url, ep.Token);
        _store.TrySetResult(new ThreadStore(this));

        Bootstrap? bootstrap;
        try
        {
            var sw = Stopwatch.StartNew();
            bootstrap = await Api.GetBootstrapAsync();
            State.ApplyBootstrap(bootstrap);
            Log.Info($"bootstrap in {sw.ElapsedMilliseconds} ms");
        }
        catch (PosternApiException ex) when (ex.IsUnauthorized)
        {
            SignedOutByHub();
            return;
        }
        catch (PosternApiException ex)
        {
            // A bootstrap failure is shown like an engine start failure, with the message as its
            // only detail line.
            Fail(new EngineStartException(EngineFailureKind.CouldntStart, "bootstrap failed: " + ex.Message, [ex.Message]));
            return;
        }

        // Without Hub info the Hub counts as online.
        SetHubOnline(State.Hub?.HubOnline ?? true);
        // Settings load in the background, so the session becomes Ready without waiting for them.
        _ = LoadSettingsAsync();
        // The Hub's name from the bootstrap is saved only when it is not empty and differs from
        // the stored one.
        if (!string.IsNullOrEmpty(State.Hub?.Name) && State.Hub!.Name != _account.HubName)
        {
            _account = _account with { HubName = State.Hub.Name };
            try { AccountStore.Save(_account); }
            catch (IOException) { }
        }

        // A restart reconnects through here, so the old live connection is closed before the new
        // one replaces it.
        if (_live != null) await _live.DisposeAsync();
        _live = new LiveConnection(Api.WebSocketUrl, ep.Token, onLog: Log.Info);
        _live.LiveChanged += live => OnUi(() => { IsLive = live; ConnectionChanged?.Invoke(); });
        _live.Hello += _ => OnUi(async () => await PullChangesAsync());
        _live.ChangesAvailable += _ => OnUi(async () => await PullChangesAsync());
        _live.EngineStatus += s => OnUi(() => { SetHubOnline(s.HubOnline); ConnectionChanged?.Invoke(); });
        _live.Notification += n => OnUi(() =>
        {
            Log.Info($"notification: {n.Kind} {n.Id}");
            Notified?.Invoke(n);
        });
        _live.PairingRequest += p => OnUi(() =>
        {
            Log.Info($"pairing request: {p.ClaimId} ({p.Client})");
            PairingRequested?.Invoke(p);
        });
        _live.Unauthorized += _ => OnUi(SignedOutByHub);
        _live.Start();

        Problem = null;
        SetStatus(SessionStatus.Ready);
        NavigationChanged?.Invoke();
        MailChanged?.Invoke(new ChangeSummary { Threads = true, Counts = true, Navigation = true });
    }

    private readonly SemaphoreSlim _pull = new(1, 1);

    private async Task PullChangesAsync()
    {
        var api = Api;
        if (api == null || _disposed) return;
        // A pull that arrives while one is running is dropped rather than queued, so two pulls
        // never apply pages to the state at the same time.
        if (!await _pull.WaitAsync(0)) return;
        try
        {
            try
            {
                var total = new ChangeSummary();
                var threadIds = new HashSet<string>();
                // At most 50 pages are applied in one pull, and a page with HasMore ends it early.
                for (var pages = 0; pages < 50; pages++)
                {
                    var page = await api.GetChangesAsync(State.Cursor);
                    var part = State.Apply(page);
                    threadIds.UnionWith(part.ThreadIds);
                    // Each flag stays set once any page sets it, so listeners hear one summary for
                    // the whole pull rather than one for each page.
                    total = total with
                    {
                        Navigation = total.Navigation || part.Navigation,
                        Threads = total.Threads || part.Threads,
                        Counts = total.Counts || part.Counts,
                        SignedOut = total.SignedOut || part.SignedOut,
                        Splits = total.Splits || part.Splits,
                        Settings = total.Settings || part.Settings,
                    };
                    if (!page.HasMore) break;
                }
                // A sign-out in any page wins over every other change, and nothing else is
                // announced.
                if (total.SignedOut)
                {
                    SignedOutByHub();
                    return;
                }
                if (total.Navigation) NavigationChanged?.Invoke();
                if (total.Settings) _ = LoadSettingsAsync();
                if (total.Threads || total.Counts)
                    MailChanged?.Invoke(total with { ThreadIds = threadIds });
            }
            catch (PosternApiException ex) when (ex.Status == HttpStatusCode.Gone)
            {
                // The cursor expired: start again from a fresh bootstrap.
                Log.Info("changes: cursor expired, bootstrapping again");
                // A failure here is not caught by the handlers below, so it reaches OnUi, which
                // logs it.
                State.ApplyBootstrap(await api.GetBootstrapAsync());
                NavigationChanged?.Invoke();
                MailChanged?.Invoke(new ChangeSummary { Threads = true, Counts = true, Navigation = true });
            }
            catch (PosternApiException ex) { Log.Info("changes: " + ex.Message); }
        }
        finally { _pull.Release(); }
    }

    /// <summary>
    /// Removes the link: the Hub forgets this computer, and the local mail copy and
    /// draft copies are removed.
    /// </summary>
    public async Task SignOutAsync()
    {
        var api = Api;
        // The local data is removed even when the Hub cannot be reached to forget this computer.
        if (api != null) try { await api.LogoutAsync(); }
        catch (PosternApiException ex) { Log.Info("sign out: Hub not reached: " + ex.Message); }

        // The engine and live connection stop before its data folder is removed.
        await DisposeAsync();
        AccountStore.Delete();
        DeleteEngineData();
        // Local draft copies belong to the account that is gone.
        new LocalDrafts(new FolderDraftCopyStore(AppPaths.ComposeDrafts)).Clear(null);
        SetStatus(SessionStatus.SignedOut);
    }

    private void SignedOutByHub()
    {
        // The Hub can report sign-out from several paths at once, and only the first is handled.
        if (Status == SessionStatus.SignedOut) return;
        Log.Info("signed out by the Hub");
        AccountStore.Delete();
        Problem = ("You were signed out", "This computer was removed from your Hub, or its sign-in expired. Sign in again to continue.");
        SetStatus(SessionStatus.SignedOut);
        // Dispose runs without being awaited, since this is called from UI callbacks that return
        // nothing.
        _ = DisposeAsync().AsTask();
    }

    private void DeleteEngineData()
    {
        var dir = AppPaths.EngineData(HubAddress.IdFor(_account.Hub));
        // A folder that cannot be removed is logged and left, so sign-out still finishes.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("sign out: could not remove the local mail copy: " + ex.Message);
        }
    }

    private void Fail(EngineStartException e)
    {
        Log.Info($"engine: {e.Kind}: {e.Message}\n  " + string.Join("\n  ", e.Lines));
        // The technical text is the message followed by each detail line, one per line.
        ProblemTechnical = string.Join(Environment.NewLine, e.Lines.Prepend(e.Message));
        Problem = e.Kind switch
        {
            EngineFailureKind.BinaryMissing => ("Postern is incomplete", "The mail service that comes with Postern is missing. Reinstall Postern."),
            EngineFailureKind.Timeout => ("Postern is taking too long to start", "Your mail did not open in time. Try again; if it keeps happening, restart your computer."),
            _ when e.Lines.Any(l => l.Contains("another mail engine is running", StringComparison.OrdinalIgnoreCase))
                => ("Postern is already running", "Another Postern window or an earlier copy is still using your mail. Close it, then try again."),
            _ => ("Postern couldn't open your mail", "The mail service on this computer stopped. Try again; the details below help if it keeps happening."),
        };
        SetStatus(SessionStatus.Failed);
    }

    private void SetHubOnline(bool online)
    {
        HubOnline = online;
    }

    private void SetStatus(SessionStatus s)
    {
        Status = s;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// After dispose, queued actions are dropped, except while signed out so that sign-out updates
    /// still reach the screen.
    /// </summary>
    private void OnUi(Action a) => _ui.TryEnqueue(() => { if (!_disposed || Status == SessionStatus.SignedOut) a(); });
    /// <summary>
    /// Async work after dispose is skipped, and its exceptions are logged here because nothing
    /// awaits the queued delegate.
    /// </summary>
    private void OnUi(Func<Task> a) => _ui.TryEnqueue(async () =>
    {
        if (_disposed) return;
        try { await a(); }
        catch (Exception ex) { Log.Info("session: " + ex); }
    });

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_live != null) await _live.DisposeAsync();
        if (_engine != null) await _engine.StopAsync();
    }
}

/// <summary>
/// The colour mode of every open window, and the one remembered between runs.
/// </summary>
public static class AppTheme
{
    private static readonly List<WeakReference<Microsoft.UI.Xaml.Window>> Windows = [];
    public static Microsoft.UI.Xaml.ElementTheme Requested { get; private set; } = Microsoft.UI.Xaml.ElementTheme.Default;
    public static event Action? Changed;

    /// <summary>
    /// Applies a theme to every open window. <paramref name="remember"/>
    /// is off for a choice that must not become the saved one.
    /// </summary>
    public static void Set(Microsoft.UI.Xaml.ElementTheme theme, bool remember = true)
    {
        Requested = theme;
        if (remember)
            DesktopSettings.Theme = theme switch
            {
                Microsoft.UI.Xaml.ElementTheme.Light => "light",
                Microsoft.UI.Xaml.ElementTheme.Dark => "dark",
                _ => "system",
            };
        // The list is copied because entries of windows already collected are removed while
        // looping.
        foreach (var weak in Windows.ToList())
        {
            if (weak.TryGetTarget(out var w)) ApplyTo(w);
            else Windows.Remove(weak);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Adds a window, which gets the theme in effect right away.
    /// </summary>
    public static void Register(Microsoft.UI.Xaml.Window w)
    {
        // A weak reference, so a registered window that closes can still be collected.
        Windows.Add(new WeakReference<Microsoft.UI.Xaml.Window>(w));
        ApplyTo(w);
    }

    private static void ApplyTo(Microsoft.UI.Xaml.Window w)
    {
        // Windows whose content is not a FrameworkElement keep their own theme.
        if (w.Content is Microsoft.UI.Xaml.FrameworkElement f) f.RequestedTheme = Requested;
    }

    public static Microsoft.UI.Xaml.ApplicationTheme? Startup(string[] args)
    {
        // Only a saved light or dark choice forces the application theme, and anything else
        // follows the system.
        if (DesktopSettings.Theme is "light") return Microsoft.UI.Xaml.ApplicationTheme.Light;
        if (DesktopSettings.Theme is "dark") return Microsoft.UI.Xaml.ApplicationTheme.Dark;
        return null;
    }

    /// <summary>
    /// Any value other than light or dark means following the system.
    /// </summary>
    public static Microsoft.UI.Xaml.ElementTheme Parse(string value) => value switch
    {
        "light" => Microsoft.UI.Xaml.ElementTheme.Light,
        "dark" => Microsoft.UI.Xaml.ElementTheme.Dark,
        _ => Microsoft.UI.Xaml.ElementTheme.Default,
    };
}
