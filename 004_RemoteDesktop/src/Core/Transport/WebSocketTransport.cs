/*
 * Carries binary frames over a relay-paired WebSocket: sends are serialised by a one-slot
 * semaphore, and each receive gathers fragments into one frame of at most 24 MiB while skipping
 * text messages. A close message or a WebSocketException ends receiving with null.
 */
using System.Net.WebSockets;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Relay sunucusu üzerinden eşlenmiş WebSocket ile iki yönlü ikili çerçeve taşıma.
/// Gönderim aynı anda yalnızca bir kez yapılır (soketler çoklu-yazıcı desteklemez).
/// Gelen metin mesajları çerçeve sayılmaz ve atlanır.
/// </summary>
public sealed class WebSocketTransport(WebSocket socket, string description) : ITransport
{
    /// <summary>
    /// 25,165,824 bytes; text messages count against it too, since they are gathered before being
    /// skipped.
    /// </summary>
    private const int MaxFrameBytes = 24 * 1024 * 1024;

    private readonly WebSocket _socket = socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string Description { get; } = description;

    public async ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    public async ValueTask<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        // A fresh 64 KB buffer per call, so a 200 KB frame takes at least four reads.
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                while (true)
                {
                    r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    // Checked before appending, so a message of exactly the limit is accepted; the
                    // InvalidDataException is not caught below and reaches the caller.
                    if (ms.Length + r.Count > MaxFrameBytes)
                        throw new InvalidDataException("Cerceve azami boyutu asti.");
                    ms.Write(buffer, 0, r.Count);
                    if (r.EndOfMessage) break;
                }
                if (r.MessageType == WebSocketMessageType.Text) continue; // Metin mesajı çerçeve değil; atla.
                return ms.ToArray();
            }
        }
        catch (WebSocketException) { return null; } // Karşı taraf bağlantıyı aniden kesti / relay çöktü → oturum kapanış yoluna düşür
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Only the close is sent, without waiting for the peer's reply, and with no token so a
            // cancelled session cannot cut disposal short.
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
        try { _socket.Dispose(); } catch { }
        _sendLock.Dispose();
    }
}
