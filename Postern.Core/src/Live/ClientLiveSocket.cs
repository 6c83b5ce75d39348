using System.IO;
using System.Net.WebSockets;
using System.Text;
namespace Postern.Core.Live;
/// <summary>
/// <see cref="ILiveSocket"/> над <see cref="ClientWebSocket"/>, без какой-либо
/// логики переподключения.
/// </summary>
public sealed class ClientLiveSocket : ILiveSocket
{
    private readonly ClientWebSocket _ws = new();
    // null — закрытие сокета ещё не получено.
    public int? CloseStatus => (int?)_ws.CloseStatus;
    public Task ConnectAsync(Uri url, CancellationToken ct) => _ws.ConnectAsync(url, ct);
    public Task SendTextAsync(string text, CancellationToken ct) =>
        _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, endOfMessage: true, ct);
    /// <summary>
    /// Returns null when the connection closes, drops or grows past the cap. A non-text message
    /// returns an empty string, so null stays the only end signal.
    /// </summary>
    public async Task<string?> ReceiveTextAsync(CancellationToken ct)
    {
        // A 16 KB chunk buffer; longer messages arrive over several reads and are appended to the
        // stream.
        byte[] buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        while (true)
        {
            try
            {
                r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                return null; // обрыв без close-handshake -> тот же сигнал, что и штатное закрытие
            }
            if (r.MessageType == WebSocketMessageType.Close)
                return null;
            ms.Write(buf, 0, r.Count);
            // The cap is checked after appending, so up to 4 MB plus one 16 KB chunk may be
            // buffered before giving up.
            if (ms.Length > 4 * 1024 * 1024) return null; // защита от бесконечного фрейма
            if (r.EndOfMessage) break;
        }
        // The message type comes from the final fragment.
        return r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(ms.ToArray()) : "";
    }
    public void Dispose() => _ws.Dispose();
}
