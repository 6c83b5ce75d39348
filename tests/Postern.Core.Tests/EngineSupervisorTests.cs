/*
 * Tests EngineSupervisor, which launches the engine process, waits for a JSON 'ready' line on
 * stdout and then watches for exits in order to restart, sign out or give up. A fake factory hands
 * out processes whose Start runs a script, so a test can emit stdout and stderr lines or exit with
 * a chosen code. The factory can also hook each launch before the supervisor sees it. The last
 * tests call EngineProtocol directly for line parsing, environment building and the restart delay.
 */
using System.Text.Json;
using Postern.Core.Engine;

namespace Postern.Core.Tests;

public class EngineSupervisorTests
{
    sealed class FakeProcess(Action<FakeProcess> script) : IEngineProcess
    {
        public bool ExitsOnStdin, StdinClosed, Killed;
        public int Id => 7;
        public bool HasExited { get; private set; }
        public event Action<string>? StdoutLine;
        public event Action<string>? StderrLine;
        public event Action<int>? Exited;
        public void Start() => script(this);
        public void Out(string line) => StdoutLine?.Invoke(line);
        public void Err(string line) => StderrLine?.Invoke(line);
        public void Exit(int code)
        {
            if (HasExited) return;
            HasExited = true;
            Exited?.Invoke(code);
        }
        public void CloseStdin() { StdinClosed = true; if (ExitsOnStdin) Exit(0); }
        public void Kill() { Killed = true; Exit(-1); }
        public void Dispose() { }
    }

    /// <summary>Hands out one process per launch, each running the next script (the last one repeats).</summary>
    sealed class FakeFactory(params Action<FakeProcess>[] scripts) : IEngineProcessFactory
    {
        public List<EngineStartInfo> Infos { get; } = [];
        public List<FakeProcess> Made { get; } = [];
        /// <summary>Runs as launch n (1-based) is made, before the supervisor publishes it.</summary>
        public Action<int>? OnCreate { get; set; }
        public IEngineProcess Create(EngineStartInfo info)
        {
            Infos.Add(info);
            var p = new FakeProcess(scripts[Math.Min(Made.Count, scripts.Length - 1)]);
            Made.Add(p);
            OnCreate?.Invoke(Made.Count);
            return p;
        }
    }

    /// <summary>
    /// A script that prints a ready line for the given port. The token embeds the port so tests can
    /// tell launches apart.
    /// </summary>
    static Action<FakeProcess> Ready(int port) =>
        p => p.Out($$"""{"event":"ready","url":"http://127.0.0.1:{{port}}/x","token":"tk{{port}}"}""");

    /// <summary>
    /// The inherited environment holds a token under MC_HUB_TOKEN and a stale edge-header value so
    /// tests can check that both are replaced or removed. A 1 ms backoff keeps restarts quick.
    /// </summary>
    static EngineOptions Options(int maxAttempts = 6, double backoffMs = 1) => new()
    {
        EnginePath = "/e/postern-hub",
        HubOrigin = "https://hub.example",
        DataDir = "/d",
        HubToken = "secret",
        RememberedPort = 4000,
        EdgeHeaders = new Dictionary<string, string> { ["CF-Access-Client-Id"] = "abc" },
        InheritedEnvironment = new Dictionary<string, string?> { ["PATH"] = "/bin", ["MC_HUB_TOKEN"] = "old", ["POSTERN_HUB_EDGE_HEADERS"] = "stale" },
        ReadyTimeout = TimeSpan.FromSeconds(5),
        BackoffBase = TimeSpan.FromMilliseconds(backoffMs),
        MaxAttempts = maxAttempts,
    };

