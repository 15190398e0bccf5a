/*
 * Decides for each arriving frame whether to hand it on, and whether to ask the sender for a key
 * frame, so that an inter-frame codec resumes only from a key frame after loss or reordering.
 * OnFrameArrived tracks the highest accepted frame number (the watermark) and detects forward gaps
 * and backward jumps. On a gap or jump it enters an awaiting state in which deltas are discarded
 * until a key frame arrives or a fail-open timeout passes. OnDeltaDropped puts a loss seen
 * elsewhere into the same state. Key-frame requests are throttled, counters record outcomes, and
 * one lock guards all state. FrameGeometry separately bounds frame dimensions.
 */
namespace RemoteDesktop.Shared.Video;

public sealed class FrameContinuityGate
{
    public const long DefaultKeyFrameRequestIntervalMs = 2000;

    public const long DefaultAwaitFailOpenMs = 5000;

    /// <summary>
    /// A delta at least RestartBackwardDistance below the watermark adds to a stale run. On the
    /// third such delta in a row, the numbering is taken to have restarted.
    /// </summary>
    public const int StaleRunRestartThreshold = 3;

    /// <summary>
    /// A key frame this far or farther below the watermark is at once taken as a restart of the
    /// numbering.
    /// </summary>
    public const long RestartBackwardDistance = 30;

    private readonly long _requestIntervalMs;

    private readonly long _failOpenMs;

    /// <summary>
    /// Zero means no numbered frame has been accepted yet, which turns off the gap and backward
    /// checks.
    /// </summary>
    private long _watermark;

    private bool _awaitingKeyFrame;

    private long _awaitingSinceMs;

    private bool _hasRequested;

    private long _lastRequestMs;

    private int _staleRun;

    /// <summary>
    /// Number of a discarded near-backward key frame. A later delta above it, still at or under the
    /// watermark, confirms a restart.
    /// </summary>
    private long _restartCandidate;

    private long _discardedFrames;

    private long _lossEvents;

    private long _recoveries;

    private long _maxRecoveryMs;

    private long _failOpenEvents;

    /// <summary>
    /// Stays set through fail-open, so the time from the first loss to the next key frame is what
    /// Recoveries and MaxRecoveryMs measure.
    /// </summary>
    private bool _broken;

    private long _brokenSinceMs;

    private readonly object _lock = new();

    public bool IsAwaitingKeyFrame
    {
        get
        {
            lock (_lock)
            {
                return _awaitingKeyFrame;
            }
        }
    }

    public long DiscardedFrames => Interlocked.Read(ref _discardedFrames);

    public long LossEvents => Interlocked.Read(ref _lossEvents);

    public long Recoveries => Interlocked.Read(ref _recoveries);

    public long MaxRecoveryMs => Interlocked.Read(ref _maxRecoveryMs);

    public long FailOpenEvents => Interlocked.Read(ref _failOpenEvents);

    public long Watermark
    {
        get
        {
            lock (_lock)
            {
                return _watermark;
            }
        }
    }

    public FrameContinuityGate(long keyFrameRequestIntervalMs = DefaultKeyFrameRequestIntervalMs, long awaitFailOpenMs = DefaultAwaitFailOpenMs)
    {
        // A zero interval lets every request through. Fail-open is at least 1 ms, so a frame
        // arriving in the same millisecond the wait began is still discarded.
        _requestIntervalMs = Math.Max(0L, keyFrameRequestIntervalMs);
        _failOpenMs = Math.Max(1L, awaitFailOpenMs);
    }

