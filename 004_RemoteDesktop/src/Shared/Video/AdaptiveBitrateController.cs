using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Adaptive bitrate and frame rate controller that adjusts encoding parameters based on network conditions.
/// </summary>
public class AdaptiveBitrateController
{
    // Current settings (mutable - adjusted dynamically)
    private int _currentBitrate;
    private int _currentFps;
    
    // Target settings (what the controller is trying to achieve)
    private int _targetBitrate;
    private int _targetFps;

    // Bounds - changeable at runtime via ApplyPreset.
    private int _minBitrate;
    private int _maxBitrate;
    private int _minFps;
    private int _maxFps;

    // Active quality preset (auto by default = adaptive controller drives).
    private RemoteDesktop.Shared.Models.QualityPreset _currentPreset = RemoteDesktop.Shared.Models.QualityPreset.Auto;

    // Hard ceiling on egress bitrate (0 = no cap). Independent of the
    // preset/auto bounds.
    private int _bandwidthCapBps = 0;

    private const int SampleWindowSize = 200; // Track last 200 frames (~3 sec at 60fps for better stability)
    private const double HighLatencyThresholdMs = 150; // High latency
    private const double LowLatencyThresholdMs = 50; // Excellent = <50ms
    private const double HighPacketLossThreshold = 0.05; // 5% packet loss
    private const double LowPacketLossThreshold = 0.01; // 1% packet loss

    // An average RTT above this is treated as Fair even without loss.
    private const double ExtremeLatencyThresholdMs = 2000;
    
    // Update frequency in milliseconds
    private const double UpdateIntervalMs = 1000; // Check conditions every 1s for stability

    // Maximum frame age for matching an ack that carries no trusted frame
    // number, and minimum frame age before a missing ack counts as a loss.
    private const double AckGracePeriodMs = 1200;

    // Length of the loss-measurement window that follows the grace period.
    private const double MatureLossWindowMs = 2000;

    // Frame number used together with AckExactTrustMarkerTimestampMs to mark
    // that the client echoes exact frame numbers.
    public const int AckCountModeFrameNumber = 0;

    // Timestamp value used together with AckCountModeFrameNumber as the
    // exact-ack trust marker.
    public const long AckExactTrustMarkerTimestampMs = -2;

    // Volatile: written and read from different threads without _lock.
    private volatile bool _exactAckTrusted = false;
    
    // Multipliers for adjustments (more conservative for stability)
    private const double DecreaseMultiplier = 0.8; // Reduce by 20%
    private const double IncreaseMultiplier = 1.1; // Increase by 10% (was 25%)
    // FPS adjustment: fixed 10fps steps, both down and up.
    private const int FpsStep = 10;

    // Resolution downscaling counters.
    private const int PoorCountThreshold = 3;
    private const int ExcellentCountThreshold = 5;
    private int _sustainedPoorCount;
    private int _sustainedExcellentCount;

    // Consecutive clean-Good cycles needed before a recovery step
    // (FPS/bitrate) or a resolution restore.
    private const int GoodRecoveryCountThreshold = 10;
    private const int GoodResolutionCountThreshold = 15;
    private int _sustainedCleanGoodCount;
    private int _sustainedCleanGoodResolutionCount;
    
    public event Action<int>? OnBitrateChanged;
    public event Action<int>? OnFpsChanged;
    public event Action<double>? OnResolutionScaleChanged;

    public int CurrentBitrate => _currentBitrate;
    public int CurrentFps => _currentFps;
    public NetworkQuality CurrentQuality { get; private set; } = NetworkQuality.Good;

    // Client-reported network quality. Consulted in AdjustSettings() as a
    // second opinion alongside host-side stats. Reports older than
    // ClientReportStaleMs are ignored.
    //
    // Stored as ONE packed long ((uint tickCount << 32) | uint quality) so
    // the writer and reader can never tear between the quality enum and its
    // timestamp — see RecordClientReportedQuality / AdjustSettings.
    private const int ClientQualityUnset = -1;
    private const long ClientReportStaleMs = 3000;
    private long _clientReportedPacked = PackClientReport(ClientQualityUnset, 0);

    public AdaptiveBitrateController(AdaptiveBitrateSettings settings)
    {
        _minBitrate = settings.MinBitrate;
        _maxBitrate = settings.MaxBitrate;
        _minFps = settings.MinFps;
        _maxFps = settings.MaxFps;
        _currentBitrate = settings.InitialBitrate;
        _targetBitrate = settings.InitialBitrate;
        _currentFps = settings.InitialFps;
        _targetFps = settings.InitialFps;
    }