    [Fact]
    public async Task Start_launches_by_the_contract_and_returns_the_ready_endpoint()
    {
        var factory = new FakeFactory(Ready(4100));
        var log = new List<string>();
        var sup = new EngineSupervisor(Options(), factory, log.Add, portFree: _ => true);
        int? chosen = null;
        sup.PortChosen += p => chosen = p;

        var ep = await Wait.For(sup.StartAsync());

        // The endpoint is cut to the URL's root, which drops '/x' from the ready line.
        Assert.Equal((new Uri("http://127.0.0.1:4100/"), "tk4100"), (ep.Url, ep.Token));
        Assert.Equal(4100, chosen);
        Assert.True(sup.IsRunning);
        var info = factory.Infos[0];
        // The listen address uses the remembered port 4000 because portFree reports it free, even
        // though the engine then reports 4100.
        Assert.Equal(["engine", "--hub", "https://hub.example", "--data-dir", "/d", "--listen", "127.0.0.1:4000"], info.Arguments);
        Assert.Equal("secret", info.Environment["POSTERN_HUB_TOKEN"]);
        Assert.Equal("/bin", info.Environment["PATH"]);
        // The token goes in POSTERN_HUB_TOKEN, and the inherited MC_HUB_TOKEN is removed.
        Assert.False(info.Environment.ContainsKey("MC_HUB_TOKEN"));
        Assert.Equal("""{"CF-Access-Client-Id":"abc"}""", info.Environment["POSTERN_HUB_EDGE_HEADERS"]);
        // The token must not appear in the supervisor log.
        Assert.DoesNotContain(log, l => l.Contains("tk4100"));
    }

    [Fact]
    public async Task A_busy_remembered_port_leaves_the_choice_to_the_engine()
    {
        var factory = new FakeFactory(Ready(4100));
        await Wait.For(new EngineSupervisor(Options(), factory, portFree: _ => false).StartAsync());
        // Port 0 leaves the choice of port to the engine.
        Assert.Equal("127.0.0.1:0", factory.Infos[0].Arguments[^1]);
    }

    [Fact]
    public async Task A_taken_remembered_port_is_retried_on_an_automatic_one()
    {
        // The first launch fails with a bind error on the remembered port, so the second launch
        // asks for port 0.
        var factory = new FakeFactory(p => { p.Err("listen tcp: bind: address already in use"); p.Exit(1); }, Ready(4300));
        var ep = await Wait.For(new EngineSupervisor(Options(), factory, portFree: _ => true).StartAsync());
        Assert.Equal(4300, ep.Url.Port);
        Assert.Equal(["127.0.0.1:4000", "127.0.0.1:0"], factory.Infos.Select(i => i.Arguments[^1]));
    }

    [Theory]
    [InlineData(null, 3)]
    [InlineData("""{"event":"signedOut"}""", 1)]
    public async Task Signed_out_before_ready_throws_the_sign_out(string? line, int code)
    {
        var factory = new FakeFactory(p => { if (line != null) p.Out(line); p.Exit(code); });
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        await Assert.ThrowsAsync<EngineSignedOutException>(sup.StartAsync);
    }

    [Fact]
    public async Task No_ready_line_in_time_kills_the_engine_and_reports_a_timeout()
    {
        var factory = new FakeFactory(p => p.Err("migrating database"));
        // The script logs one stderr line and never gets ready, so the 50 ms timeout fires and
        // that line is attached to the exception.
        var sup = new EngineSupervisor(Options() with { ReadyTimeout = TimeSpan.FromMilliseconds(50) }, factory, portFree: _ => true);

        var e = await Assert.ThrowsAsync<EngineStartException>(sup.StartAsync);

        Assert.Equal(EngineFailureKind.Timeout, e.Kind);
        Assert.Equal(["migrating database"], e.Lines);
        Assert.True(factory.Made[0].Killed);
    }

    [Fact]
    public async Task A_missing_engine_program_is_reported_as_missing()
    {
        // A path under a fresh random folder name, so the program file cannot exist.
        var path = Path.Combine(Path.GetTempPath(), "postern-" + Guid.NewGuid().ToString("N"), "postern-hub.exe");
        var sup = new EngineSupervisor(Options() with { EnginePath = path }, portFree: _ => true);

        var e = await Assert.ThrowsAsync<EngineStartException>(sup.StartAsync);

        Assert.Equal(EngineFailureKind.BinaryMissing, e.Kind);
        Assert.False(sup.IsRunning);
        // Stopping a supervisor that never started must not throw.
        await sup.StopAsync();
    }

