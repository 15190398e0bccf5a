namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Adaptive (JPEG quality, frame rate) governor for relayed JPEG frames.
///
/// Inputs, per frame: the time actually spent sending it, whether it was delivered, frames
/// EVICTED off the sender's backlog and viewer acks. They are evaluated on a fixed ~1 s
/// window:
///   * step DOWN fast  — window busy ≥ 90% of the wire, any eviction, or frames completing
///                       ≥1.2 s late. It drops two rungs when busy ≥ 98% with ≥2 evictions,
///                       or when frames complete ≥3 s late;
///   * step UP slow    — after the required number of clear windows in a row (base 3), or
///                       as a probe after enough steady windows;
///   * re-probe        — congestion within three windows of a step-up doubles the
///                       clear-window requirement, capped at 32. A rung that holds for ten
///                       windows after a step-up resets it to the base;
///   * HOLD            — otherwise.
/// "Busy" is the wire time fraction, averaged over the parallel send streams.
///
/// It returns a published Level. The caller applies it.
///
/// Lock-guarded, `_lock`.
/// </summary>
public sealed class RelayJpegRateController
{
    /// <summary>A published rung: JPEG quality and frame rate.</summary>
    public readonly record struct Level(int Quality, int FrameRate);

    /// <summary>The default starting rung when none is supplied.</summary>
    public static readonly Level DefaultStart = new(70, 15);

    /// <summary>
    /// Windows are closed only by Evaluate, so a window lasts at least this long but can run longer
    /// when Evaluate is called late.
    /// </summary>
    public const int WindowMs = 1000;
    private const double BusyCongested = 0.90;
    private const double BusySevere = 0.98;
    private const double BusyClear = 0.70;
    /// <summary>
    /// With the base requirement of 3 clear windows, a probe needs 10 steady windows; each doubling
    /// of the requirement multiplies this by the new ratio, e.g. 6 required gives 20.
    /// </summary>
    private const int BaseSteadyWindowsToProbe = 10;
    private const int AckDelayCongestedMs = 1200;
    private const int AckDelaySevereMs = 3000;
    private const int AckDelayClearMs = 400;
    /// Enough deliveries for a busy fraction and ack delay worth measuring.
    private const int MinFramesForClearWindow = 2;
    private const int BaseClearWindowsToStepUp = 3;
    private const int MaxClearWindowsToStepUp = 32;
    private const int ProbeFailureWindows = 3;
    private const int ProbeSuccessWindows = 10;
    /// <summary>
    /// Bounds the outstanding-frame map so frames that are never acked cannot grow it without
    /// limit; the oldest frame numbers are dropped first.
    /// </summary>
    private const int MaxTrackedFrames = 256;
    /// <summary>
    /// Unacked entries older than this are discarded at window close, so one lost ack cannot hold
    /// the ack delay at a severe value forever.
    /// </summary>
    private const int StaleOutstandingMs = 6000;

    /// <summary>
    /// The rungs from the floor to the top. <see cref="BuildLadder"/> clips them to the
    /// ceiling.
    /// </summary>
    private static readonly Level[] BaseLadder =
    [
        new(35, 4),
        new(40, 6),
        new(45, 8),
        new(50, 10),
        new(55, 12),
        new(60, 15),
        new(70, 15),
        new(75, 20),
        new(80, 25),
        new(85, 30),
    ];

    private Level[] _ladder;
    private int _index;
    public string LastChangeReason { get; private set; } = "start";

    private readonly int _sendParallelism;
    private readonly object _lock = new();
    // Frame number -> the time its age is measured from, for frames not yet acked.
    private readonly SortedDictionary<int, long> _sentAtMs = new();
    /// <summary>
    /// long.MinValue marks "no window yet"; the first event of any kind opens the window at its
    /// timestamp.
    /// </summary>
    private long _windowStartMs = long.MinValue;
    private double _windowBusyMs;
    private int _windowFrames;
    private int _windowEvictions;
    private long _windowMaxAckDelayMs;
    private bool _acksSeen;
    private int _clearWindows;
    private int _steadyWindows;
    private int _clearWindowsRequired = BaseClearWindowsToStepUp;
    /// <summary>
    /// int.MaxValue means no step-up is being watched; it is never incremented, so it cannot
    /// overflow.
    /// </summary>
    private int _windowsSinceStepUp = int.MaxValue;