    private readonly ConcurrentQueue<FrameStats> _recentFrames = new();
    private readonly object _lock = new();
    private readonly Stopwatch _updateTimer = Stopwatch.StartNew();

    /// <summary>
    /// Record statistics for a sent frame.
    /// </summary>
    public void RecordFrameSent(FrameStats stats)
    {
        // Enqueue and trim are not under _lock, so the window can briefly exceed SampleWindowSize;
        // a reader may see up to one extra frame per concurrent writer.
        _recentFrames.Enqueue(stats);

        // Keep only recent frames
        while (_recentFrames.Count > SampleWindowSize)
        {
            _recentFrames.TryDequeue(out _);
        }

        // Periodically evaluate and adjust
        if (_updateTimer.ElapsedMilliseconds >= UpdateIntervalMs)
        {
            // The timer restarts after AdjustSettings, so a pass that returns early for too few
            // samples still uses up the interval.
            AdjustSettings();
            _updateTimer.Restart();
        }
    }

    /// <summary>
    /// Record frame acknowledgment from client (for round-trip time calculation).
    /// </summary>
    public void RecordFrameAck(int frameNumber, double roundTripTimeMs)
    {
        // Find the frame and update its RTT
        var frames = _recentFrames.ToArray();
        // Searches newest first, so when a frame number repeats in the window, the latest send is
        // the one marked.
        for (int i = frames.Length - 1; i >= 0; i--)
        {
            if (frames[i].FrameNumber == frameNumber)
            {
                // FrameStats is a class, so the array from ToArray holds the same objects as the
                // queue and this write is seen by later snapshots.
                frames[i].RoundTripTimeMs = roundTripTimeMs;
                frames[i].Acknowledged = true;
                break;
            }
        }
    }

    private static long PackClientReport(int quality, int tickCount)
        => ((long)(uint)tickCount << 32) | (uint)quality;

    private static (int quality, int tickCount) UnpackClientReport(long packed)
        => ((int)(uint)(packed & 0xFFFFFFFFL), (int)(uint)(packed >> 32));

    /// <summary>
    /// Record the client's own measured network quality. The classified
    /// result is published atomically and read inside AdjustSettings.
    /// </summary>
    public void RecordClientReportedQuality(double rttMs, double lossPct,
        double framesDropped, double framesDecoded)
    {
        const double ClientHighLossThreshold = 0.05;
        const double ClientModerateLossThreshold = 0.02;
        const double ClientLowLossThreshold = 0.005;
        // Dropped frames over decoded frames, so 3 dropped out of 100 decoded gives 0.03; no
        // decoded frames counts as no loss rather than a divide by zero.
        double lossRate = framesDecoded > 0 ? framesDropped / framesDecoded : 0;

        NetworkQuality clientQuality;
        // lossPct is compared in percent (5 = 5%), while lossRate is a fraction; the two scales
        // must stay apart.
        if (rttMs > HighLatencyThresholdMs || lossPct > 5 || lossRate > ClientHighLossThreshold)
            clientQuality = NetworkQuality.Poor;
        else if (rttMs > 100 || lossPct > 3 || lossRate > ClientModerateLossThreshold)
            clientQuality = NetworkQuality.Fair;
        else if (rttMs < LowLatencyThresholdMs && lossPct < 1 && lossRate < ClientLowLossThreshold)
            clientQuality = NetworkQuality.Excellent;
        else
            clientQuality = NetworkQuality.Good;

        // Environment.TickCount wraps about every 49.7 days; the staleness check in AdjustSettings
        // uses unchecked subtraction so the wrap doesn't break the age.
        long packed = PackClientReport((int)clientQuality, Environment.TickCount);
        // One atomic write of quality and timestamp together, so AdjustSettings never pairs a new
        // quality with an old time.
        Interlocked.Exchange(ref _clientReportedPacked, packed);
    }

    /// <summary>
    /// Record a frame acknowledgment without a client timestamp.
    /// </summary>
    public double RecordFrameAckByTime(int frameNumber)
    {
        // Timestamp 0 never equals the trust marker, so this overload can't latch exact-ack mode.
        return RecordFrameAckByTime(frameNumber, 0);
    }