    [Fact]
    public async Task A_crash_after_ready_restarts_on_the_bound_port()
    {
        var factory = new FakeFactory(Ready(4100), Ready(4200));
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        var crashed = new TaskCompletionSource<int>();
        var restarted = new TaskCompletionSource<EngineEndpoint>();
        sup.Crashed += (code, _) => crashed.TrySetResult(code);
        sup.Restarted += ep => restarted.TrySetResult(ep);
        await Wait.For(sup.StartAsync());

        factory.Made[0].Exit(2);

        Assert.Equal(2, await Wait.For(crashed.Task));
        Assert.Equal("tk4200", (await Wait.For(restarted.Task)).Token);
        // The restart listens on 4100, the port the crashed engine had bound, instead of the
        // remembered 4000.
        Assert.Equal("127.0.0.1:4100", factory.Infos[1].Arguments[^1]);
        Assert.Equal(1, sup.Restarts);
    }

    [Fact]
    public async Task Signed_out_after_ready_stops_supervision()
    {
        var factory = new FakeFactory(Ready(4100));
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        var signedOut = new TaskCompletionSource<bool>();
        sup.SignedOut += () => signedOut.TrySetResult(true);
        await Wait.For(sup.StartAsync());

        // Exit code 3 after ready means signed out, so there is no relaunch and RestartNow
        // afterwards does nothing.
        factory.Made[0].Exit(3);

        Assert.True(await Wait.For(signedOut.Task));
        sup.RestartNow();
        Assert.Single(factory.Made);
        Assert.Null(sup.Current);
    }

    [Fact]
    public async Task A_rival_engine_on_the_data_folder_gives_up_at_once()
    {
        var factory = new FakeFactory(Ready(4100));
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        var gaveUp = new TaskCompletionSource<EngineStartException>();
        sup.GaveUp += e => gaveUp.TrySetResult(e);
        await Wait.For(sup.StartAsync());

        // Exit code 4 reports another engine holding the data folder, and no restart follows.
        factory.Made[0].Exit(4);

        Assert.Contains("another mail engine is running on this data folder", (await Wait.For(gaveUp.Task)).Lines);
        Assert.Single(factory.Made);
    }

    [Fact]
    public async Task Failing_restarts_give_up_when_the_budget_is_spent()
    {
        // The first launch gets ready and every later one panics and exits. With a budget of one
        // attempt, the single failed restart leads to giving up.
        var factory = new FakeFactory(Ready(4100), p => { p.Err("panic: bad config"); p.Exit(1); });
        var sup = new EngineSupervisor(Options(maxAttempts: 1), factory, portFree: _ => true);
        var failed = new List<EngineStartException>();
        var gaveUp = new TaskCompletionSource<EngineStartException>();
        sup.RestartFailed += failed.Add;
        sup.GaveUp += e => gaveUp.TrySetResult(e);
        await Wait.For(sup.StartAsync());

        factory.Made[0].Exit(1);

        var e = await Wait.For(gaveUp.Task);
        Assert.Equal(EngineFailureKind.GaveUp, e.Kind);
        Assert.Equal(["panic: bad config"], e.Lines);
        Assert.Single(failed);
        Assert.Equal(2, factory.Made.Count);
    }

    [Fact]
    public async Task RestartNow_skips_a_pending_backoff_but_never_doubles_a_live_engine()
    {
        var factory = new FakeFactory(Ready(4100), Ready(4200));
        // An hour-long backoff means a restart can only come from RestartNow.
        var sup = new EngineSupervisor(Options(backoffMs: 3_600_000), factory, portFree: _ => true);
        var restarted = new TaskCompletionSource<EngineEndpoint>();
        sup.Restarted += ep => restarted.TrySetResult(ep);
        await Wait.For(sup.StartAsync());

        // While the engine is running, RestartNow must not launch a second one.
        sup.RestartNow();
        Assert.Single(factory.Made);
        factory.Made[0].Exit(1);
        sup.RestartNow();

        Assert.Equal(4200, (await Wait.For(restarted.Task)).Url.Port);
    }