    public FrameGateDecision OnFrameArrived(long frameNumber, bool isKeyFrame, bool isInterFrameCodec, long nowMs)
    {
        lock (_lock)
        {
            // Frames that need no reference frames decode on their own, so they are always
            // delivered; only the watermark moves.
            if (!isInterFrameCodec)
            {
                if (frameNumber > _watermark)
                {
                    _watermark = frameNumber;
                }
                _staleRun = 0;
                return new FrameGateDecision(Deliver: true, RequestKeyFrame: false);
            }
            // Numbers of zero or below skip every ordering check and go straight to the key-frame
            // and awaiting logic.
            if (frameNumber > 0)
            {
                // Example: with the watermark at 500, key frame 10 arrives. Since 490 >= 30, the
                // watermark drops to 10, and the key frame is delivered below.
                if (_watermark > 0 && frameNumber <= _watermark && isKeyFrame && _watermark - frameNumber >= RestartBackwardDistance)
                {
                    _watermark = frameNumber;
                    _staleRun = 0;
                    _restartCandidate = 0L;
                }
                else if (_watermark > 0 && frameNumber <= _watermark)
                {
                    // Frames fewer than 30 below the watermark are treated as reordered and
                    // discarded. Example: with the watermark at 100, key frame 90 is stored as the
                    // candidate; a following delta 92 then moves the watermark to 92 and starts
                    // awaiting.
                    if (_watermark - frameNumber < RestartBackwardDistance)
                    {
                        _staleRun = 0;
                        if (isKeyFrame)
                        {
                            _restartCandidate = frameNumber;
                            return Discard(requestKeyFrame: false);
                        }
                        if (_restartCandidate > 0 && frameNumber > _restartCandidate)
                        {
                            _watermark = frameNumber;
                            _restartCandidate = 0L;
                            EnterAwaiting(nowMs);
                            return Discard(TryConsumeRequest(nowMs));
                        }
                        return Discard(requestKeyFrame: false);
                    }
                    // Only far-backward deltas reach here. The first two are discarded; the third
                    // resets the watermark to its own number and starts awaiting, so the awaiting
                    // logic below then judges it.
                    int staleRun = _staleRun + 1;
                    _staleRun = staleRun;
                    if (staleRun < StaleRunRestartThreshold)
                    {
                        return Discard(requestKeyFrame: false);
                    }
                    _watermark = frameNumber;
                    _staleRun = 0;
                    if (!isKeyFrame)
                    {
                        EnterAwaiting(nowMs);
                    }
                }
                else
                {
                    // A forward jump of more than one means frames were lost. A delta after the
                    // gap cannot decode, so awaiting starts, while a key frame after the gap is
                    // delivered directly.
                    bool skippedAhead = _watermark > 0 && frameNumber > _watermark + 1;
                    _watermark = frameNumber;
                    _staleRun = 0;
                    _restartCandidate = 0L;
                    if (skippedAhead && !isKeyFrame)
                    {
                        EnterAwaiting(nowMs);
                    }
                }
            }
            // A key frame ends any wait. If an outage was open, its length is returned; for
            // example, broken at 1000 ms and a key frame at 1350 ms gives 350.
            if (isKeyFrame)
            {
                _awaitingKeyFrame = false;
                if (!_broken)
                {
                    return new FrameGateDecision(Deliver: true, RequestKeyFrame: false);
                }
                _broken = false;
                long recoveryMs = Math.Max(0L, nowMs - _brokenSinceMs);
                Interlocked.Increment(ref _recoveries);
                if (recoveryMs > _maxRecoveryMs)
                {
                    Interlocked.Exchange(ref _maxRecoveryMs, recoveryMs);
                }
                return new FrameGateDecision(Deliver: true, RequestKeyFrame: false, recoveryMs);
            }
            if (!_awaitingKeyFrame)
            {
                return new FrameGateDecision(Deliver: true, RequestKeyFrame: false);
            }
            // Once the wait reaches _failOpenMs, deltas are delivered again and the wait length is
            // reported. _broken stays set, so the next key frame still counts as a recovery.
            if (nowMs - _awaitingSinceMs >= _failOpenMs)
            {
                _awaitingKeyFrame = false;
                Interlocked.Increment(ref _failOpenEvents);
                return new FrameGateDecision(Deliver: true, RequestKeyFrame: false, -1L, nowMs - _awaitingSinceMs);
            }
            return Discard(TryConsumeRequest(nowMs));
        }
    }

    /// <summary>
    /// Counts the drop, marks the loss, and returns whether the caller should ask for a key frame
    /// now.
    /// </summary>
    public bool OnDeltaDropped(long nowMs)
    {
        lock (_lock)
        {
            Interlocked.Increment(ref _discardedFrames);
            EnterAwaiting(nowMs);
            return TryConsumeRequest(nowMs);
        }
    }

    /// <summary>
    /// The statistics counters are kept; only the ordering, awaiting and throttle state go back to
    /// their start values.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _watermark = 0L;
            _awaitingKeyFrame = false;
            _awaitingSinceMs = 0L;
            _staleRun = 0;
            _restartCandidate = 0L;
            _hasRequested = false;
            _lastRequestMs = 0L;
            _broken = false;
            _brokenSinceMs = 0L;
        }
    }

    private FrameGateDecision Discard(bool requestKeyFrame = false)
    {
        Interlocked.Increment(ref _discardedFrames);
        return new FrameGateDecision(Deliver: false, requestKeyFrame);
    }

    /// <summary>
    /// Every call counts a loss event, but both start times keep the earliest moment of the current
    /// outage.
    /// </summary>
    private void EnterAwaiting(long nowMs)
    {
        Interlocked.Increment(ref _lossEvents);
        if (!_broken)
        {
            _broken = true;
            _brokenSinceMs = nowMs;
        }
        if (!_awaitingKeyFrame)
        {
            _awaitingKeyFrame = true;
            _awaitingSinceMs = nowMs;
        }
    }

    /// <summary>
    /// The first request always passes, and after that at most one per interval. With an interval
    /// of 2000 and the last request at 1000, the next one passes at 3000.
    /// </summary>
    private bool TryConsumeRequest(long nowMs)
    {
        if (_hasRequested && nowMs - _lastRequestMs < _requestIntervalMs)
        {
            return false;
        }
        _hasRequested = true;
        _lastRequestMs = nowMs;
        return true;
    }
}
/// <summary>
/// Both sides must lie in 1..16384, and the product is taken in long so it cannot overflow int. For
/// example, 16384x16384 passes the side check but, at 268,435,456 pixels, exceeds MaxPixels and is
/// rejected.
/// </summary>
public static class FrameGeometry
{
    public const int MaxDimension = 16384;

    public const long MaxPixels = 33177600L;

    public static bool IsPlausible(int width, int height)
    {
        if (width > 0 && height > 0 && width <= MaxDimension && height <= MaxDimension)
        {
            return (long)width * (long)height <= MaxPixels;
        }
        return false;
    }
}