    /// <summary>
    /// Record a frame acknowledgment and compute its RTT from the frame's
    /// send time.
    ///
    /// <see cref="AckCountModeFrameNumber"/> together with
    /// <see cref="AckExactTrustMarkerTimestampMs"/> marks the client as
    /// echoing exact frame numbers: the mode is latched and nothing is
    /// recorded. Once latched, acks are matched by frame number. Before
    /// that, the oldest unacknowledged frame no older than AckGracePeriodMs
    /// is taken as the acknowledged one.
    /// Returns RTT in ms, or -1 if the ack couldn't be matched.
    /// </summary>
    public double RecordFrameAckByTime(int frameNumber, long clientTimestampMs)
    {
        // Only the exact pair (0, -2) latches trust; frame number 0 with any other timestamp falls
        // through to normal matching.
        if (frameNumber == AckCountModeFrameNumber && clientTimestampMs == AckExactTrustMarkerTimestampMs)
        {
            // The latch stays set until Reset or ResetForNewSession.
            _exactAckTrusted = true;
            return -1;
        }

        var now = DateTime.UtcNow;
        var frames = _recentFrames.ToArray();

        // Trusted path: frame-number-keyed lookup. A non-positive frame
        // number is not a valid key — never look it up.
        if (_exactAckTrusted && frameNumber > 0)
        {
            for (int i = frames.Length - 1; i >= 0; i--)
            {
                if (frames[i].FrameNumber == frameNumber)
                {
                    double rtt = (now - frames[i].SentTime).TotalMilliseconds;
                    // A negative RTT, or one over 10 s, is rejected and leaves the frame
                    // unacknowledged, so it can still count toward loss.
                    if (rtt < 0 || rtt > 10_000)
                        return -1; // junk-RTT sanity cap
                    frames[i].RoundTripTimeMs = rtt;
                    frames[i].Acknowledged = true;
                    return rtt;
                }
            }
            // No match — return -1 without falling through to the
            // positional fallback.
            return -1;
        }

        // Fallback: resolve positionally against the oldest unacknowledged
        // frame that is still within the grace period.
        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i].Acknowledged) continue;
            double frameAgeMs = (now - frames[i].SentTime).TotalMilliseconds;
            if (frameAgeMs < 0 || frameAgeMs > AckGracePeriodMs) continue;

            // Positional RTT is the frame's age when the ack arrives, so it is only as accurate as
            // the assumption that acks come back in order.
            frames[i].RoundTripTimeMs = frameAgeMs;
            frames[i].Acknowledged = true;
            return frameAgeMs;
        }
        return -1;
    }

    /// <summary>
    /// Force an immediate adjustment pass, bypassing the normal 1-second
    /// update cadence.
    /// </summary>
    public void ForceUpdate()
    {
        AdjustSettings();
    }

    /// <summary>
    /// Currently-applied quality preset. Auto = adaptive controller drives
    /// bitrate/FPS; explicit tiers pin clamp bounds and ramp toward them.
    /// </summary>
    public RemoteDesktop.Shared.Models.QualityPreset CurrentPreset
    {
        get { lock (_lock) return _currentPreset; }
    }

    /// <summary>
    /// Currently-set bitrate cap in bits/sec (0 = none). Read under the
    /// controller's main lock.
    /// </summary>
    public int BandwidthCapBps
    {
        get { lock (_lock) return _bandwidthCapBps; }
    }

    /// <summary>
    /// Set a hard ceiling on egress bitrate, regardless of what the preset/
    /// auto bounds would otherwise allow. 0 clears the cap. If the currently
    /// applied bitrate already exceeds the new ceiling, it is clamped down
    /// immediately rather than waiting for the next adaptive decision.
    /// </summary>
    public void SetBandwidthCap(int capBps)
    {
        lock (_lock)
        {
            // A positive cap is raised to at least _minBitrate so the cap can never sit below the
            // floor; for example, a cap of 500000 with a floor of 1500000 becomes 1500000.
            _bandwidthCapBps = capBps <= 0 ? 0 : Math.Max(capBps, _minBitrate);
            int effectiveMax = EffectiveMaxBitrate();
            // Only lowers the bitrate; raising the cap leaves the bitrate where it is until the
            // adaptive loop climbs.
            if (_currentBitrate > effectiveMax)
            {
                _targetBitrate = effectiveMax;
                // ApplyChanges only takes a bitrate change larger than 10% of the current value,
                // so the clamp is applied directly here before it runs.
                _currentBitrate = effectiveMax;
                OnBitrateChanged?.Invoke(_currentBitrate);
                ApplyChanges();
            }
        }
    }

    /// <summary>
    /// The current maximum allowed bitrate after applying any bandwidth cap.
    /// </summary>
    public int EffectiveMaxBitrate()
    {
        // Called both inside and outside _lock; the public call is an unlocked read.
        if (_bandwidthCapBps <= 0) return _maxBitrate;
        return Math.Min(_maxBitrate, _bandwidthCapBps);
    }

    /// <summary>
    /// Decide whether the host encoder should be recreated *now* at the
    /// latest target bitrate, given the bitrate it was opened at.
    ///
    /// Two triggers, each requiring at least 750 kbps of difference:
    ///   1. Bitrate DROP (target at or below 65% of open bitrate), with a
    ///      4s floor since the last recreate.
    ///   2. Bitrate INCREASE (target at or above 150% of open bitrate), with
    ///      a 10s floor since the last recreate.
    /// </summary>
    public static bool ShouldRecreateForBitrate(
        int targetBitrate,
        int openBitrate,
        double secondsSinceLastRecreate,
        out bool isDrop)
    {
        isDrop = false;
        if (targetBitrate <= 0 || openBitrate <= 0)
            return false;

        const int minDeltaBps = 750_000;
        // For example, open 2000000 and target 1300000 is a 700000 difference, under 750000, so
        // there is no recreate even though that is exactly 65%.
        if (Math.Abs(targetBitrate - openBitrate) < minDeltaBps)
            return false;

        const double dropThreshold = 0.65;
        const double increaseThreshold = 1.5;
        // For example, open 4000000 drops at a target of 2600000 or less, and increases at 6000000
        // or more.
        bool drop = targetBitrate <= openBitrate * dropThreshold;
        bool increase = targetBitrate >= openBitrate * increaseThreshold;
        if (!drop && !increase)
            return false;

        // isDrop is set before the interval check, so it can be true even when the method returns
        // false.
        isDrop = drop;
        // Drops stay responsive (4s); increases wait longer.
        double minIntervalSec = drop ? 4.0 : 10.0;
        if (secondsSinceLastRecreate < minIntervalSec)
            return false;

        return true;
    }

    /// <summary>
    /// Set preset and apply the tier's clamp bounds + ramp toward the tier's
    /// representative starting point. Auto preset resumes adaptive control
    /// from the Normal/default bounds.
    /// </summary>
    public void ApplyPreset(RemoteDesktop.Shared.Models.QualityPreset preset)
    {
        lock (_lock)
        {
            _currentPreset = preset;
            var clamp = MapPresetToClamp(preset);
            // Bounds are replaced without moving _currentBitrate or _currentFps; they only move
            // toward the new targets through ApplyChanges.
            _minBitrate = clamp.MinBitrate;
            _maxBitrate = clamp.MaxBitrate;
            _minFps = clamp.MinFps;
            _maxFps = clamp.MaxFps;

            // The user's explicit bandwidth cap stays the hard ceiling; the
            // preset can't override it.
            int effectiveMax = EffectiveMaxBitrate();

            // Ramp toward tier's starting point inside the new bounds.
            _targetBitrate = Math.Clamp(clamp.InitialBitrate, Math.Min(_minBitrate, effectiveMax), effectiveMax);
            _targetFps = Math.Clamp(clamp.InitialFps, _minFps, _maxFps);

            // Explicit tiers other than Low restore full resolution.
            if (preset != RemoteDesktop.Shared.Models.QualityPreset.Auto && preset != RemoteDesktop.Shared.Models.QualityPreset.Low)
            {
                _resolutionTierIndex = 0;
                _sustainedPoorCount = 0;
                _sustainedExcellentCount = 0;
                // Raised even when the tier was already 0, and it fires inside _lock, so handlers
                // must not call back into locked members from another thread.
                OnResolutionScaleChanged?.Invoke(ResolutionTiers[0]);
            }

            // Because of the 10% jitter gate in ApplyChanges, a preset whose target bitrate is
            // within 10% of the current one doesn't change the bitrate.
            ApplyChanges();
        }
    }

    /// <summary>
    /// Maps a QualityPreset to its clamp settings (Auto → ABR defaults,
    /// Ultra → LAN settings).
    /// </summary>
    internal static AdaptiveBitrateSettings MapPresetToClamp(RemoteDesktop.Shared.Models.QualityPreset preset)
    {
        return preset switch
        {
            RemoteDesktop.Shared.Models.QualityPreset.Auto => AdaptiveBitrateSettings.CreateDefault(),
            RemoteDesktop.Shared.Models.QualityPreset.Low => new AdaptiveBitrateSettings
            {
                MinBitrate = 500_000,
                MaxBitrate = 2_000_000,
                InitialBitrate = 1_000_000,
                MinFps = 10,
                MaxFps = 20,
                InitialFps = 15,
            },
            RemoteDesktop.Shared.Models.QualityPreset.Medium => new AdaptiveBitrateSettings
            {
                MinBitrate = 1_000_000,
                MaxBitrate = 4_000_000,
                InitialBitrate = 2_500_000,
                MinFps = 15,
                MaxFps = 30,
                InitialFps = 24,
            },
            RemoteDesktop.Shared.Models.QualityPreset.High => new AdaptiveBitrateSettings
            {
                MinBitrate = 2_000_000,
                MaxBitrate = 8_000_000,
                InitialBitrate = 5_000_000,
                MinFps = 20,
                MaxFps = 30,
                InitialFps = 30,
            },
            RemoteDesktop.Shared.Models.QualityPreset.Ultra => AdaptiveBitrateSettings.CreateLan(),
            _ => AdaptiveBitrateSettings.CreateDefault(),
        };
    }

    private void AdjustSettings()
    {
        lock (_lock)
        {
            var frameArray = _recentFrames.ToArray();

            // Need minimum sample size for reliable statistics.
            if (frameArray.Length < 10)
                return;

            // Calculate averages — safe when no frame has been acked yet.
            var acked = frameArray.Where(f => f.Acknowledged).ToArray();
            // If no frame is acked, the average RTT is 0, which by itself would read as low
            // latency; in that case loss has to carry the verdict.
            double avgRtt = acked.Length > 0 ? acked.Average(f => f.RoundTripTimeMs) : 0;

            // Measured packet loss: frames old enough that their ACK should
            // have arrived (past AckGracePeriodMs) but still inside the loss
            // window. At least 10 such frames are needed for a loss reading.
            var now = DateTime.UtcNow;
            // Only frames aged 1200 to 3200 ms count: younger ones may still get an ack, and older
            // ones have left the window being judged.
            var matureFrames = frameArray
                .Where(f =>
                {
                    double frameAgeMs = (now - f.SentTime).TotalMilliseconds;
                    return frameAgeMs >= AckGracePeriodMs && frameAgeMs <= (AckGracePeriodMs + MatureLossWindowMs);
                })
                .ToArray();
            // Fewer than 10 mature frames means loss is taken as 0, not as unknown; cleanGood
            // checks the same count separately.
            double packetLoss = matureFrames.Length >= 10
                ? (double)(matureFrames.Length - matureFrames.Count(f => f.Acknowledged)) / matureFrames.Length
                : 0;

            // The window holds at least 10 frames here, so Average never throws.
            double avgEncodeTime = frameArray.Average(f => f.EncodeTimeMs);
            int avgFrameSize = (int)frameArray.Average(f => f.FrameSizeBytes);

            // Determine network quality
            NetworkQuality quality = DetermineQuality(avgRtt, packetLoss);

            // Client-reported cross-check: moves the host's verdict one step
            // toward the client's, and is ignored once the report is stale.
            var (clientQualityRaw, clientReportedAt) = UnpackClientReport(Interlocked.Read(ref _clientReportedPacked));
            // The unset marker (-1) and reports older than 3 s are ignored. The unchecked
            // subtraction keeps the age right across a TickCount wrap.
            if (clientQualityRaw != ClientQualityUnset &&
                unchecked(Environment.TickCount - clientReportedAt) <= ClientReportStaleMs)
            {
                var clientQuality = (NetworkQuality)clientQualityRaw;
                // Moves only one step toward the client's view, never jumps all the way. This
                // relies on the NetworkQuality values being 0 to 3, ordered from worst to best.
                if (clientQuality < quality) quality = (NetworkQuality)Math.Max(0, (int)quality - 1);
                else if (clientQuality > quality) quality = (NetworkQuality)Math.Min(3, (int)quality + 1);
            }

            CurrentQuality = quality;

            // "Clean Good" gate for full recovery: Good with enough mature
            // samples to trust the loss estimate and loss below 1%.
            bool cleanGood = quality == NetworkQuality.Good
                && matureFrames.Length >= 10
                && packetLoss < LowPacketLossThreshold;
            // Good but not clean resets this counter in the Good branch below instead.
            if (quality != NetworkQuality.Good)
                _sustainedCleanGoodCount = 0;

            switch (quality)
            {
                case NetworkQuality.Poor:
                    // Immediate reaction to poor network
                    if (_currentBitrate > _minBitrate)
                    {
                        // Poor cuts bitrate by 30%, harder than the 20% cut for Fair. For example,
                        // 5000000 becomes 3500000, and the 30% change easily passes the 10% gate.
                        _targetBitrate = Math.Max(_minBitrate, (int)(_currentBitrate * 0.7)); // Reduce 30%
                        _targetFps = _currentFps; // Keep FPS high (responsiveness)
                    }
                    else if (_currentFps > _minFps)
                    {
                        _targetBitrate = _currentBitrate;
                        // FPS only drops once bitrate is already at the floor; for example, 30 fps
                        // becomes 20, and never goes below _minFps.
                        _targetFps = Math.Max(_minFps, _currentFps - FpsStep); // Fallback: reduce FPS
                    }
                    break;

                case NetworkQuality.Fair:
                    // Gradual reduction
                    if (_currentBitrate > _minBitrate)
                    {
                        _targetBitrate = Math.Max(_minBitrate, (int)(_currentBitrate * DecreaseMultiplier));
                        _targetFps = _currentFps; // Keep FPS
                    }
                    else if (_currentFps > _minFps)
                    {
                        _targetBitrate = _currentBitrate;
                        _targetFps = Math.Max(_minFps, _currentFps - FpsStep);
                    }
                    break;

                case NetworkQuality.Good:
                    // Hold unless the link has been clean for long enough.
                    _targetBitrate = _currentBitrate;
                    _targetFps = _currentFps;
                    if (cleanGood)
                    {
                        _sustainedCleanGoodCount++;
                        // Full recovery, FPS-first: restore the frame rate
                        // before bitrate, after sustained clean evidence.
                        if (_sustainedCleanGoodCount >= GoodRecoveryCountThreshold)
                        {
                            _sustainedCleanGoodCount = 0;
                            if (_currentFps < _maxFps)
                            {
                                _targetFps = Math.Min(_maxFps, _currentFps + FpsStep);
                                // Bitrate holds this step
                            }
                            else
                            {
                                // Bitrate refills toward the EFFECTIVE ceiling,
                                // not _maxBitrate, so a bandwidth cap holds.
                                int effectiveMax = EffectiveMaxBitrate();
                                if (_currentBitrate < effectiveMax)
                                    _targetBitrate = Math.Min(effectiveMax, (int)(_currentBitrate * 1.2)); // Increase by 20%
                            }
                        }
                    }
                    else
                    {
                        _sustainedCleanGoodCount = 0;
                    }
                    break;

                case NetworkQuality.Excellent:
                    // Prefer FPS over bitrate when increasing
                    if (_currentFps < _maxFps)
                    {
                        _targetBitrate = _currentBitrate;
                        _targetFps = Math.Min(_maxFps, _currentFps + FpsStep);
                    }
                    else
                    {
                        // Increase bitrate if FPS is maxed — against the
                        // same effective ceiling as the recovery branch above.
                        int effectiveMax = EffectiveMaxBitrate();
                        if (_currentBitrate < effectiveMax)
                        {
                            _targetBitrate = Math.Min(effectiveMax, (int)(_currentBitrate * 1.2)); // Increase by 20%
                            _targetFps = _maxFps; // Keep FPS maxed
                        }
                    }
                    break;
            }

            // Enforce the effective ceiling on every code path.
            int effectiveMaxFinal = EffectiveMaxBitrate();
            // A safety clamp: the Poor and Fair branches never raise the target, but a target left
            // from before a cap change could still be above it.
            if (_targetBitrate > effectiveMaxFinal)
                _targetBitrate = effectiveMaxFinal;

            // Apply changes if thresholds met
            ApplyChanges();

            // Resolution downscaling based on sustained quality
            // Poor for 3s (3 adjustments at 1s interval) → downscale one tier
            // Excellent for 5s (5 adjustments) → restore one tier
            UpdateResolutionTier(quality, cleanGood);

            var tier = ResolutionTiers[_resolutionTierIndex];
            Console.WriteLine(
                $"ABR: Quality={quality}, Latency={avgRtt:F0}ms, " +
                    $"Loss={packetLoss:P1}, Bitrate={_currentBitrate/1_000_000.0:F1}Mbps, FPS={_currentFps}, ResScale={tier:F2}");
        }
    }

    // Resolution scale tiers: full, three quarters, half.
    private static readonly double[] ResolutionTiers = { 1.0, 0.75, 0.5 };
    private int _resolutionTierIndex;

    /// <summary>
    /// Sustained-quality resolution tier control: consecutive-sample counters
    /// avoid single transient blips triggering a tier change, and Good/Fair
    /// samples pull the Poor/Excellent counts down by one rather than
    /// resetting them to zero.
    /// </summary>
    private void UpdateResolutionTier(NetworkQuality quality, bool cleanGood = false)
    {
        if (quality == NetworkQuality.Poor)
        {
            _sustainedPoorCount++;
            // Poor clears the Excellent streak completely, while Good and Fair only lower it by
            // one.
            _sustainedExcellentCount = 0;
            _sustainedCleanGoodResolutionCount = 0;

            // At the lowest tier (0.5), the Poor count keeps growing without a limit.
            if (_sustainedPoorCount >= PoorCountThreshold && _resolutionTierIndex < ResolutionTiers.Length - 1)
            {
                _resolutionTierIndex++;
                _sustainedPoorCount = 0;
                OnResolutionScaleChanged?.Invoke(ResolutionTiers[_resolutionTierIndex]);
                Console.WriteLine($"ABR: Sustained Poor — dropping resolution to {ResolutionTiers[_resolutionTierIndex]:F2}× tier {_resolutionTierIndex}");
            }
        }
        else if (quality == NetworkQuality.Excellent)
        {
            _sustainedExcellentCount++;
            _sustainedPoorCount = 0;

            // Excellent restores after 5 passes, while clean Good needs 15; both counters can move
            // the same tier.
            if (_sustainedExcellentCount >= ExcellentCountThreshold && _resolutionTierIndex > 0)
            {
                _resolutionTierIndex--;
                _sustainedExcellentCount = 0;
                OnResolutionScaleChanged?.Invoke(ResolutionTiers[_resolutionTierIndex]);
                Console.WriteLine($"ABR: Sustained Excellent — restoring resolution to {ResolutionTiers[_resolutionTierIndex]:F2}× tier {_resolutionTierIndex}");
            }
        }
        else
        {
            // Good and Fair wear the streaks down one step at a time: Poor, Poor, Good, Poor
            // reaches 2 again, not 1.
            if (_sustainedPoorCount > 0)
                _sustainedPoorCount--;
            if (_sustainedExcellentCount > 0)
                _sustainedExcellentCount--;

            // Only a CLEAN Good pushes a downscaled stream back toward full
            // resolution.
            if (cleanGood)
            {
                _sustainedCleanGoodResolutionCount++;
                if (_sustainedCleanGoodResolutionCount >= GoodResolutionCountThreshold && _resolutionTierIndex > 0)
                {
                    _resolutionTierIndex--;
                    _sustainedCleanGoodResolutionCount = 0;
                    OnResolutionScaleChanged?.Invoke(ResolutionTiers[_resolutionTierIndex]);
                    Console.WriteLine($"ABR: Sustained clean Good — restoring resolution to {ResolutionTiers[_resolutionTierIndex]:F2}× tier {_resolutionTierIndex}");
                }
            }
            else
            {
                _sustainedCleanGoodResolutionCount = 0;
            }
        }
    }

    private NetworkQuality DetermineQuality(double avgLatency, double packetLoss)
    {
        // Check packet loss FIRST - even with low latency, high loss is bad.
        // 5% packet loss = Poor network.
        if (packetLoss > HighPacketLossThreshold)
            return NetworkQuality.Poor;

        // 3%+ packet loss or extreme latency is Fair.
        if (packetLoss > 0.03 || avgLatency > ExtremeLatencyThresholdMs)
            return NetworkQuality.Fair;

        // Excellent requires low latency AND low loss.
        if (avgLatency < LowLatencyThresholdMs && packetLoss < LowPacketLossThreshold)
            return NetworkQuality.Excellent;
        // RTT between 50 and 2000 ms with loss under 3% is Good, so HighLatencyThresholdMs is not
        // used in this check.
        return NetworkQuality.Good;
    }

    private void ApplyChanges()
    {
        // Only apply if change is significant (>10%) to avoid jitter, or if it reaches the floor
        if (Math.Abs(_targetBitrate - _currentBitrate) > _currentBitrate * 0.1
            || (_targetBitrate == _minBitrate && _currentBitrate > _minBitrate))
        {
            _currentBitrate = _targetBitrate;
            OnBitrateChanged?.Invoke(_currentBitrate);
        }

        if (_targetFps != _currentFps)
        {
            _currentFps = _targetFps;
            OnFpsChanged?.Invoke(_currentFps);
        }
    }

    /// <summary>
    /// Reset statistics (useful on reconnect or major changes).
    /// </summary>
    public void Reset(int bitrate, int fps)
    {
        lock (_lock)
        {
            while (_recentFrames.TryDequeue(out _)) { }
            _currentBitrate = bitrate;
            _targetBitrate = bitrate;
            _currentFps = fps;
            _targetFps = fps;
            CurrentQuality = NetworkQuality.Good;
            // Unlike ResetForNewSession, this also sets the current and target bitrate/FPS. The
            // resolution tier, the Poor and Excellent counters, the bounds and the cap are kept.
            _exactAckTrusted = false;
            _sustainedCleanGoodCount = 0;
            _sustainedCleanGoodResolutionCount = 0;
        }
    }

    /// <summary>
    /// Reset sample statistics ONLY — drops the rolling frame window and
    /// resets CurrentQuality to Good; bitrate, FPS, targets, bounds and
    /// counters are kept.
    /// </summary>
    public void ResetSamples()
    {
        lock (_lock)
        {
            // Clearing happens under _lock, but RecordFrameSent enqueues without it, so a frame
            // sent at the same time can survive the reset.
            while (_recentFrames.TryDequeue(out _)) { }
            CurrentQuality = NetworkQuality.Good;
        }
    }

    /// <summary>
    /// Reset per-session state: drops the rolling frame window, resets
    /// CurrentQuality, the exact-ack trust latch and the clean-Good counters.
    /// Current and target bitrate/FPS are kept.
    /// </summary>
    public void ResetForNewSession()
    {
        lock (_lock)
        {
            while (_recentFrames.TryDequeue(out _)) { }
            CurrentQuality = NetworkQuality.Good;
            _exactAckTrusted = false;
            _sustainedCleanGoodCount = 0;
            _sustainedCleanGoodResolutionCount = 0;
        }
    }
}

