/*
 * Receive code calls Touch on every incoming message, while WatchAsync wakes once per ping
 * interval to check how long the peer has been silent. A ping is sent once silence reaches the
 * interval, and PeerLostException is thrown once it reaches the timeout. The last-traffic time is
 * a Stopwatch tick count shared between threads through Volatile reads and writes.
 */
using System.Diagnostics;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Session;

/// <summary>Karşı taraf belirlenen süre boyunca hiç trafik göndermediğinde fırlatılır.</summary>
public sealed class PeerLostException(string message) : Exception(message);

/// <summary>
/// Karşı tarafın sessizliğini izler: gelen her trafik Touch ile sayacı sıfırlar. Sessizlik ping aralığını
/// aşınca ping gönderilir; Timeout'a ulaşınca PeerLostException fırlatılır.
/// </summary>
public sealed class PeerWatchdog(TimeSpan? pingInterval = null, TimeSpan? timeout = null)
{
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(16);

    private readonly TimeSpan _interval = pingInterval ?? PingInterval;
    private readonly TimeSpan _limit = timeout ?? Timeout;
    private long _lastTicks = Stopwatch.GetTimestamp();

    public void Touch() => Volatile.Write(ref _lastTicks, Stopwatch.GetTimestamp());

    /// <summary>Son gelen trafiğin üzerinden geçen süre.</summary>
    public TimeSpan Silence => TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - Volatile.Read(ref _lastTicks)) / (double)Stopwatch.Frequency);

    public async Task WatchAsync(Func<CancellationToken, ValueTask> ping, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation ends the loop quietly instead of throwing.
            try { await Task.Delay(_interval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            var silence = Silence;
            // With the defaults a peer silent from the start is declared lost at the fourth check,
            // about 20 s in; sent pings never reset silence, only Touch does.
            if (silence >= _limit) throw new PeerLostException(Texts.DisconnectNoResponse((int)silence.TotalSeconds));
            // Not awaited, so a slow ping never delays the next check; failures are swallowed by
            // Konustur.
            if (silence >= _interval) _ = Konustur(ping, ct);
        }
    }

    /// <summary>Fire-and-forget sarmalayıcı: ping hatası yutulur, gözlemlenmemiş istisna kalmaz.</summary>
    private static async Task Konustur(Func<CancellationToken, ValueTask> ping, CancellationToken ct)
    {
        try { await ping(ct).ConfigureAwait(false); } catch { }
    }
}
