using System.Net;
using System.Net.Sockets;

namespace Postern.Core.Engine;

public sealed class EngineStartException : Exception
{
    public EngineStartException(EngineFailureKind kind, string message, IReadOnlyList<string>? lines = null)
        : base(message)
    {
        Kind = kind;
        Lines = lines ?? [];
    }

    public EngineFailureKind Kind { get; }

    public IReadOnlyList<string> Lines { get; }
}

/// <summary>
/// The engine exited `3`: the hub signed this computer out. Never re-login in place,
/// the controller must stop and the pairing journey start from the top.
/// </summary>
public sealed class EngineSignedOutException : Exception
{
    public EngineSignedOutException() : base("The Hub signed this computer out.")
    {
    }
}

/// <summary>
/// What the supervisor needs to launch the engine. The Hub token is held here for the
/// child's environment.
/// </summary>
public sealed record EngineOptions
{
    public required string EnginePath { get; init; }

    /// <summary>Hub origin, passed to the engine as --hub.</summary>
    public required string HubOrigin { get; init; }

    public required string DataDir { get; init; }

    public required string HubToken { get; init; }

    public IReadOnlyDictionary<string, string>? EdgeHeaders { get; init; }

    /// <summary>Port to bind first (the remembered working port); falls back to auto when taken.</summary>
    public int RememberedPort { get; init; }

    public TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan BackoffBase { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan BackoffMax { get; init; } = TimeSpan.FromSeconds(30);

    public int MaxAttempts { get; init; } = 6;

    /// <summary>A run this long resets the attempt counter so transient failures never pile up.</summary>
    public TimeSpan StableAfter { get; init; } = TimeSpan.FromSeconds(60);

    public IReadOnlyDictionary<string, string?>? InheritedEnvironment { get; init; }
}

/// <summary>
/// Owns the child engine: argument contract, readiness handshake, crash and restart
/// policy, stdout relay, port choice and clean shutdown. UI agnostic.
/// </summary>
public sealed class EngineSupervisor : IAsyncDisposable
{
    readonly EngineOptions _o;
    readonly IEngineProcessFactory _factory;
    readonly Action<string> _log;
    readonly Func<int, bool> _portFree;

    readonly object _gate = new();
    IEngineProcess? _child;
    EngineEndpoint? _endpoint;
    bool _stopping;
    int _attempts;
    DateTimeOffset _readyAt;
    List<string> _lastLines = [];
    CancellationTokenSource? _restartCts;
    bool _restartSpawning;
    int _port;
    TaskCompletionSource? _exitedTcs;

    public EngineSupervisor(
        EngineOptions options,
        IEngineProcessFactory? factory = null,
        Action<string>? onLine = null,
        Func<int, bool>? portFree = null)
    {
        _o = options;
        _factory = factory ?? new SystemEngineProcessFactory();
        _log = onLine ?? (_ => { });
        _portFree = portFree ?? IsPortFree;
    }

    /// <summary>An unexpected exit that was restarted; carries the fresh endpoint.</summary>
    public event Action<EngineEndpoint>? Restarted;

    /// <summary>The engine exited 3: stop monitoring and recover by re-pairing.</summary>
    public event Action? SignedOut;

    /// <summary>An unexpected exit that will be retried after the delay.</summary>
    public event Action<int, TimeSpan>? Crashed;

    /// <summary>A restart attempt failed in a way that will itself be retried; carries that failure.</summary>
    public event Action<EngineStartException>? RestartFailed;

    /// <summary>The restart budget is spent; the reason is shown, the controller stays down.</summary>
    public event Action<EngineStartException>? GaveUp;

    /// <summary>The port the engine actually bound (the remembered one or an automatic fallback).</summary>
    public event Action<int>? PortChosen;

    /// <summary>Current endpoint, null until ready and while down.</summary>
    public EngineEndpoint? Current
    {
        get
        {
            lock (_gate)
            {
                return _endpoint;
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _child is not null && _endpoint is not null;
            }
        }
    }

    public int Restarts { get; private set; }