/// <summary>
/// Frame statistics for adaptive control.
/// </summary>
public class FrameStats
{
    public int FrameNumber { get; set; }
    public DateTime SentTime { get; set; }
    public double EncodeTimeMs { get; set; }
    public int FrameSizeBytes { get; set; }
    public double RoundTripTimeMs { get; set; }
    public bool Acknowledged { get; set; }
    public bool IsKeyFrame { get; set; }
}

/// <summary>
/// Adaptive bitrate settings.
/// </summary>
public class AdaptiveBitrateSettings
{
    public int MinBitrate { get; set; } = 1_500_000; // 1.5 Mbps — higher floor prevents blur when bandwidth drops below
    public int MaxBitrate { get; set; } = 10_000_000; // 10 Mbps
    public int InitialBitrate { get; set; } = 5_000_000; // 5 Mbps
    public int MinFps { get; set; } = 15;
    public int MaxFps { get; set; } = 60;
    public int InitialFps { get; set; } = 30;

    /// <summary>
    /// Create default settings for typical networks.
    /// </summary>
    public static AdaptiveBitrateSettings CreateDefault() => new();

    /// <summary>
    /// Create settings for low-bandwidth networks.
    /// </summary>
    public static AdaptiveBitrateSettings CreateLowBandwidth() => new()
    {
        MinBitrate = 200_000,  // 0.2 Mbps (lower bound for very constrained links)
        MaxBitrate = 2_000_000,  // 2 Mbps
        InitialBitrate = 1_000_000,  // 1 Mbps
        MinFps = 10,
        MaxFps = 30,
        InitialFps = 20
    };

    /// <summary>
    /// Create settings for local network.
    /// </summary>
    public static AdaptiveBitrateSettings CreateLan() => new()
    {
        MinBitrate = 1_000_000,  // 1 Mbps
        MaxBitrate = 20_000_000,  // 20 Mbps
        InitialBitrate = 5_000_000,  // 5 Mbps
        MinFps = 30,
        MaxFps = 60,
        InitialFps = 60
    };
}
