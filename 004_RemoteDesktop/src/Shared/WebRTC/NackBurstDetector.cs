using System.Numerics;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Watches the RTCP NACKs a peer sends. When at least <c>threshold</c> packets are reported lost
/// within <c>windowMs</c>, a burst is raised once and the window starts over.
/// </summary>
public sealed class NackBurstDetector
{
    private readonly int _windowMs;
    private readonly int _threshold;
    private readonly object _lock = new();
    private long _windowStartMs;
    private int _lostInWindow;
    private long _totalNacks;
    private long _totalBursts;

    public NackBurstDetector(int windowMs, int threshold)
    {
        _windowMs = windowMs;
        _threshold = threshold;
    }

    public event Action? OnBurstDetected;

    public long TotalNacks => Interlocked.Read(ref _totalNacks);
    public long TotalBursts => Interlocked.Read(ref _totalBursts);

    /// <summary>One Generic NACK: the lost packet <paramref name="pid"/> plus one per bit of <paramref name="blp"/>.</summary>
    public void Observe(ushort pid, ushort blp)
    {
        Interlocked.Increment(ref _totalNacks);
        var now = Environment.TickCount64;
        bool burst = false;
        lock (_lock)
        {
            if (now - _windowStartMs > _windowMs)
            {
                _windowStartMs = now;
                _lostInWindow = 0;
            }
            _lostInWindow += 1 + BitOperations.PopCount(blp);
            if (_lostInWindow >= _threshold)
            {
                burst = true;
                _lostInWindow = 0;
                _windowStartMs = now;
            }
        }
        if (!burst) return;
        Interlocked.Increment(ref _totalBursts);
        OnBurstDetected?.Invoke();
    }
}
