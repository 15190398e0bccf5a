using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RemoteDesktop.Shared.Telemetry;

/// <summary>
/// Latency statistics from input-to-frame correlation.
/// </summary>
public sealed record LatencyStats(
    int SampleCount,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MinMs,
    double MaxMs,
    double MeanMs,
    long TotalInputs,
    long TotalFrames,
    long CorrelatedFrames,
    double P90Ms = 0,
    // Sample standard deviation: the squared-deviation sum is divided by N - 1.
    double StdDevMs = 0,
    long TimedOutCount = 0,
    long MatchedInputs = 0,
    int CorrelationWindowMs = 0)
{
    /// <summary>
    /// Percentage of rendered frames that matched at least one recent input.
    /// This is a BEST-EFFORT guess, not causal: with no per-frame identity the tracker can
    /// only say "an input happened this recently", so a low rate means inputs that idle in
    /// the window, not necessarily frames never linked to their own input. Read together
    /// with <see cref="InputMatchRate"/> and <see cref="TimedOutCount"/>.
    /// </summary>
    public double CorrelationRate => TotalFrames > 0 ? 100.0 * CorrelatedFrames / TotalFrames : 0;

    /// <summary>Percentage of inputs that resolved to a rendered frame within the window.</summary>
    public double InputMatchRate => (MatchedInputs + TimedOutCount) > 0
        ? 100.0 * MatchedInputs / (MatchedInputs + TimedOutCount)
        : 0;
}

/// <summary>
/// Tracks input-to-frame latency by correlating input events with frame renders.
/// Thread-safe for concurrent input/render calls.
/// </summary>
public sealed class InputToFrameLatencyTracker
{
    /// <summary>
    /// Once this many samples are held, each new sample evicts the oldest, so statistics describe
    /// the most recent 8192 correlated frames.
    /// </summary>
    private const int SampleBufferSize = 8192;

    /// <summary>Default correlation window in milliseconds.</summary>
    public const int DefaultCorrelationWindowMs = 1000;

    /// <summary>Upper bound for the correlation window, so ms can't overflow TimeSpan.Ticks.</summary>
    public const int MaxCorrelationWindowMs = 60000;

    private readonly object _lock = new();
    private readonly List<long> _pendingInputs = new();
    private readonly ConcurrentQueue<double> _samples = new();
    /// <summary>
    /// Derived once from the validated window. For example, 1000 ms gives 10,000,000 ticks at
    /// 10,000 ticks per millisecond.
    /// </summary>
    private readonly long _windowTicks;

    private long _totalInputs;
    private long _totalFrames;
    private long _correlatedFrames;
    private long _matchedInputs;
    private long _timedOutInputs;

    // Latest event timestamp seen, and the Stopwatch tick count at that moment, so stale
    // inputs can still be expired when a snapshot is taken while no new events arrive.
    private long _lastEventTicks;
    /// <summary>
    /// Reset sets this to 0, so the first event afterwards always passes the "&gt;=" check in
    /// NoteEventLocked and re-seeds it.
    /// </summary>
    private long _lastEventStopwatch;

    /// <param name="correlationWindowMs">
    /// Maximum time in milliseconds to correlate an input to a frame. Inputs older than this
    /// are expired and counted as timed out. Default: 1000 ms. Must be in [1, 60000].
    /// </param>
    public InputToFrameLatencyTracker(int correlationWindowMs = DefaultCorrelationWindowMs)
    {
        // The window must stay positive, because a window of 0 or less would put the cutoff at or
        // after "now" and expire every pending input at once.
        if (correlationWindowMs < 1 || correlationWindowMs > MaxCorrelationWindowMs)
            throw new ArgumentOutOfRangeException(
                nameof(correlationWindowMs),
                correlationWindowMs,
                $"Correlation window must be between 1 and {MaxCorrelationWindowMs} ms.");

        CorrelationWindowMs = correlationWindowMs;
        _windowTicks = TimeSpan.FromMilliseconds(correlationWindowMs).Ticks;
    }

    /// <summary>The correlation window used by this tracker, in milliseconds.</summary>
    public int CorrelationWindowMs { get; }

    /// <summary>How many input events expired without a matching frame so far (since last Reset).</summary>
    public long TimedOutCount { get { lock (_lock) return _timedOutInputs; } }

    /// <summary>Total inputs that had a matching frame so far (since last Reset).</summary>
    public long MatchedInputCount { get { lock (_lock) return _matchedInputs; } }