    [Fact]
    public async Task Reopening_while_a_restart_is_launching_starts_no_second_engine()
    {
        var factory = new FakeFactory(Ready(4100), Ready(4200));
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        var restarted = new TaskCompletionSource<EngineEndpoint>();
        sup.Restarted += ep => restarted.TrySetResult(ep);
        await Wait.For(sup.StartAsync());
        // Calls RestartNow while the second launch is being created, before it is published, to
        // check that no third engine starts.
        factory.OnCreate = n => { if (n == 2) sup.RestartNow(); };

        factory.Made[0].Exit(1);

        Assert.Equal(4200, (await Wait.For(restarted.Task)).Url.Port);
        // Gives any stray launch time to happen before counting.
        await Task.Delay(200);
        Assert.Equal(2, factory.Made.Count);
    }

    [Fact]
    public async Task A_stop_while_the_engine_is_launching_leaves_no_engine_running()
    {
        var factory = new FakeFactory(Ready(4100));
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        // Stop is requested during the first launch, so StartAsync must fail and leave no current
        // engine.
        factory.OnCreate = n => _ = sup.StopAsync();

        await Assert.ThrowsAsync<EngineStartException>(() => Wait.For(sup.StartAsync()));
        Assert.Null(sup.Current);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Stop_asks_by_closing_stdin_and_kills_only_after_the_grace(bool exitsOnStdin, bool killed)
    {
        var factory = new FakeFactory(Ready(4100));
        var sup = new EngineSupervisor(Options(), factory, portFree: _ => true);
        await Wait.For(sup.StartAsync());
        factory.Made[0].ExitsOnStdin = exitsOnStdin;

        await sup.StopAsync(TimeSpan.FromMilliseconds(30));

        Assert.True(factory.Made[0].StdinClosed);
        Assert.Equal(killed, factory.Made[0].Killed);
        Assert.Single(factory.Made);
    }

    [Theory]
    [InlineData("engine starting", null)]
    [InlineData("""{"event":"ready","url":"https://127.0.0.1:5","token":"t"}""", null)]
    [InlineData("""{"event":"ready","url":"http://example.com:5","token":"t"}""", null)]
    [InlineData("""{"event":"ready","url":"http://127.0.0.1","token":"t"}""", null)]
    [InlineData("""  {"event":"ready","url":"http://[::1]:5/x","token":"t"}  """, "http://[::1]:5/")]
    public void Only_a_loopback_http_ready_line_with_a_port_counts(string line, string? url)
    {
        Assert.Equal(url, (EngineProtocol.ParseLine(line) as EngineEvent.Ready)?.Url.ToString());
    }

    [Fact]
    public void Unusable_edge_headers_never_reach_the_engine()
    {
        // An edge header named Authorization keeps the variable out, and the stale inherited value
        // is removed too.
        var env = EngineProtocol.Environment(
            new Dictionary<string, string?> { ["POSTERN_HUB_EDGE_HEADERS"] = "stale" }, "t",
            new Dictionary<string, string> { ["Authorization"] = "Bearer x" });
        Assert.False(env.ContainsKey("POSTERN_HUB_EDGE_HEADERS"));
    }

    [Fact]
    public void Restart_delay_doubles_up_to_its_cap()
    {
        var s = TimeSpan.FromSeconds(1);
        // A 1 s base doubled three times gives 8 s, and 40 attempts are held at the 30 s cap.
        Assert.Equal(TimeSpan.FromSeconds(8), EngineProtocol.RestartDelay(3, s, TimeSpan.FromSeconds(30)));
        Assert.Equal(TimeSpan.FromSeconds(30), EngineProtocol.RestartDelay(40, s, TimeSpan.FromSeconds(30)));
    }
}
