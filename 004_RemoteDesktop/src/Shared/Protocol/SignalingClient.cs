using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Signaling-Client. Der Server ist über alle seine Nachrichten nicht vertrauenswürdig –
/// er leitet nur weiter. Hier sitzt deshalb der Replay-Schutz, bevor eine Nachricht
/// irgendjemanden erreicht.
/// </summary>
public sealed class SignalingClient : IAsyncDisposable
{
    private readonly Uri _uri;
    private readonly bool _allowInsecure;
    private readonly IPAddress? _fallbackAddress;
    private HttpMessageInvoker? _invoker;
    private readonly ILogger _log;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Inbound Ts may differ from ServerNow by up to 10 minutes either way.
    /// </summary>
    private readonly ReplayGuard _inboundGuard = new(TimeSpan.FromMinutes(10));
    private readonly TaskCompletionSource _helloReceived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Receives ServerNow, not the local clock, at the end of ConnectAsync.
    /// </summary>
    internal Func<DateTimeOffset, bool> ExpiryCheck { get; set; } = BellezaVersion.IsExpired;

    private ClientWebSocket? _ws;
    private Task? _receiveLoop;
    private long _seq;
    private long _serverOffsetMs;
    private long _lastInbound;
    private int _disconnected;

    public const int MaxMessageBytes = 64 * 1024;

    public SignalingClient(Uri uri, bool allowInsecure = false, ILogger? logger = null, IPAddress? fallbackAddress = null)
    {
        // Only wss is accepted; ws only when allowInsecure is set.
        if (uri.Scheme != "wss" && !(allowInsecure && uri.Scheme == "ws"))
            throw new ArgumentException("Die Signaling-Verbindung muss verschlüsselt sein (wss://).", nameof(uri));
        _uri = uri;
        _allowInsecure = allowInsecure;
        _fallbackAddress = fallbackAddress;
        _log = logger ?? NullLogger.Instance;
    }

    public event Func<SignalingEnvelope, Task>? MessageReceived;

    public event Action? Disconnected;

    public bool IsConnected => _ws?.State == WebSocketState.Open && Volatile.Read(ref _disconnected) == 0;

    internal bool AllowInsecure => _allowInsecure;

    /// <summary>Zeit des Servers – die einzige, die bei Nachricht und Session gilt.</summary>
    public DateTimeOffset ServerNow => DateTimeOffset.UtcNow.AddMilliseconds(Interlocked.Read(ref _serverOffsetMs));