    public RelayJpegRateController(Level ceiling, Level? start = null, int sendParallelism = 1)
    {
        // Zero or negative parallelism would make the busy fraction divide by zero or go negative,
        // so it is clamped to one stream.
        _sendParallelism = Math.Max(1, sendParallelism);
        _ladder = BuildLadder(ceiling);
        // The start rung is the highest one not above the requested level on both axes, e.g.
        // (70,15) with a ceiling of (60,30) gives (60,15).
        _index = IndexAtOrBelow(_ladder, start ?? DefaultStart);
    }

    /// <summary>The currently published rung.</summary>
    public Level Current
    {
        get { lock (_lock) return _ladder[_index]; }
    }

    /// <summary>The top rung of the current ladder.</summary>
    public Level Ceiling
    {
        get { lock (_lock) return _ladder[^1]; }
    }

    public long StepDownCount { get; private set; }
    public long StepUpCount { get; private set; }

    /// <summary>
    /// Replace the ceiling. With <paramref name="jumpToCeiling"/> the controller snaps
    /// straight to the new top rung. Otherwise it keeps the highest rung at or below the
    /// current one.
    /// Returns whether the published level changed.
    /// </summary>
    public bool SetCeiling(Level ceiling, bool jumpToCeiling)
    {
        lock (_lock)
        {
            var before = _ladder[_index];
            _ladder = BuildLadder(ceiling);
            // The clear and steady counters reset below, so the new ladder must earn any step-up
            // from scratch.
            _index = jumpToCeiling ? _ladder.Length - 1 : IndexAtOrBelow(_ladder, before);
            _clearWindows = 0;
            _steadyWindows = 0;
            _windowsSinceStepUp = int.MaxValue;
            if (_ladder[_index] != before)
                LastChangeReason = "ceiling";
            return _ladder[_index] != before;
        }
    }

    /// <summary>A frame was handed to (and accepted by) its stream worker.</summary>
    public void OnSendStarted(int frameNumber, long nowMs)
    {
        lock (_lock)
        {
            EnsureWindow(nowMs);
            // Non-positive frame numbers still open the window but are not tracked for ack delay.
            if (frameNumber <= 0) return;
            _sentAtMs[frameNumber] = nowMs;
            // SortedDictionary keeps keys ascending, so First() is the lowest, oldest frame
            // number.
            while (_sentAtMs.Count > MaxTrackedFrames)
                _sentAtMs.Remove(_sentAtMs.First().Key);
        }
    }

    /// <summary>
    /// A frame stopped OCCUPYING its sender worker. <paramref name="delivered"/> is false
    /// when the send did not complete. Its duration still counts as busy time, but the
    /// frame is no longer tracked.
    /// </summary>
    public void OnSendCompleted(int frameNumber, TimeSpan sendDuration, bool delivered, long nowMs)
    {
        lock (_lock)
        {
            EnsureWindow(nowMs);
            // The work actually done still occupied the worker.
            _windowBusyMs += Math.Max(0.0, sendDuration.TotalMilliseconds);
            if (delivered)
            {
                _windowFrames++;
                // A delivered frame's age is measured from when it stopped occupying the pipe.
                if (frameNumber > 0 && _sentAtMs.ContainsKey(frameNumber))
                    _sentAtMs[frameNumber] = nowMs;
            }
            else if (frameNumber > 0)
            {
                // An undelivered frame will never be acked, so keeping it would inflate the
                // oldest-outstanding age.
                _sentAtMs.Remove(frameNumber);
            }
        }
    }

    /// <summary>Convenience for callers whose send always runs to completion.</summary>
    public void OnFrameSent(int frameNumber, TimeSpan sendDuration, long nowMs)
    {
        OnSendStarted(frameNumber, nowMs);
        OnSendCompleted(frameNumber, sendDuration, delivered: true, nowMs);
    }

