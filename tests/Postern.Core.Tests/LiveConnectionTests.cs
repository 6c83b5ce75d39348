/*
 * Runs LiveConnection against scripted in-memory sockets. Each FakeSocket is preloaded with server
 * frames, and the Sockets factory records every socket it hands out. Completion of Sockets.Second
 * shows that a reconnect happened. Tests start the connection, wait on events or on the second
 * socket, each wait failing after five seconds, and then read what each socket was sent. The last
 * two tests call ServerWsMessage.Parse and LiveConnection.BackoffDelay directly, without any
 * socket.
 */
using System.Threading.Channels;
using Postern.Core.Live;
using Postern.Core.Models;

namespace Postern.Core.Tests;

public class LiveConnectionTests
{
    /// <summary>A socket that hands out the frames written to it; a null frame is the server's close.</summary>
    sealed class FakeSocket : ILiveSocket
    {
        /// <summary>
        /// Frames are read in order, and a null entry makes ReceiveTextAsync return null, which the
        /// tests use as the server closing the link.
        /// </summary>
        public Channel<string?> Frames { get; } = Channel.CreateUnbounded<string?>();
        public List<string> Sent { get; } = [];
        public int? CloseStatus { get; set; }
        public Task ConnectAsync(Uri url, CancellationToken ct) => Task.CompletedTask;
        public Task SendTextAsync(string text, CancellationToken ct) { lock (Sent) Sent.Add(text); return Task.CompletedTask; }
        public async Task<string?> ReceiveTextAsync(CancellationToken ct) => await Frames.Reader.ReadAsync(ct);
        public void Dispose() { }
    }

    sealed class Sockets
    {
        public List<FakeSocket> Made { get; } = [];
        /// <summary>
        /// Completes with the second socket made. RunContinuationsAsynchronously keeps the awaiting
        /// test from resuming inline inside Next, during the connection's call.
        /// </summary>
        public TaskCompletionSource<FakeSocket> Second { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public FakeSocket Next(params string?[] frames)
        {
            var s = new FakeSocket();
            foreach (var f in frames) s.Frames.Writer.TryWrite(f);
            lock (Made) Made.Add(s);
            if (Made.Count == 2) Second.TrySetResult(s);
            return s;
        }
    }

    /// <summary>
    /// The scripted server's reply after auth; its cursor 5 appears as "hello 5" in the event log.
    /// </summary>
    const string Hello = """{"type":"hello","cursor":5,"deviceId":"d1"}""";

    /// <summary>
    /// Equal minimum and maximum hold the reconnect backoff range at reconnectMs, and the pong
    /// timeout follows the ping interval. The 60-second default keeps pings out of the short tests.
    /// </summary>
    static LiveConnection Live(Func<ILiveSocket> sockets, double reconnectMs = 1, double pingMs = 60_000) =>
        new(new Uri("ws://127.0.0.1:4100/api/v1/ws"), "tk", sockets,
            pingInterval: TimeSpan.FromMilliseconds(pingMs), pongTimeout: TimeSpan.FromMilliseconds(pingMs),
            reconnectMin: TimeSpan.FromMilliseconds(reconnectMs), reconnectMax: TimeSpan.FromMilliseconds(reconnectMs));

    [Fact]
    public async Task Frames_after_the_auth_frame_reach_their_events()
    {
        var sockets = new Sockets();
        // Hello is queued twice, and the event log expects "hello 5" twice, so a repeated hello is
        // reported each time.
        var socket = sockets.Next(Hello, Hello, """{"type":"changes","cursor":9}""",
            """{"type":"notification","notification":{"id":"n1","kind":"mail","thread_id":"t1","title":"Hi"}}""",
            """{"type":"engine.status","hubOnline":false,"pendingChanges":2}""",
            """{"type":"pairing.request","claimId":"c1","deviceName":"Phone","code":"123"}""");
        await using var live = Live(() => socket);
        var seen = new List<string>();
        var pairing = new TaskCompletionSource<WsPairingRequest>();
        live.LiveChanged += on => seen.Add("live " + on);
        live.Hello += h => seen.Add("hello " + h.Cursor);
        live.ChangesAvailable += c => seen.Add("changes " + c);
        live.Notification += n => seen.Add("notify " + n.ThreadId);
        live.EngineStatus += s => seen.Add("hub " + s.HubOnline);
        live.PairingRequest += p => pairing.TrySetResult(p);

        live.Start();

        // The pairing frame is last in the script, so once it arrives every earlier frame has been
        // dispatched and the log is complete.
        Assert.Equal("c1", (await Wait.For(pairing.Task)).ClaimId);
        Assert.Equal(["live True", "hello 5", "hello 5", "changes 9", "notify t1", "hub False"], seen);
        Assert.Equal("""{"type":"auth","token":"tk"}""", socket.Sent[0]);
    }