    public async Task ConnectAsync(CancellationToken ct)
    {
        _ws = NewSocket();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        // The 15 s limit covers both the first attempt and the fallback attempt.
        linked.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await _ws.ConnectAsync(_uri, linked.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (_fallbackAddress != null && IsHostNotFound(ex))
        {
            _log.LogWarning("Hostname {Host} nicht auflösbar – verbinde über {Ip}", _uri.Host, _fallbackAddress);
            _ws.Dispose();
            _ws = NewSocket();
            // _uri is unchanged; the callback only swaps the TCP endpoint for the fixed address
            // and keeps the port.
            _invoker = new HttpMessageInvoker(new SocketsHttpHandler { ConnectCallback = ConnectToFallbackAsync });
            await _ws.ConnectAsync(_uri, _invoker, linked.Token).ConfigureAwait(false);
        }

        // Seeding the timestamp keeps the watchdog from firing before the first message.
        Interlocked.Exchange(ref _lastInbound, Environment.TickCount64);
        _receiveLoop = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(WatchdogAsync);

        // server.hello kommt als erste Nachricht – bis dahin ist der Offset unbekannt,
        // und die Version wäre gegen die lokale Uhr geprüft worden.
        await Task.WhenAny(_helloReceived.Task, Task.Delay(TimeSpan.FromSeconds(5), linked.Token))
            .ConfigureAwait(false);

        if (ExpiryCheck(ServerNow))
        {
            // Setting the flag first stops DisposeAsync from raising Disconnected on this path.
            Interlocked.Exchange(ref _disconnected, 1);
            await DisposeAsync().ConfigureAwait(false);
            throw new BellezaExpiredException();
        }
    }

    private static ClientWebSocket NewSocket() => new()
    {
        Options = { KeepAliveInterval = TimeSpan.FromSeconds(15) }
    };

    /// <summary>
    /// Auflösung fehlgeschlagen? Nur dann lohnt der Fallback auf die feste externe IP.
    /// Eine Zeitüberschreitung oder Ablehnung ist etwas anderes und wird durchgereicht.
    /// </summary>
    internal static bool IsHostNotFound(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is SocketException { SocketErrorCode:
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData })
                return true;
        }
        return false;
    }

    private async ValueTask<Stream> ConnectToFallbackAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(_fallbackAddress!, ctx.DnsEndPoint.Port), ct)
                .ConfigureAwait(false);
            // On success the stream owns the socket; on failure the socket is disposed below.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public async Task SendAsync(string type, object? payload, string? sessionId = null, string? token = null)
    {
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open)
            throw new InvalidOperationException("Keine Verbindung zum Signaling-Server.");

        // One send at a time; this also keeps Seq order equal to wire order.
        await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            // Incremented under the lock, so outgoing Seq starts at 1 with no gaps or repeats.
            var env = ProtocolJson.Create(type, payload, ++_seq,
                ServerNow.ToUnixTimeMilliseconds(), sessionId, token);
            var bytes = Encoding.UTF8.GetBytes(ProtocolJson.Serialize(env));
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[8 * 1024];
        try
        {
            while (!_cts.IsCancellationRequested && _ws!.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(buffer, _cts.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buffer, 0, result.Count);
                    // Checked after each fragment, so up to 64 KiB plus one 8 KiB read is
                    // buffered. Returning raises Disconnected through finally.
                    if (ms.Length > MaxMessageBytes)
                    {
                        _log.LogWarning("Nachricht zu groß – Verbindung wird getrennt");
                        return;
                    }
                }
                while (!result.EndOfMessage);

                // Binary messages are read fully but ignored, and they do not refresh
                // _lastInbound.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                Interlocked.Exchange(ref _lastInbound, Environment.TickCount64);

                var env = ProtocolJson.TryParse(Encoding.UTF8.GetString(ms.ToArray()));
                if (env is null) continue;

                // Replay-Schutz gilt für jede Nachricht vom Server.
                if (env.Type == "server.hello")
                {
                    var h = env.GetPayload<ServerHelloPayload>();
                    if (h is not null)
                    {
                        // The offset is applied before the replay check, so the hello's own Ts is
                        // measured against the new server time.
                        Interlocked.Exchange(ref _serverOffsetMs,
                            h.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        _helloReceived.TrySetResult();
                    }
                }

                if (!_inboundGuard.Check(env, ServerNow))
                {
                    _log.LogWarning("Nachricht verworfen (Replay-Schutz): {Type}", env.Type);
                    continue;
                }

                if (env.Type == "ping")
                {
                    // Fire-and-forget; the continuation observes a failed pong so its exception is
                    // not left unobserved.
                    _ = SendAsync("pong", null).ContinueWith(_ => { }, TaskScheduler.Default);
                    continue;
                }

                if (MessageReceived is not null)
                {
                    // Handlers are awaited inline, so a slow handler delays the next receive.
                    // Handler errors are logged and the loop goes on.
                    try { await MessageReceived(env).ConfigureAwait(false); }
                    catch (Exception ex) { _log.LogError(ex, "Fehler bei der Verarbeitung von {Type}", env.Type); }
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            _log.LogInformation("Signaling-Verbindung beendet: {Message}", ex.Message);
        }
        finally
        {
            RaiseDisconnected();
        }
    }

    private async Task WatchdogAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // Polled every 5 s, so silence is detected after 45 to 50 s.
            if (Environment.TickCount64 - Interlocked.Read(ref _lastInbound) > 45_000)
            {
                _log.LogWarning("Signaling-Server antwortet nicht – Verbindung wird getrennt");
                _ws?.Abort();
                RaiseDisconnected();
                break;
            }
        }
    }

    private void RaiseDisconnected()
    {
        // Disconnected fires at most once, whichever of loop end, watchdog, expiry or dispose
        // comes first.
        if (Interlocked.Exchange(ref _disconnected, 1) == 0)
            Disconnected?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The close handshake gets at most 2 s and its errors are ignored; Abort and Dispose
            // follow either way.
            if (_ws?.State == WebSocketState.Open)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token).ConfigureAwait(false);
            }
        }
        catch { }
        _cts.Cancel();
        _ws?.Abort();
        _ws?.Dispose();
        _invoker?.Dispose();
        RaiseDisconnected();
    }
}
