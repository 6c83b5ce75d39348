using System.Net.WebSockets;
using System.Text.Json;
using Postern.Core.Json;
using Postern.Core.Models;

namespace Postern.Core.Live;

/// <summary>
/// The sync wake-up signal (DESIGN.md §13): a WebSocket that, while connected, makes the
/// 5-minute poll stop being the freshness guarantee — <c>changes.available { cursor }</c>
/// triggers an immediate incremental sync, and <c>notification</c> frames feed local alerts.
/// Loss is fine by design: every frame is advisory, so on any failure we just back off and
/// reconnect (the safety-net poll keeps running regardless).
///
/// Lifecycle is explicit: no constructor side effects — <see cref="Start"/> spawns one
/// background task that connects, sends the first-frame auth immediately, pings every
/// <c>pingInterval</c>, reconnects with jittered exponential backoff, and stops for good on an
/// auth close code (<see cref="CloseUnauthorized"/> bad/revoked session or <see cref="CloseRevoked"/>
/// engine revocation) — those surface through <see cref="Unauthorized"/> instead.
/// </summary>
public sealed class LiveConnection : IAsyncDisposable
{
    /// <summary>Engine revoked this session (pseudo-code registry in DESIGN.md §13).</summary>
    public const int CloseRevoked = 4001;

    /// <summary>Pre-auth, bad/revoked token, or second auth/pair-poll frame on one connection.</summary>
    public const int CloseUnauthorized = 4401;

    private readonly Uri _url;
    private readonly string _token;
    private readonly Func<ILiveSocket> _socketFactory;
    private readonly TimeSpan _pingInterval;
    private readonly TimeSpan _pongTimeout;
    private readonly TimeSpan _reconnectMin;
    private readonly TimeSpan _reconnectMax;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _lastPong;
    /// <summary>
    /// Overwritten on each connection; calls made between connections complete a source that has
    /// already been used.
    /// </summary>
    private TaskCompletionSource? _kick;   // completed by ReconnectNow to drop the session and skip the next backoff sleep

    public LiveConnection(
        Uri url,
        string token,
        Func<ILiveSocket>? socketFactory = null,
        TimeSpan? pingInterval = null,
        TimeSpan? pongTimeout = null,
        TimeSpan? reconnectMin = null,
        TimeSpan? reconnectMax = null,
        Action<string>? onLog = null)
    {
        _url = url;
        _token = token;
        _socketFactory = socketFactory ?? (() => new ClientLiveSocket());
        _pingInterval = pingInterval ?? TimeSpan.FromSeconds(30);
        _pongTimeout = pongTimeout ?? TimeSpan.FromSeconds(10);
        _reconnectMin = reconnectMin ?? TimeSpan.FromSeconds(1);
        _reconnectMax = reconnectMax ?? TimeSpan.FromSeconds(30);
        _log = onLog ?? (_ => { });
    }

    /// <summary>True only after a <c>hello</c> frame — the server's "live sync is on" gate.</summary>
    public bool IsLive { get; private set; }

    public event Action<bool>? LiveChanged;
    public event Action<WsHello>? Hello;
    public event Action<long>? ChangesAvailable;
    public event Action<MailNotification>? Notification;
    public event Action<WsPairingRequest>? PairingRequest;
    /// <summary>Engine id clash (DESIGN.md §12.3): fires once per clashing state, not per beat.</summary>
    public event Action<WsEngineStatus>? EngineStatus;
    /// <param name="revoked"><see langword="true"/> when the engine revoked this session; <see langword="false"/> when the token is unknown/expired.</param>
    public event Action<bool>? Unauthorized;

    public void Start()
    {
        // A second Start is ignored, even after the loop has ended on an auth close, so one
        // instance never runs two loops.
        if (_loop != null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Foreground/network-change hook: drop the current connection and reconnect without a backoff delay.</summary>
    public void ReconnectNow() => _kick?.TrySetResult();

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        if (_loop != null)
        {
            // The loop catches its own cancellation, so this catch covers only cancellation that
            // escapes a connection attempt.
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected on shutdown */ }
        }

        // Disposed only after the loop has finished, so RunAsync never sees a disposed token
        // source.
        _cts?.Dispose();
    }