    [Theory]
    [InlineData("""{"type":"session.revoked"}""", null, true)]
    [InlineData("""{"type":"error","code":"unauthorized","message":"bad token"}""", null, false)]
    [InlineData(null, 4001, true)]
    [InlineData(null, 4401, false)]
    public async Task A_dead_session_is_reported_once_and_never_retried(string? frame, int? closeStatus, bool revoked)
    {
        var sockets = new Sockets();
        var unauthorized = new TaskCompletionSource<bool>();
        // Each socket replays Hello and then either an error frame or, when frame is null, a close
        // with closeStatus.
        await using var live = Live(() => { var s = sockets.Next(Hello, frame); s.CloseStatus = closeStatus; return s; });
        live.Unauthorized += r => unauthorized.TrySetResult(r);

        live.Start();

        Assert.Equal(revoked, await Wait.For(unauthorized.Task));
        // With a 1 ms reconnect delay, 50 ms leaves time for any retry to create a second socket,
        // which Assert.Single would then catch.
        await Task.Delay(50);
        Assert.Single(sockets.Made);
        Assert.False(live.IsLive);
    }

    [Fact]
    public async Task A_server_close_reconnects_and_authenticates_again()
    {
        var sockets = new Sockets();
        var lives = new List<bool>();
        // Only the first socket closes after Hello. Later sockets carry no frames, so the second
        // session waits, open and silent.
        await using var live = Live(() => sockets.Made.Count == 0 ? sockets.Next(Hello, null) : sockets.Next());
        live.LiveChanged += lives.Add;

        live.Start();

        var second = await Wait.For(sockets.Second.Task);
        await Wait.Until(() => second.Sent.Count > 0);
        Assert.Equal("""{"type":"auth","token":"tk"}""", second.Sent[0]);
        // The second socket never sends Hello, so live goes true, then false, and not back to
        // true.
        Assert.Equal([true, false], lives);
    }

    [Fact]
    public async Task ReconnectNow_drops_the_session_without_the_backoff()
    {
        var sockets = new Sockets();
        var hello = new TaskCompletionSource<bool>();
        // A one-hour reconnect delay means only ReconnectNow can bring the second socket within
        // the five-second wait.
        await using var live = Live(() => sockets.Next(Hello), reconnectMs: 3_600_000);
        live.Hello += _ => hello.TrySetResult(true);
        live.Start();
        await Wait.For(hello.Task);

        live.ReconnectNow();

        await Wait.For(sockets.Second.Task);
    }

    [Fact]
    public async Task A_silent_link_is_dropped_when_no_pong_follows_the_ping()
    {
        var sockets = new Sockets();
        // A 10 ms ping interval and pong timeout, against a socket that never answers, forces a
        // drop and a reconnect.
        await using var live = Live(() => sockets.Next(Hello), pingMs: 10);
        live.Start();

        await Wait.For(sockets.Second.Task);
        Assert.Contains("""{"type":"ping"}""", sockets.Made[0].Sent);
    }

    /// <summary>
    /// An unknown type parses to WsUnknown. A mistyped field, a non-object root or a missing type
    /// parse to null.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"typing","who":"x"}""", "WsUnknown")]
    [InlineData("""{"type":"changes","cursor":"nine"}""", null)]
    [InlineData("""[{"type":"hello"}]""", null)]
    [InlineData("""{"cursor":1}""", null)]
    [InlineData("""{"type":"pong"}""", "WsPong")]
    public void Frames_are_told_apart_by_their_type(string text, string? kind)
    {
        Assert.Equal(kind, ServerWsMessage.Parse(text)?.GetType().Name);
    }

    [Fact]
    public void Backoff_doubles_to_its_cap_within_the_jitter()
    {
        var min = TimeSpan.FromSeconds(1);
        var max = TimeSpan.FromSeconds(30);
        // The expected 6.4 s equals 0.8 × 8 s, which is 1 s doubled three times. The expected 36 s
        // equals 1.2 × the 30 s cap, reached at attempt 99.
        Assert.Equal(TimeSpan.FromSeconds(6.4), LiveConnection.BackoffDelay(3, min, max, 0));
        Assert.Equal(TimeSpan.FromSeconds(36), LiveConnection.BackoffDelay(99, min, max, 1));
    }
}
