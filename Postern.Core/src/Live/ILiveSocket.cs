namespace Postern.Core.Live;

/// <summary>
/// The whole websocket client surface the instant-updates client needs: connect to
/// the hub's <c>/api/v1/ws</c>, exchange JSON text frames, and — the one
/// thing websockets add over raw sockets — let the peer announce an orderly
/// close.
/// </summary>
public interface ILiveSocket : IDisposable
{
    /// <summary>Connects to the full <c>ws(s)://</c> URL.</summary>
    public Task ConnectAsync(Uri url, CancellationToken ct);

    /// <summary>
    /// Each call sends one whole text frame holding a JSON message.
    /// </summary>
    public Task SendTextAsync(string text, CancellationToken ct);

    /// <summary>
    /// Next text frame, or null once the server sent its close frame.
    /// </summary>
    public Task<string?> ReceiveTextAsync(CancellationToken ct);

    /// <summary>The close status the server sent, once it has.</summary>
    public int? CloseStatus { get; }
}