    /// <summary>Jittered exponential backoff: <c>min * 2^attempt</c> capped at <c>max</c>, x[0.8, 1.2] jitter.</summary>
    public static TimeSpan BackoffDelay(int attempt, TimeSpan min, TimeSpan max, double jitter01)
    {
        // The exponent is capped at 30 so the double stays finite however many attempts pile up;
        // with 1 s min and 30 s max, attempt 3 gives 8 s and attempt 5 or more gives 30 s.
        double capped = Math.Min(max.TotalMilliseconds, min.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 30)));
        // A jitter01 of 0.5 keeps the delay unchanged; 0 gives 80 % and 1 gives 120 %, so the 30 s
        // cap can stretch to 36 s.
        return TimeSpan.FromMilliseconds(capped * (0.8 + (0.4 * Math.Clamp(jitter01, 0, 1))));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            var (wasLive, revoked, unauthorized, kicked, closeCode) = await RunOnceAsync(ct).ConfigureAwait(false);
            // Cleared after every connection, whatever its outcome, so LiveChanged(false) fires
            // once per lost live session.
            SetLive(false);

            // Both auth outcomes end the loop; reconnecting with the same token would only be
            // refused again.
            if (unauthorized || revoked)
            {
                _log($"live: signed out (close {closeCode})");
                Unauthorized?.Invoke(revoked);
                return; // session is dead: the caller must re-bootstrap, not us
            }

            // Checked after the auth branch so a revocation that races with shutdown is still
            // reported.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // The first failure after a live session waits about min * 2, not min, because attempt
            // becomes 1 before the delay is computed.
            attempt = wasLive ? 0 : attempt + 1; // a session that ever lived earns a fresh backoff schedule
            TimeSpan delay = kicked ? TimeSpan.Zero : BackoffDelay(attempt, _reconnectMin, _reconnectMax, Random.Shared.NextDouble());
            _log($"live: disconnected (close {closeCode?.ToString() ?? "-"}), reconnecting in {delay.TotalSeconds:0.#} s");
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <returns>
    /// <c>WasLive</c> — saw a hello frame this connection;
    /// <c>Revoked</c> — the engine revoked the session (close 4001): stop and report;
    /// <c>Unauthorized</c> — bad/revoked session (close 4401): stop for good;
    /// <c>Kicked</c> — preempted by <see cref="ReconnectNow"/>;
    /// <c>CloseCode</c> — last close code, if any.
    /// </returns>
    private async Task<(bool WasLive, bool Revoked, bool Unauthorized, bool Kicked, int? CloseCode)> RunOnceAsync(CancellationToken outer)
    {
        ILiveSocket? socket = null;
        try
        {
            socket = _socketFactory();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
            // Continuations run asynchronously so ReconnectNow's caller never runs the session
            // teardown inline.
            var kick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _kick = kick;

            bool wasLive = false;
            try
            {
                // The 15 s limit covers only the connect; the later sends and receives run under
                // the session token alone.
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                    await socket.ConnectAsync(_url, connectTimeout.Token).ConfigureAwait(false);
                }

                await socket.SendTextAsync(JsonSerializer.Serialize(new WsAuth("auth", _token), PosternJsonContext.Default.WsAuth), cts.Token).ConfigureAwait(false);
                // Stamped before the pinger starts so the first pong check compares against this
                // connect, not a stale value from an earlier session.
                Interlocked.Exchange(ref _lastPong, Environment.TickCount64);

                Task pinger = PingLoopAsync(socket, cts);
                // The kick source is fresh per connection, so a ReconnectNow call only ever
                // cancels the session that was current when it fired.
                _ = kick.Task.ContinueWith(_ => cts.Cancel(), TaskScheduler.Default); // ReconnectNow tears the session down

                while (!cts.IsCancellationRequested)
                {
                    string? text = await socket.ReceiveTextAsync(cts.Token).ConfigureAwait(false);
                    if (text == null) // server closed: the endpoint peels the close frame and ends the stream
                    {
                        break;
                    }

                    switch (ServerWsMessage.Parse(text))
                    {
                        case WsHello hello:
                            wasLive = true;
                            SetLive(true);
                            Hello?.Invoke(hello);
                            break;
                        case WsChanges changes:
                            ChangesAvailable?.Invoke(changes.Cursor);
                            break;
                        case WsNotification n:
                            Notification?.Invoke(n.Notification);
                            break;
                        case WsPairingRequest request:
                            PairingRequest?.Invoke(request);
                            break;
                        case WsEngineStatus status:
                            EngineStatus?.Invoke(status);
                            break;
                        case WsPong:
                            Interlocked.Exchange(ref _lastPong, Environment.TickCount64);
                            break;
                        case WsSessionRevoked:
                            // Returning here skips the socket close-status check below; the
                            // revoked frame alone stops the loop for good.
                            return (wasLive, true, false, false, CloseRevoked);
                        case WsError error when error.Code == "unauthorized":
                            return (wasLive, false, true, false, CloseUnauthorized);
                        default:
                            break;
                    }
                }

                // Cancelling the linked source stops the pinger before it is awaited; without
                // this, a server-closed stream would leave the pinger sleeping until its next send
                // failed.
                cts.Cancel();
                try { await pinger.ConfigureAwait(false); }
                catch (OperationCanceledException) { /* pinger loop shutting down */ }
            }
            catch (OperationCanceledException) { /* cancellation (outer shutdown or reconnect kick) — treated as a disconnect below */ }
            catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException or InvalidOperationException)
            {
                _log("live: " + ex.Message);
            }

            var closeStatus = socket.CloseStatus;
            return (wasLive,
                Revoked: closeStatus == CloseRevoked,
                Unauthorized: closeStatus == CloseUnauthorized,
                Kicked: kick.Task.IsCompleted && !outer.IsCancellationRequested,
                CloseCode: closeStatus);
        }
        finally
        {
            // Disposed on every path, including the early returns for revocation and unauthorized
            // frames.
            socket?.Dispose();
        }
    }

    private async Task PingLoopAsync(ILiveSocket socket, CancellationTokenSource cts)
    {
        string ping = JsonSerializer.Serialize(new WsPing("ping"), PosternJsonContext.Default.WsPing);
        while (!cts.IsCancellationRequested)
        {
            await Task.Delay(_pingInterval, cts.Token).ConfigureAwait(false);
            long sentAt = Environment.TickCount64;
            await socket.SendTextAsync(ping, cts.Token).ConfigureAwait(false);
            await Task.Delay(_pongTimeout, cts.Token).ConfigureAwait(false);
            // A pong counts only if it arrived after this ping was sent; a reply that predates
            // sentAt leaves the link treated as silent.
            if (Interlocked.Read(ref _lastPong) < sentAt)
            {
                // A silent but "open" socket: assume the link died and let the caller reconnect.
                _log("live: no pong, reconnecting");
                cts.Cancel();
                return;
            }
        }
    }

    private void SetLive(bool live)
    {
        // Repeated hello frames do not re-raise LiveChanged; only a real change in state does.
        if (IsLive == live)
        {
            return;
        }

        IsLive = live;
        LiveChanged?.Invoke(live);
    }
}