    /// <summary>Exact argument vector from the last launch.</summary>
    public IReadOnlyList<string> LastArguments { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// First ready: binds the remembered port when it is free, otherwise lets the engine pick one,
    /// and retries on an automatic port when the remembered one turns out to be in use.
    /// </summary>
    public async Task<EngineEndpoint> StartAsync()
    {
        lock (_gate)
        {
            _stopping = false;
        }
        var preferred = _o.RememberedPort;
        // The remembered port is used only if a test bind succeeds. Otherwise 0 goes on --listen
        // and the engine picks a port itself.
        _port = preferred > 0 && _portFree(preferred) ? preferred : 0;
        try
        {
            return await SpawnOnceAsync().ConfigureAwait(false);
        }
        catch (EngineStartException ex) when (
            _port != 0 && ex.Kind == EngineFailureKind.Exited
            && EngineProtocol.IsAddressInUse(ex.Lines) && !_stopping)
        {
            // The second launch uses port 0. If it also fails, the exception goes to the caller.
            _port = 0;
            return await SpawnOnceAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The user reopened the app while the engine had crashed and was waiting to retry:
    /// restart now with a fresh attempt budget. A healthy engine and a user stop make this
    /// no-op, so reopening can never start a second child over a live one.
    /// </summary>
    public void RestartNow()
    {
        lock (_gate)
        {
            // A live child means the engine is healthy or already restarting, so a second one is
            // never spawned here.
            if (_child is not null || _stopping || _restartSpawning)
            {
                return;
            }
            // Cancels a pending backoff wait so that its task returns without spawning.
            _restartCts?.Cancel();
            // Resetting to zero gives a fresh attempt budget. ScheduleRestart increments it again.
            _attempts = 0;
        }

        ScheduleRestart(
            new EngineStartException(EngineFailureKind.Exited, "restart requested"),
            TimeSpan.Zero);
    }

    /// <summary>
    /// Stops monitoring and asks the engine to stop by closing its stdin, then bounds
    /// teardown; killing never waits forever.
    /// </summary>
    public async Task StopAsync(TimeSpan? grace = null)
    {
        IEngineProcess? proc;
        Task exited;
        lock (_gate)
        {
            // Set before the child is read so that OnExited and pending restarts see the stop and
            // do not respawn.
            _stopping = true;
            _restartCts?.Cancel();
            proc = _child;
            exited = _exitedTcs?.Task ?? Task.CompletedTask;
        }

        if (proc is null)
        {
            return;
        }
        // Closing stdin is the polite stop request. Kill is only used once the grace period has
        // passed.
        proc.CloseStdin();
        var wait = grace ?? TimeSpan.FromSeconds(4);
        var finished = await Task.WhenAny(exited, Task.Delay(wait)).ConfigureAwait(false);
        if (finished != exited)
        {
            _log($"--- engine still running {wait.TotalSeconds:0.#} s after stdin closed, stopping it");
            proc.Kill();
            // Waiting after Kill is capped at 2 s so shutdown never hangs on a process that does
            // not exit.
            await Task.WhenAny(exited, Task.Delay(2000)).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    void ScheduleRestart(EngineStartException err, TimeSpan? delayOverride, int? crashCode = null)
    {
        TimeSpan delay;
        CancellationTokenSource cts;
        lock (_gate)
        {
            // A stop or sign-out wins over any restart, including one queued from a failure
            // callback.
            if (_stopping)
            {
                return;
            }
            if (_attempts >= _o.MaxAttempts)
            {
                // The failure's own output is preferred. Otherwise the last captured output is
                // used, so the reason is not empty.
                var carried = err.Lines.Count > 0 ? err.Lines : _lastLines;
                var gaveUp = new EngineStartException(
                    EngineFailureKind.GaveUp,
                    $"gave up after {_attempts} attempts: {err.Message}",
                    carried);
                // Raised on the pool so handlers never run while _gate is held.
                _ = Task.Run(() => GaveUp?.Invoke(gaveUp));
                return;
            }
            // The delay uses the count before the increment, so the first retry waits BackoffBase.
            delay = delayOverride ?? EngineProtocol.RestartDelay(_attempts, _o.BackoffBase, _o.BackoffMax);
            _attempts++;
            _restartCts?.Dispose();
            // A new token per schedule lets RestartNow and StopAsync cancel just the wait that is
            // pending.
            _restartCts = cts = new CancellationTokenSource();
        }

        if (crashCode is { } code)
        {
            Crashed?.Invoke(code, delay);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The stop flag is checked again after the delay, because StopAsync may have run
            // without cancelling this token.
            lock (_gate)
            {
                // A wait cancelled after it finished has been replaced by a newer schedule.
                if (_stopping || cts.IsCancellationRequested)
                {
                    return;
                }
                _restartSpawning = true;
            }
            try
            {
                var endpoint = await SpawnOnceAsync().ConfigureAwait(false);
                bool stopping;
                // Counted even when a stop arrived during the spawn. Only the Restarted event is
                // suppressed then.
                Restarts++;
                lock (_gate)
                {
                    _restartSpawning = false;
                    stopping = _stopping;
                }
                if (!stopping)
                {
                    Restarted?.Invoke(endpoint);
                }
            }
            catch (EngineSignedOutException)
            {
                lock (_gate)
                {
                    // A sign-out during a restart ends supervision just like one after ready.
                    _restartSpawning = false;
                    _stopping = true;
                }
                SignedOut?.Invoke();
            }
            catch (EngineStartException again)
            {
                lock (_gate)
                {
                    _restartSpawning = false;
                    if (_stopping)
                    {
                        return;
                    }
                }
                if (EngineProtocol.IsAddressInUse(again.Lines))
                {
                    // A taken port moves the next attempt to automatic choice instead of failing
                    // again on the same port.
                    _port = 0;
                }
                RestartFailed?.Invoke(again);
                // Recursion is bounded by MaxAttempts, since each call increments _attempts before
                // spawning.
                ScheduleRestart(again, null);
            }
        });
    }

    async Task<EngineEndpoint> SpawnOnceAsync()
    {
        var env = EngineProtocol.Environment(
            _o.InheritedEnvironment ?? CurrentEnvironment(), _o.HubToken, _o.EdgeHeaders);
        var args = EngineProtocol.Arguments(_o.HubOrigin, _o.DataDir, _port);
        LastArguments = args;
        var proc = _factory.Create(new EngineStartInfo(_o.EnginePath, args, env));

        var tcs = new TaskCompletionSource<EngineEndpoint>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exitedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // StopAsync waits on this task, so it is replaced per launch before the child becomes
        // visible.
        _exitedTcs = exitedTcs;

        var tailGate = new object();
        var tail = new List<string>();
        void AddTail(string line)
        {
            lock (tailGate)
            {
                tail.Add(EngineProtocol.Redact(line));
                // Only the last 6 lines, redacted, are kept for error reports.
                if (tail.Count > 6)
                {
                    tail.RemoveAt(0);
                }
                // A copy is published so later launches and give-up reports can read it without
                // the lock.
                _lastLines = tail.ToList();
            }
        }
        List<string> Tail()
        {
            lock (tailGate)
            {
                return tail.ToList();
            }
        }

        var signedOut = false;
        var ready = false;

        proc.StdoutLine += line =>
        {
            _log(EngineProtocol.Redact(line));
            var evt = EngineProtocol.ParseLine(line);
            switch (evt)
            {
                case null:
                    AddTail(line);
                    break;
                case EngineEvent.SignedOut:
                    signedOut = true;
                    break;
                // Only the first ready line counts. Later ones are logged but do not move the
                // endpoint.
                case EngineEvent.Ready r when !ready:
                    ready = true;
                    var endpoint = new EngineEndpoint(r.Url, r.Token);
                    lock (_gate)
                    {
                        _endpoint = endpoint;
                        _readyAt = DateTimeOffset.UtcNow;
                    }
                    // A launch with port 0 learns the real port here, and restarts then reuse it.
                    _port = r.Url.Port;
                    PortChosen?.Invoke(_port);
                    tcs.TrySetResult(endpoint);
                    break;
            }
        };

        proc.StderrLine += line =>
        {
            _log(line);
            AddTail(line);
        };

        proc.Exited += code =>
        {
            _log($"--- engine exited code={code}");
            exitedTcs.TrySetResult();

            bool stopping;
            lock (_gate)
            {
                // The state is cleared only if this process is still the current child, so a stale
                // exit cannot wipe a newer launch.
                if (ReferenceEquals(_child, proc))
                {
                    _child = null;
                    _endpoint = null;
                }
                stopping = _stopping;
            }

            // Either the control line or exit code 3 alone means signed out.
            var isSignedOut = signedOut || code == EngineProtocol.ExitSignedOut;
            var lines = Tail();
            // Another instance owns the data folder; make sure the tail says so.
            var rivalInstance = code == EngineProtocol.ExitDataDirInUse;
            if (rivalInstance && !lines.Any(l => l.Contains("another mail engine is running", StringComparison.OrdinalIgnoreCase)))
            {
                lines.Add("another mail engine is running on this data folder");
            }

            // Before ready, the exit is reported to the spawn's caller instead of triggering a
            // restart here. The caller or the retry loop decides what to do.
            if (!ready)
            {
                tcs.TrySetException(
                    isSignedOut
                        ? new EngineSignedOutException()
                        : new EngineStartException(EngineFailureKind.Exited, $"stopped while starting (exit {code})", lines));
                return;
            }
            if (stopping)
            {
                return;
            }
            if (isSignedOut)
            {
                lock (_gate)
                {
                    _stopping = true;
                }
                SignedOut?.Invoke();
                return;
            }
            if (rivalInstance)
            {
                // The rival owns this data folder and keeps it; restarting would only
                // find it again a few seconds later, forever.
                GaveUp?.Invoke(new EngineStartException(
                    EngineFailureKind.Exited, $"another mail engine is running (exit {code})", lines));
                return;
            }

            // _readyAt was set when this run became ready, so the check measures this run's
            // uptime.
            lock (_gate)
            {
                // Ran stably for a while: the next crash starts a fresh attempt budget.
                if (DateTimeOffset.UtcNow - _readyAt >= _o.StableAfter)
                {
                    _attempts = 0;
                }
            }
            ScheduleRestart(
                new EngineStartException(EngineFailureKind.Exited, $"exited ({code})", lines),
                null,
                code);
        };

        // Published before Start so that an immediate exit finds itself as the current child and
        // clears it.
        lock (_gate)
        {
            if (_stopping)
            {
                throw new EngineStartException(EngineFailureKind.Exited, "stopped while starting");
            }
            _child = proc;
        }

        try
        {
            proc.Start();
        }
        catch (System.ComponentModel.Win32Exception e) when (!File.Exists(_o.EnginePath))
        {
            // No program to run: this child never lived, so it is cleared and counts as exited.
            lock (_gate)
            {
                if (ReferenceEquals(_child, proc))
                {
                    _child = null;
                }
            }
            exitedTcs.TrySetResult();
            throw new EngineStartException(EngineFailureKind.BinaryMissing, "the engine program is missing: " + _o.EnginePath, [e.Message]);
        }

        using var timeoutCts = new CancellationTokenSource();
        // If the engine never announces ready, it is killed. That makes OnExited fire, but the
        // timeout exception set first is the one the caller sees.
        _ = Task.Delay(_o.ReadyTimeout, timeoutCts.Token).ContinueWith(
            t =>
            {
                if (t.IsCanceled || tcs.Task.IsCompleted)
                {
                    return;
                }
                _log($"--- engine not ready after {_o.ReadyTimeout.TotalSeconds:0} s, stopping it");
                tcs.TrySetException(
                    new EngineStartException(EngineFailureKind.Timeout, $"not ready after {_o.ReadyTimeout.TotalSeconds:0} s", Tail()));
                proc.Kill();
            },
            TaskScheduler.Default);

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Once ready or failed, the timer is cancelled so it cannot kill a running engine.
            timeoutCts.Cancel();
        }
    }

    static IReadOnlyDictionary<string, string?> CurrentEnvironment()
    {
        var copy = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // A variable whose value is not a string is kept with a null value.
            copy[(string)entry.Key] = entry.Value as string;
        }
        return copy;
    }

    public static bool IsPortFree(int port)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Exclusive use makes the probe fail when another socket holds the port, instead of
            // sharing it. The socket is released at once, so the result is only a hint.
            socket.ExclusiveAddressUse = true;
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
