/*
 * Keeps a WebSocket to the relay server and sends through two queues and a single background loop.
 * Urgent and text messages always go before bulk ones, and a shared byte count lets Send refuse
 * droppable frames when the backlog grows. ReceiveAsync reassembles whole messages and splits
 * binary ones into sender, flags and payload. DisposeAsync lets the queues drain briefly, then
 * cancels the loop and closes the socket.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Aktarıcı sunucuya açılan toplantı bağlantısı. Acil mesajlar yığın mesajlardan önce gider;
/// kuyruk <see cref="DropAboveBytes"/>'ı aşınca atılabilir kareler gönderilmez.
/// </summary>
public sealed class RoomConnection : System.IAsyncDisposable
{
    const long DropAboveBytes = 128 * 1024;

    readonly ClientWebSocket _socket;
    readonly ConcurrentQueue<(byte[] Data, bool Text)> _urgent = new();
    readonly ConcurrentQueue<(byte[] Data, bool Text)> _bulk = new();
    readonly SemaphoreSlim _signal = new(0);
    readonly CancellationTokenSource _cts = new();
    readonly Task _sender;
    volatile bool _completed;
    /// <summary>
    /// Bytes waiting to be sent, headers included; lowered when an item is taken, before its send
    /// finishes.
    /// </summary>
    long _queued;
    int _disposed;
    /// <summary>
    /// Counts droppable frames that Send refused.
    /// </summary>
    public long DroppedFrames;

    RoomConnection(ClientWebSocket socket)
    {
        _socket = socket;
        _sender = Task.Run(SendLoopAsync);
    }

    public static async Task<RoomConnection> ConnectAsync(string relayUrl, string role, string meetingId,
        string licenseKey, CancellationToken ct, string? roomKey = null, LicenseDevice? device = null)
    {
        var uri = RelayClient.BuildUri(relayUrl, role, meetingId, null);
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = System.TimeSpan.FromSeconds(20);
        NetworkDefaults.Configure(socket);
        try
        {
            await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
            // Only the organizer role sends an authentication text right after connecting.
            if (role == "organizer")
                await socket.SendAsync(new System.ArraySegment<byte>(Encoding.UTF8.GetBytes(RelayClient.OrganizerAuth(licenseKey, roomKey, device))),
                    WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed connect or authentication disposes the socket before the exception is
            // rethrown.
            socket.Dispose();
            throw;
        }
        return new RoomConnection(socket);
    }

    /// <summary>Bir sonraki mesajı bekler; bağlantı kapandıysa null döner.</summary>
    public async Task<RoomEvent?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            try
            {
                result = await _socket.ReceiveAsync(new System.ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // Fragments are joined until EndOfMessage; a message over 24 MiB throws instead of
            // growing further.
            if (message.Length + result.Count > 24 * 1024 * 1024)
                throw new InvalidDataException("Cerceve azami boyutu asti.");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        if (result.MessageType == WebSocketMessageType.Text)
            return new RoomEvent(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), -1, 0, null);

        var bytes = message.ToArray();
        // Binary messages carry the sender in byte 0 and flags in byte 1; anything shorter becomes
        // an empty payload from -1.
        if (bytes.Length < 2)
            return new RoomEvent(null, -1, 0, System.Array.Empty<byte>());
        return new RoomEvent(null, bytes[0], bytes[1], bytes[2..]);
    }

    public long QueuedBytes => Interlocked.Read(ref _queued);

    public void Send(byte to, System.ReadOnlySpan<byte> payload, bool droppable = false, bool large = false)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Droppable frames are refused once more than 128 KiB is queued, unless they are marked
        // large; large droppable frames still go to the bulk queue.
        if (droppable && !large && Interlocked.Read(ref _queued) > DropAboveBytes)
        {
            Interlocked.Increment(ref DroppedFrames);
            return;
        }
        var data = new byte[2 + payload.Length];
        data[0] = to;
        // Header flag bits: 1 means droppable, 2 means large.
        data[1] = (byte)((droppable ? 1 : 0) | (large ? 2 : 0));
        payload.CopyTo(data.AsSpan(2));
        Interlocked.Add(ref _queued, data.Length);
        (droppable ? _bulk : _urgent).Enqueue((data, false));
        // Each item gets exactly one release, so the loop's waits match the queued items.
        _signal.Release();
    }

    public void SendText(string text)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        var data = Encoding.UTF8.GetBytes(text);
        Interlocked.Add(ref _queued, data.Length);
        _urgent.Enqueue((data, true));
        _signal.Release();
    }

    async Task SendLoopAsync()
    {
        // Any send failure or cancellation ends the loop without reporting it.
        try
        {
            while (true)
            {
                await _signal.WaitAsync(_cts.Token).ConfigureAwait(false);
                if (!_urgent.TryDequeue(out var item) && !_bulk.TryDequeue(out item))
                {
                    // An empty wake-up comes from DisposeAsync's extra release; with n items
                    // queued, n+1 waits let all n go out before the loop returns.
                    if (_completed) return;
                    continue;
                }
                var (data, text) = item;
                Interlocked.Add(ref _queued, -data.Length);
                await _socket.SendAsync(new System.ArraySegment<byte>(data),
                    text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, _cts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _completed = true;
        _signal.Release();
        // Queued messages get up to 2 seconds to drain before sends are cancelled.
        await Task.WhenAny(_sender, Task.Delay(2000)).ConfigureAwait(false);
        _cts.Cancel();
        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(System.TimeSpan.FromSeconds(3));
                // The close is limited to 3 seconds; errors here and in Dispose are ignored.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }
        try
        {
            _socket.Dispose();
        }
        catch
        {
        }
        _cts.Dispose();
    }
}