    /// <summary>
    /// A newer JPEG frame superseded one still waiting for its stream worker.
    /// </summary>
    public void OnFrameEvicted(long nowMs)
    {
        lock (_lock)
        {
            EnsureWindow(nowMs);
            _windowEvictions++;
        }
    }

    /// <summary>
    /// The viewer acknowledged a frame. Its completion age measures what this controller
    /// cannot see locally: frames queued beyond the sender.
    /// </summary>
    public void OnFrameAck(int frameNumber, long nowMs)
    {
        lock (_lock)
        {
            // An ack for an untracked frame (evicted, stale, already covered by a later ack) is
            // ignored entirely and does not mark acks as seen.
            if (frameNumber <= 0 || !_sentAtMs.TryGetValue(frameNumber, out var sentMs))
                return;
            _acksSeen = true;
            EnsureWindow(nowMs);
            // The delay is measured from send completion for delivered frames, so it excludes
            // local wire time.
            _windowMaxAckDelayMs = Math.Max(_windowMaxAckDelayMs, Math.Max(0L, nowMs - sentMs));
            // Everything sent BEFORE the acked frame is treated as delivered too.
            while (_sentAtMs.Count > 0 && _sentAtMs.First().Key <= frameNumber)
                _sentAtMs.Remove(_sentAtMs.First().Key);
        }
    }

    /// <summary>
    /// Closes the window when it is due. Returns whether the published level changed.
    /// Call at a fixed cadence (e.g. every second), never per pump tick.
    /// </summary>
    public bool Evaluate(long nowMs, out Level level)
    {
        lock (_lock)
        {
            EnsureWindow(nowMs);
            var before = _ladder[_index];

            // Evaluate calls before the window is due change nothing and return false.
            if (nowMs - _windowStartMs >= WindowMs)
            {
                // A late Evaluate divides busy time by the real elapsed time, e.g. 1800 ms busy
                // over 2000 ms with two streams gives 0.45.
                var elapsedMs = Math.Max(WindowMs, nowMs - _windowStartMs);
                // Busy is the wire time FRACTION, averaged over the parallel send streams.
                var busy = Math.Min(1.0, _windowBusyMs / (elapsedMs * _sendParallelism));
                var enoughFrames = _windowFrames >= MinFramesForClearWindow;

                // The ack delay only counts in a window that delivered enough frames. It
                // includes the age of the oldest frame still not acked.
                long maxAckDelayMs = 0;
                if (enoughFrames)
                {
                    maxAckDelayMs = _windowMaxAckDelayMs;
                    // Before any ack arrives, outstanding frames are not counted as delay;
                    // otherwise a viewer that never acks would look permanently late.
                    if (_acksSeen && _sentAtMs.Count > 0)
                        maxAckDelayMs = Math.Max(maxAckDelayMs, nowMs - _sentAtMs.First().Value);
                }
                // Entries that were never acked stop being tracked once they are stale.
                while (_sentAtMs.Count > 0 && nowMs - _sentAtMs.First().Value > StaleOutstandingMs)
                    _sentAtMs.Remove(_sentAtMs.First().Key);

                var overloaded = busy >= BusySevere && _windowEvictions >= 2
                    || maxAckDelayMs >= AckDelaySevereMs;
                var congested = overloaded
                    || busy >= BusyCongested
                    || _windowEvictions >= 1
                    || maxAckDelayMs >= AckDelayCongestedMs;
                // Before any ack is seen, the ack-delay condition is waived, so clear depends only
                // on busy and frame count.
                var clear = !congested
                    && enoughFrames
                    && busy <= BusyClear
                    && (!_acksSeen || maxAckDelayMs <= AckDelayClearMs);

                // Counting happens before the congested branch so a failure in the third window
                // after a step-up still counts as a failed probe.
                if (_windowsSinceStepUp != int.MaxValue)
                    _windowsSinceStepUp++;

                if (congested)
                {
                    // A probe that fails shortly after its step-up doubles the clear-window
                    // requirement for the next one (capped).
                    if (_windowsSinceStepUp <= ProbeFailureWindows)
                    {
                        _clearWindowsRequired = Math.Min(MaxClearWindowsToStepUp, _clearWindowsRequired * 2);
                    }
                    _windowsSinceStepUp = int.MaxValue;
                    _clearWindows = 0;
                    _steadyWindows = 0;
                    // The index never goes below zero, so on the floor rung congestion resets
                    // counters without changing the level or StepDownCount.
                    var target = Math.Max(0, _index - (overloaded ? 2 : 1));
                    if (target != _index)
                    {
                        _index = target;
                        StepDownCount++;
                        // The reason gives ack delay priority over evictions, then busy, for the
                        // same window.
                        LastChangeReason = maxAckDelayMs >= AckDelayCongestedMs
                            ? $"ackDelay={maxAckDelayMs}ms"
                            : _windowEvictions >= 1
                                ? $"evicted={_windowEvictions} busy={busy:F2}"
                                : $"busy={busy:F2}";
                    }
                }
                else
                {
                    if (_windowsSinceStepUp != int.MaxValue &&
                        _windowsSinceStepUp >= ProbeSuccessWindows)
                    {
                        // The upper rung survived a steady stretch: a later failure is
                        // probe-bad-luck again, not a pattern.
                        _clearWindowsRequired = BaseClearWindowsToStepUp;
                        _windowsSinceStepUp = int.MaxValue;
                    }
                    // The ratio scales the probe requirement, e.g. 12 required / 3 = 4 gives 40
                    // steady windows.
                    var clearNeeded = _clearWindowsRequired / BaseClearWindowsToStepUp;
                    var stepUpSteadyNeeded = BaseSteadyWindowsToProbe * Math.Max(1, clearNeeded);
                    // A window with too few delivered frames neither counts as steady nor breaks
                    // the clear streak here unless it is also not clear.
                    if (enoughFrames)
                        _steadyWindows++;

                    string? cause = null;
                    if (!clear)
                    {
                        _clearWindows = 0;
                        if (_steadyWindows >= stepUpSteadyNeeded)
                            cause = "probe";
                    }
                    else if (++_clearWindows >= _clearWindowsRequired)
                    {
                        cause = "clear";
                    }

                    if (cause != null)
                    {
                        _clearWindows = 0;
                        _steadyWindows = 0;
                        // At the top rung the counters still reset, so a probe is not retried
                        // every window.
                        if (_index < _ladder.Length - 1)
                        {
                            _index++;
                            StepUpCount++;
                            LastChangeReason = $"{cause} busy={busy:F2}";
                            _windowsSinceStepUp = 0;
                        }
                    }
                }

                // The new window starts at this Evaluate time, not at the old start plus WindowMs,
                // so lateness does not accumulate.
                _windowStartMs = nowMs;
                _windowBusyMs = 0.0;
                _windowFrames = 0;
                _windowEvictions = 0;
                _windowMaxAckDelayMs = 0;
            }

            level = _ladder[_index];
            return level != before;
        }
    }