    /// <summary>
    /// Records an input event with an explicit timestamp (UTC ticks). The caller should
    /// capture the timestamp BEFORE sending the network request, not after.
    /// </summary>
    public void RecordInputSent(long utcTicks)
    {
        lock (_lock)
        {
            NoteEventLocked(utcTicks);
            // Expiry runs before the Add, so the new input is never compared against its own
            // timestamp.
            ExpireStaleLocked(utcTicks);
            _pendingInputs.Add(utcTicks);
            _totalInputs++;
        }
    }

    /// <summary>
    /// Records an input event using the current wall-clock time. Prefer the
    /// <see cref="long"/>-ticks overload when you already have a timestamp so measurement
    /// of the window doesn't depend on clock-query overhead.
    /// </summary>
    public void RecordInputSent()
    {
        RecordInputSent(DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Records a frame render and correlates it with matching inputs.
    /// With an explicit timestamp.
    /// </summary>
    public double? RecordFrameRendered(long utcTicks)
    {
        double latencyMs;

        lock (_lock)
        {
            // Every frame is counted, including frames that return null, so TotalFrames is the
            // denominator of CorrelationRate.
            _totalFrames++;
            NoteEventLocked(utcTicks);
            // Expiry comes before matching, so a frame can never claim an input older than the
            // window.
            ExpireStaleLocked(utcTicks);

            if (_pendingInputs.Count == 0)
                return null;

            long earliest = long.MaxValue;
            var matchedCount = 0;

            // Claim every pending input that happened before this frame (iterate backwards
            // so RemoveAt doesn't shift indices of the ones still to examine).
            for (var i = _pendingInputs.Count - 1; i >= 0; i--)
            {
                var t = _pendingInputs[i];
                // An input stamped after this frame is left pending for a later frame, because a
                // frame drawn before an input cannot show it.
                if (t > utcTicks) continue;
                if (t < earliest) earliest = t;
                matchedCount++;
                // All eligible inputs are consumed by this one frame, but only one sample is
                // recorded, measured from the earliest. For example, inputs at 10 ms and 40 ms
                // matched by a frame at 70 ms give one sample of 60 ms and add 2 to matched
                // inputs.
                _pendingInputs.RemoveAt(i);
            }

            if (matchedCount == 0)
                return null;

            _matchedInputs += matchedCount;
            _correlatedFrames++;

            latencyMs = TimeSpan.FromTicks(utcTicks - earliest).TotalMilliseconds;
        }

        // Runs outside the lock. The ConcurrentQueue handles concurrent enqueues itself, and the
        // frame counters are already updated.
        AddSample(latencyMs);

        return latencyMs;
    }

    /// <summary>
    /// Records a frame render using the current wall-clock time. Prefer the
    /// <see cref="long"/>-ticks overload when you already have a frame timestamp.
    /// </summary>
    public double? RecordFrameRendered()
    {
        return RecordFrameRendered(DateTime.UtcNow.Ticks);
    }

    private void NoteEventLocked(long utcTicks)
    {
        // Only forward-moving timestamps are kept, so an out-of-order earlier event cannot pull
        // the snapshot's estimated "now" backwards.
        if (utcTicks >= _lastEventTicks)
        {
            _lastEventTicks = utcTicks;
            _lastEventStopwatch = Stopwatch.GetTimestamp();
        }
    }

    private void ExpireStaleLocked(long nowTicks)
    {
        var cutoff = nowTicks - _windowTicks;
        // The strict "<" keeps an input whose age is exactly the window length. The number removed
        // is added to the timed-out count.
        _timedOutInputs += _pendingInputs.RemoveAll(t => t < cutoff);
    }

    /// <summary>
    /// Appends a sample, trimming the oldest once the buffer exceeds SampleBufferSize.
    /// </summary>
    private void AddSample(double latencyMs)
    {
        _samples.Enqueue(latencyMs);
        // The count check and the dequeue are separate steps, so under concurrent adds the queue
        // may briefly hold more than the limit, or be trimmed below it.
        while (_samples.Count > SampleBufferSize)
            _samples.TryDequeue(out _);
    }

    /// <summary>
    /// Captures the recorded latency samples and computes summary statistics.
    /// Statistics are null if fewer than 10 samples have been collected.
    /// </summary>
    public LatencyStats? GetStats()
    {
        return CaptureSnapshot().Stats;
    }

    /// <summary>Returns a snapshot of all recorded latency samples.</summary>
    public IReadOnlyList<double> GetRawSamples()
    {
        // Reads the queue without taking the lock, so the result may not line up with the
        // counters. CaptureSnapshot gives a consistent pair.
        return [.. _samples];
    }

    /// <summary>
    /// Captures the current samples + stats atomically, under ONE lock, so the
    /// raw-samples export and the summary stats always describe the same instant.
    /// Calling GetRawSamples() and GetStats() separately can race: an input/frame
    /// arriving between the two reads leaves the CSV's sample count out of
    /// sync with the stats' SampleCount. Use this when both are needed (e.g. a report dump).
    /// </summary>
    public (LatencyStats? Stats, IReadOnlyList<double> RawSamples) CaptureSnapshot()
    {
        long totalInputs, totalFrames, correlatedFrames, matchedInputs, timedOutInputs;
        double[] samples;

        lock (_lock)
        {
            // Expire here, not only on the next input/frame event: if no further events
            // arrive, nothing else would drive Expire and stale inputs would linger in
            // _pendingInputs indefinitely.
            if (_pendingInputs.Count > 0)
            {
                // Estimates the current wall-clock time by adding the monotonic time elapsed since
                // the last event to that event's timestamp. This keeps the estimate free of
                // wall-clock jumps and of any skew in caller-supplied timestamps.
                var elapsed = Stopwatch.GetElapsedTime(_lastEventStopwatch).Ticks;
                ExpireStaleLocked(_lastEventTicks + elapsed);
            }

            totalInputs = _totalInputs;
            totalFrames = _totalFrames;
            correlatedFrames = _correlatedFrames;
            matchedInputs = _matchedInputs;
            timedOutInputs = _timedOutInputs;
            // The samples are copied under the lock, so they match the counters captured above.
            // The sorting and arithmetic then run outside the lock.
            samples = [.. _samples];
        }

        var stats = ComputeStats(samples, totalInputs, totalFrames, correlatedFrames, matchedInputs, timedOutInputs, CorrelationWindowMs);
        return (stats, samples);
    }

    private static LatencyStats? ComputeStats(IReadOnlyList<double> samples, long totalInputs, long totalFrames,
        long correlatedFrames, long matchedInputs, long timedOutInputs, int windowMs)
    {
        // Returns null when there are fewer than 10 samples, including when there are none. The
        // exporter's text for this case depends on the same threshold.
        if (samples.Count < 10) return null;

        // Sorts a copy, so the returned raw samples keep their arrival order.
        var sorted = samples.ToArray();
        Array.Sort(sorted);

        double mean = sorted.Average();

        return new LatencyStats(
            sorted.Length,
            Percentile(sorted, 0.50),
            Percentile(sorted, 0.95),
            Percentile(sorted, 0.99),
            sorted[0],
            sorted[^1],
            mean,
            totalInputs,
            totalFrames,
            correlatedFrames,
            Percentile(sorted, 0.90),
            StdDev(sorted, mean),
            timedOutInputs,
            matchedInputs,
            windowMs);
    }

    /// <summary>Clears all pending inputs and recorded samples.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _pendingInputs.Clear();
            while (_samples.TryDequeue(out _)) { }
            _totalInputs = 0;
            _totalFrames = 0;
            _correlatedFrames = 0;
            _matchedInputs = 0;
            _timedOutInputs = 0;
            _lastEventTicks = 0;
            _lastEventStopwatch = 0;
        }
    }

    /// <summary>
    /// Nearest-rank percentile without interpolation:
    /// index = ceil(p * N) - 1, clamped to [0, N-1].
    /// </summary>
    private static double Percentile(double[] sortedSamples, double p)
    {
        if (sortedSamples.Length == 0)
            return 0;

        // Example: p = 0.95 and N = 10 give ceil(9.5) - 1 = 9, which is the maximum. With fewer
        // than 100 samples, the 99th percentile always equals the maximum.
        var index = (int)Math.Ceiling(p * sortedSamples.Length) - 1;
        if (index < 0) index = 0;
        if (index >= sortedSamples.Length) index = sortedSamples.Length - 1;
        return sortedSamples[index];
    }

    /// <summary>
    /// Sample standard deviation (divides by N-1). Returns 0 for fewer than 2 samples.
    /// </summary>
    private static double StdDev(double[] samples, double mean)
    {
        // A single sample would divide by N - 1 = 0, so fewer than two samples returns 0.
        if (samples.Length < 2) return 0;
        double sumOfSquares = 0;
        foreach (var s in samples)
        {
            var diff = s - mean;
            sumOfSquares += diff * diff;
        }
        return Math.Sqrt(sumOfSquares / (samples.Length - 1));
    }
}
