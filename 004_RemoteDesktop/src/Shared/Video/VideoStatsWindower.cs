namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Converts CUMULATIVE loss/drop counters into per-report WINDOW values using the counter
/// deltas. When a counter pair is unusable for the window, the caller's fallback values
/// are carried instead.
///
/// Pure delta/carry logic.
/// </summary>
public sealed class VideoStatsWindower
{
    private bool _hasPreviousSnapshot;
    private long _prevLost;
    private long _prevReceived;
    private long _prevDropped;
    private long _prevDecoded;

    /// <summary>Forget the previous snapshot (session restart re-seeds from the new cumulative base).</summary>
    public void Reset() => _hasPreviousSnapshot = false;

    /// <summary>
    /// The window since the previous Window()/Reset() call.
    /// <paramref name="packetsLost"/>/<paramref name="packetsReceived"/>: cumulative packet
    /// counters. <paramref name="framesDropped"/>/<paramref name="framesDecoded"/>: cumulative
    /// frame counters.
    ///
    /// Returns the three values. Each one falls back to the caller's value when its
    /// counters give no usable delta this window:
    ///  * the first window after a reset (no previous snapshot);
    ///  * loss: packets lost going backwards, or no packets received this window;
    ///  * frames: either counter going backwards, or no frames counted this window.
    /// </summary>
    public (double lossPct, double droppedFrames, double decodedFrames) Window(
        long packetsLost, long packetsReceived, long framesDropped, long framesDecoded,
        double fallbackLossPct, double fallbackFramesDropped, double fallbackFramesDecoded)
    {
        double lossPct = fallbackLossPct, dropped = fallbackFramesDropped, decoded = fallbackFramesDecoded;
        if (_hasPreviousSnapshot)
        {
            var dLost = packetsLost - _prevLost;
            var dReceived = packetsReceived - _prevReceived;
            // A negative delta (counter reset) or a window with no received packets carries
            // no usable loss percentage.
            var lossDeltaUsable = dLost >= 0 && dReceived > 0;

            if (lossDeltaUsable)
            {
                var totalForWindow = dReceived + dLost;
                // e.g. 5 lost and 95 received in the window gives 5%.
                lossPct = totalForWindow > 0 ? dLost * 100.0 / totalForWindow : 0.0;
            }

            var dDropped = framesDropped - _prevDropped;
            var dDecoded = framesDecoded - _prevDecoded;
            // A window with no frames at all keeps the fallback rather than reporting zero drops.
            if (dDropped >= 0 && dDecoded >= 0 && dDropped + dDecoded > 0)
            {
                dropped = dDropped;
                decoded = dDecoded;
            }
        }

        // The snapshot is stored even when a delta was rejected, so after a counter reset the next
        // window measures from the new base.
        _prevLost = packetsLost;
        _prevReceived = packetsReceived;
        _prevDropped = framesDropped;
        _prevDecoded = framesDecoded;
        _hasPreviousSnapshot = true;
        return (lossPct, dropped, decoded);
    }
}