    private void EnsureWindow(long nowMs)
    {
        if (_windowStartMs == long.MinValue) _windowStartMs = nowMs;
    }

    private static Level[] BuildLadder(Level ceiling)
    {
        // Clamping keeps the top rung a valid quality 10..100 and frame rate 1..60.
        var top = new Level(Math.Clamp(ceiling.Quality, 10, 100), Math.Clamp(ceiling.FrameRate, 1, 60));
        var rungs = new List<Level>();
        foreach (var rung in BaseLadder)
        {
            var clipped = new Level(Math.Min(rung.Quality, top.Quality), Math.Min(rung.FrameRate, top.FrameRate));
            // Clipping can make consecutive rungs equal; duplicates are dropped so every step
            // changes the level.
            if (rungs.Count == 0 || rungs[^1] != clipped)
                rungs.Add(clipped);
        }
        // Appending the exact ceiling means the top rung is always reachable, e.g. (78,22) follows
        // (75,20).
        if (rungs[^1] != top) rungs.Add(top);
        return rungs.ToArray();
    }

    private static int IndexAtOrBelow(Level[] ladder, Level wanted)
    {
        var index = 0;
        for (var i = 0; i < ladder.Length; i++)
            if (ladder[i].Quality <= wanted.Quality && ladder[i].FrameRate <= wanted.FrameRate)
                index = i;
        return index;
    }
}
