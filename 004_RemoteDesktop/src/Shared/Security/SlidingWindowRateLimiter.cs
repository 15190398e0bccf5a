namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Sliding-window rate limiter for brute-force and DoS protection. Thread-safe; uses an injectable
/// TimeProvider so it is deterministic under test. One instance per protection domain.
/// </summary>
public sealed class SlidingWindowRateLimiter
{
    private readonly int _limit;
    private readonly TimeSpan _window;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, Queue<DateTimeOffset>> _hits = new();
    private readonly object _lock = new();

    public SlidingWindowRateLimiter(int limit, TimeSpan window, TimeProvider time)
    {
        _limit = limit;
        _window = window;
        _time = time;
    }

    /// <summary>Records an attempt and returns true when it is still under the limit.</summary>
    public bool TryAcquire(string key)
    {
        // Trim, check and enqueue run under one lock so two callers can't both pass at limit minus
        // one.
        lock (_lock)
        {
            var q = Trim(key);
            // Rejected attempts aren't queued, so a blocked key frees up once its oldest hit ages
            // out.
            if (q.Count >= _limit) return false;
            q.Enqueue(_time.GetUtcNow());
            return true;
        }
    }

    /// Counts a failed attempt.
    public void Record(string key)
    {
        lock (_lock)
        {
            // Ignores the limit: failures keep counting past it, which pushes the unblock time
            // later.
            Trim(key).Enqueue(_time.GetUtcNow());
        }
    }

    /// Whether this key is currently over its budget.
    public bool IsBlocked(string key)
    {
        lock (_lock)
        {
            // Even this check adds an empty queue for an unseen key; Sweep removes those.
            return Trim(key).Count >= _limit;
        }
    }

    public void Reset(string key)
    {
        lock (_lock)
        {
            _hits.Remove(key);
        }
    }

    /// Drops queues whose hits have all aged out, so one-shot keys (per-connection
    /// ids, probed source addresses) can't live in the dictionary forever.
    public void Sweep()
    {
        lock (_lock)
        {
            foreach (var key in _hits.Keys.ToList())
                if (Trim(key).Count == 0) _hits.Remove(key);
        }
    }

    public int TrackedKeys
    {
        get { lock (_lock) return _hits.Count; }
    }

    private Queue<DateTimeOffset> Trim(string key)
    {
        if (!_hits.TryGetValue(key, out var q))
        {
            q = new Queue<DateTimeOffset>();
            _hits[key] = q;
        }
        // A hit exactly one window old counts as expired: with a 60 s window, a hit at 10:00:00 is
        // gone at 10:01:00.
        var cutoff = _time.GetUtcNow() - _window;
        while (q.Count > 0 && q.Peek() <= cutoff) q.Dequeue();
        return q;
    }
}
