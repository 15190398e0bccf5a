using System;
using System.Threading;
using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Encapsulates video encoding logic for the agent.
/// Handles encoder initialization, ABR, JPEG fallback, and activity detection.
/// </summary>
public sealed class VideoEncodingService : IDisposable
{
    private IVideoEncoder? _encoder;
    private AdaptiveBitrateController? _bitrateController;
    private ActivityDetectionService? _activityDetection;
    private bool _useHardwareEncoder;
    private int _frameNumber;
    private volatile bool _forceNextKeyFrame; // Force next frame to be keyframe (e.g., after FPS change)
    private volatile int _abrTargetFps; // ABR-adjusted max FPS (0 = not initialized)
    private double _activeResolutionScale = 1.0; // ABR resolution scale (1.0 = native)
    private int _nativeWidth; // native capture width (before resolution scaling)
    private int _nativeHeight; // native capture height
    private int _pendingResolutionScalePermille; // Requested ABR scale, 0 = no change.
    private readonly object _encoderResetLock = new();
    private int _encoderOpenBitrate; // Bitrate the active encoder session was opened with.
    private int _latestAbrBitrate; // Latest ABR target from the controller event.
    private DateTime _lastBitrateRecreateUtc = DateTime.MinValue;
    private int _currentEncoderWidth; // Current encoder output width (may be scaled)
    private int _currentEncoderHeight; // Current encoder output height
    private bool _useNvencUltraLowLatency;
    private string? _captureAdapterDescription;

    public IVideoEncoder? Encoder => _encoder;
    public bool UseHardwareEncoder => _useHardwareEncoder;
    public AdaptiveBitrateController? BitrateController => _bitrateController;
    public ActivityDetectionService? ActivityDetection => _activityDetection;

    public event Action<int>? OnBitrateChanged;
    public event Action<int>? OnAbrFpsChanged;
    public event Action<int>? OnActivityFpsChanged;

    public void Initialize(int screenWidth, int screenHeight, int frameRate, int quality,
        int bitrateKbps = 0, string? captureAdapterDescription = null, bool useNvencUltraLowLatency = false)
    {
        _useNvencUltraLowLatency = useNvencUltraLowLatency;
        try
        {
            try { Console.WriteLine(VideoEncoderFactory.GetHardwareEncoderInfo()); } catch (Exception ex) { Console.WriteLine($"Hardware encoder detection skipped: {ex.Message}"); }
            _nativeWidth = screenWidth;
            _nativeHeight = screenHeight;
            var encoderSettings = EncoderSettings.CreateForRemoteDesktop(screenWidth, screenHeight, frameRate);
            encoderSettings.CaptureAdapterDescription = captureAdapterDescription;
            _captureAdapterDescription = captureAdapterDescription;

            // Use configured bitrate, default to 8 Mbps if not set
            var initialBitrate = bitrateKbps > 0 ? bitrateKbps * 1000 : 8_000_000;
            encoderSettings.Bitrate = initialBitrate;
            encoderSettings.Preset = EncoderPreset.Fast;
            encoderSettings.ZeroLatency = true; // Real-time streaming - no B-frames!
            encoderSettings.UltraLowLatencyMode = useNvencUltraLowLatency;

            _encoder = VideoEncoderFactory.CreateEncoder(encoderSettings);
            _useHardwareEncoder = _encoder.HardwareType != HardwareEncoderType.None;
            _encoderOpenBitrate = initialBitrate;
            _latestAbrBitrate = initialBitrate;
            _currentEncoderWidth = screenWidth;
            _currentEncoderHeight = screenHeight;

            // Initialize Adaptive Bitrate Controller
            var abrSettings = AdaptiveBitrateSettings.CreateLan();
            abrSettings.InitialBitrate = initialBitrate;
            abrSettings.InitialFps = frameRate;
            _bitrateController = new AdaptiveBitrateController(abrSettings);
            _bitrateController.OnBitrateChanged += newBitrate =>
            {
                // Serialise against encoder rebuilds.
                lock (_encoderResetLock)
                {
                    // FFmpeg encoders pick up the new bitrate in ApplyPendingEncoderBitrate.
                    if (_encoder is not FFmpegVideoEncoder)
                        _encoder?.UpdateSettings(bitrate: newBitrate);
                }
                // This is written after the lock is released. ApplyPendingEncoderBitrate reads it
                // with Volatile.Read from the frame thread.
                Volatile.Write(ref _latestAbrBitrate, newBitrate);
                OnBitrateChanged?.Invoke(newBitrate);
            };
            _abrTargetFps = frameRate;
            _bitrateController.OnFpsChanged += newFps =>
            {
                _abrTargetFps = newFps;
                OnAbrFpsChanged?.Invoke(newFps);
            };

            // Record the ABR resolution scale; ApplyPendingResolutionScale applies
            // it at the next frame boundary.
            _bitrateController.OnResolutionScaleChanged += scale =>
            {
                // The scale is stored in thousandths so the handoff to the frame thread can use
                // Interlocked.Exchange on an int. A value of zero means no pending change.
                _pendingResolutionScalePermille = (int)Math.Round(scale * 1000.0);
                Console.WriteLine($"[ABR] resolution scale change requested: {scale:F2}× (will apply on next frame)");
            };

            _activityDetection = new ActivityDetectionService(
                minFps: 15,
                maxFps: frameRate,
                idleTimeoutMs: 10000,
                changeThresholdPercent: 0.3
            );
            _activityDetection.OnFpsChanged += newFps => OnActivityFpsChanged?.Invoke(newFps);

            Console.WriteLine();
            Console.WriteLine("=== Video Encoder ===");
            Console.WriteLine($"  Encoder: {_encoder.EncoderName}");
            Console.WriteLine($"  Hardware: {(_useHardwareEncoder ? _encoder.HardwareType.ToString() : "None (Software)")}");
            Console.WriteLine($"  Codec: {_encoder.Codec}");
            Console.WriteLine($"  Bitrate: {encoderSettings.Bitrate / 1_000_000.0:F1} Mbps (adaptive)");
            Console.WriteLine($"  Features: Delta frames, keyframe interval");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"FFmpeg/H.264 encoder not available: {ex.Message}");
            Console.WriteLine("Using JPEG fallback encoder (good quality, higher bandwidth)");

            // Make a production fallback to JPEG loud in the logs.
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            if (string.Equals(environmentName, "Production", StringComparison.OrdinalIgnoreCase)
                || string.Equals(environmentName, "Docker", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(
                    $"[CRITICAL] Production agent fell back to JPEG — investigate FFmpeg deployment! " +
                    $"Exception={ex.GetType().Name}: {ex.Message}");
            }

            // Derive the JPEG quality from the configured bitrate and the frame
            // dimensions; an explicit quality setting acts as an upper bound.
            var abrBitrate = bitrateKbps > 0 ? bitrateKbps * 1000 : 8_000_000;

            var jpegQualityFromBitrate = VideoEncoderFactory.MapBitrateToJpegQuality(
                abrBitrate, frameRate, screenWidth, screenHeight);
            // An explicit quality can only lower the quality derived from the bitrate. A quality
            // of zero or less means the derived value is used.
            var jpegQualityFinal = quality > 0 ? Math.Min(quality, jpegQualityFromBitrate) : jpegQualityFromBitrate;

            _encoder = VideoEncoderFactory.CreateJpegFallbackEncoder(screenWidth, screenHeight, jpegQualityFinal);
            _currentEncoderWidth = screenWidth;
            _currentEncoderHeight = screenHeight;

            Console.WriteLine();
            Console.WriteLine("=== Video Encoder (Fallback) ===");
            Console.WriteLine($"  Encoder: {_encoder.EncoderName}");
            Console.WriteLine($"  Codec: JPEG");
            Console.WriteLine($"  Quality: {jpegQualityFinal}%");
            Console.WriteLine($"  Note: For better quality & lower bandwidth, add FFmpeg DLLs");
            _useHardwareEncoder = false;

            // Create the controller with the same initial bitrate and frame rate.
            var abrSettings = AdaptiveBitrateSettings.CreateLan();
            abrSettings.InitialBitrate = abrBitrate;
            abrSettings.InitialFps = frameRate;
            _bitrateController = new AdaptiveBitrateController(abrSettings);
            _abrTargetFps = frameRate;

            // Pass bitrate changes to the JPEG encoder so they are reflected
            // in actual output size.
            _bitrateController.OnBitrateChanged += (newBitrate) =>
            {
                lock (_encoderResetLock)
                {
                    // This runs under the lock so it cannot reach an encoder that another thread
                    // is disposing.
                    _encoder?.UpdateSettings(bitrate: newBitrate);
                }
                OnBitrateChanged?.Invoke(newBitrate);
            };
            _bitrateController.OnFpsChanged += (newFps) =>
            {
                _abrTargetFps = newFps;
                OnAbrFpsChanged?.Invoke(newFps);
            };

            _activityDetection = new ActivityDetectionService(
                minFps: 15,
                maxFps: frameRate,
                idleTimeoutMs: 10000,
                changeThresholdPercent: 0.3
            );
            _activityDetection.OnFpsChanged += (newFps) => OnActivityFpsChanged?.Invoke(newFps);
        }
    }

    public int NextFrameNumber() => Interlocked.Increment(ref _frameNumber);

    /// <summary>
    /// Resets per-session encoder state: activity detection, the frame number
    /// and the ABR controller.
    /// </summary>
    public void ResetForNewSession()
    {
        _activityDetection?.Reset();
        Interlocked.Exchange(ref _frameNumber, 0);
        _bitrateController?.ResetForNewSession();
    }

    public void RecordFrameSent(FrameStats stats) => _bitrateController?.RecordFrameSent(stats);

    public void RequestKeyFrame() => _forceNextKeyFrame = true;

    /// <summary>
    /// Viewer fallback: rebuild the encoder with the requested codec.
    /// Disposes the current encoder, builds a fresh one of <paramref name="targetCodec"/>
    /// at native resolution with <paramref name="jpegQuality"/>, and forces a
    /// keyframe so the viewer can resync from scratch.
    /// Only JPEG is supported today; any other target is ignored.
    /// </summary>
    /// <returns>True if the encoder was actually replaced. False if the
    ///          request was a no-op (already on target codec, or codec not
    ///          supported).</returns>
    public bool ForceCodecSwitch(VideoCodec targetCodec, int jpegQuality = 90)
    {
        if (targetCodec != VideoCodec.Jpeg)
        {
            Console.WriteLine($"[Agent/Codec] Switch to {targetCodec} requested but not supported yet — ignoring");
            return false;
        }

        // Swap, dispose and keyframe request happen as one block so a concurrent
        // UpdateSettings never lands on the disposed encoder.
        lock (_encoderResetLock)
        {
            if (_encoder != null && _encoder.Codec == VideoCodec.Jpeg)
            {
                Console.WriteLine("[Agent/Codec] Already on JPEG — forcing keyframe only");
                _forceNextKeyFrame = true;
                return false;
            }

            Console.WriteLine("[Agent/Codec] Switching encoder → JPEG (D10 viewer fallback)");
            try { _encoder?.Dispose(); } catch (Exception ex) { Console.WriteLine($"[Agent/Codec] Old encoder Dispose threw: {ex.Message}"); }

            // The JPEG encoder is built at native size, so any ABR resolution scale is dropped.
            // _activeResolutionScale and the current dimensions are reset to native here.
            _encoder = VideoEncoderFactory.CreateJpegFallbackEncoder(_nativeWidth, _nativeHeight, jpegQuality);
            _activeResolutionScale = 1.0;
            _currentEncoderWidth = _nativeWidth;
            _currentEncoderHeight = _nativeHeight;
            _useHardwareEncoder = false;
            _forceNextKeyFrame = true;
        }
        return true;
    }

    public bool ConsumeKeyFrameRequest()
    {
        // This is a read followed by a clear, not an atomic exchange. A request set between the
        // two steps is lost.
        if (_forceNextKeyFrame)
        {
            _forceNextKeyFrame = false;
            return true;
        }
        return false;
    }

    public int GetCurrentFps(int defaultFps)
    {
        // Take min(activity-detection FPS, ABR target FPS).
        var actDetFps = _activityDetection?.CurrentFps ?? defaultFps;
        // Zero means the ABR controller has not reported a frame rate yet, so the caller's default
        // is used.
        var abrFps = _abrTargetFps > 0 ? _abrTargetFps : defaultFps;
        // The lower of the two rates wins, so either activity detection or the network can
        // throttle the frame rate.
        return Math.Min(actDetFps, abrFps);
    }

    public bool ShouldSendFrame(byte[] frameData)
    {
        // With no activity detector, every frame is sent.
        if (_activityDetection == null) return true;
        return _activityDetection.AnalyzeFrame(frameData);
    }

    /// <summary>
    /// Consume any pending resolution-scale request from the ABR controller and
    /// rebuild the encoder at the corresponding mod-16 dimensions. Capped at
    /// scale &lt;= 1.0 (no upscale) and scale &gt;= 0.25 (no quality cliff). JPEG
    /// fallback encoder doesn't support resize; resize requests are ignored there.
    /// </summary>
    public bool ApplyPendingResolutionScale()
    {
        // The exchange reads and clears the request in one step, so a request lands at most once.
        // A newer request arriving after this point waits for the next call. Zero means no
        // request.
        var permille = Interlocked.Exchange(ref _pendingResolutionScalePermille, 0);
        if (permille == 0) return false;
        var scale = permille / 1000.0;

        // Example: a requested 0.1 becomes 0.25 and 1.3 becomes 1.0.
        if (scale < 0.25 || scale > 1.0)
            scale = Math.Clamp(scale, 0.25, 1.0);
        // Changes under one percent would rebuild the encoder for no visible gain.
        if (Math.Abs(scale - _activeResolutionScale) < 0.01) return false;

        // Serialise against other encoder rebuilds so only one builds a new
        // encoder at a time.
        lock (_encoderResetLock)
        {
        // Rounding is followed by masking down to a multiple of 16, so the result never exceeds
        // the rounded value. Example: native 1920x1080 at scale 0.5 gives 960x540, then 960x528.
        var newWidth = ((int)Math.Round(_nativeWidth * scale)) & ~15;
        var newHeight = ((int)Math.Round(_nativeHeight * scale)) & ~15;
        // A heavy scale on a small screen can fall below 64 after masking. The request has already
        // been consumed, so it is dropped rather than retried.
        if (newWidth < 64 || newHeight < 64)
        {
            Console.WriteLine($"[ABR] resolution-scale {scale:F2} would yield {newWidth}x{newHeight}, skipping (too small)");
            return false;
        }

        // JPEG fallback can't be rebuilt at a new dimension mid-session.
        if (!_useHardwareEncoder && _encoder is not FFmpegVideoEncoder)
        {
            Console.WriteLine($"[ABR] JPEG fallback can't resize; ignoring scale={scale:F2}");
            return false;
        }

        try
        {
            var oldEncoder = _encoder;
            // The new encoder is built at the current effective frame rate, with 30 as the default
            // when neither source has a value.
            var newSettings = EncoderSettings.CreateForRemoteDesktop(newWidth, newHeight, GetCurrentFps(30));
            newSettings.InputWidth = _nativeWidth;
            newSettings.InputHeight = _nativeHeight;
            // Use the controller's CURRENT bitrate, not native default
            newSettings.Bitrate = _bitrateController?.CurrentBitrate ?? 8_000_000;
            newSettings.Preset = EncoderPreset.Fast;
            newSettings.ZeroLatency = true;
            newSettings.UltraLowLatencyMode = _useNvencUltraLowLatency;
            newSettings.PreferredHardwareEncoder = oldEncoder?.HardwareType ?? HardwareEncoderType.None;
            newSettings.CaptureAdapterDescription = _captureAdapterDescription;

            var newEncoder = VideoEncoderFactory.CreateEncoder(newSettings);
            // The new encoder is published before the old one is disposed, so _encoder never
            // points at a disposed object. If CreateEncoder throws, the old encoder stays in
            // place.
            _encoder = newEncoder;
            oldEncoder?.Dispose();

            _encoderOpenBitrate = newSettings.Bitrate;
            _currentEncoderWidth = newWidth;
            _currentEncoderHeight = newHeight;
            // This also restarts the bitrate-change timer that ApplyPendingEncoderBitrate passes
            // to the update policy.
            _lastBitrateRecreateUtc = DateTime.UtcNow;
            _activeResolutionScale = scale;
            // A keyframe is needed because the viewer cannot decode deltas across a change of
            // dimensions.
            _forceNextKeyFrame = true; // IDR to sync viewer to new dimensions
            Console.WriteLine($"[ABR] resolution applied: {newWidth}x{newHeight} ({scale:F2}× of {_nativeWidth}x{_nativeHeight})");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ABR] resolution-scale reset failed: {ex.Message}; staying at scale {_activeResolutionScale:F2}");
            return false;
        }
        }
    }

    public EncoderBitrateApplyResult ApplyPendingEncoderBitrate(bool allowRebuild = true)
    {
        // Only FFmpeg encoders use this path. Other encoders take bitrate changes directly in the
        // OnBitrateChanged handler.
        if (_encoder is not FFmpegVideoEncoder ffmpegEncoder) return EncoderBitrateApplyResult.None;

        // Adopt the encoder's own bitrate when it rejected a runtime change.
        if (ffmpegEncoder.RuntimeBitrateRejected &&
            ffmpegEncoder.Settings.Bitrate > 0 &&
            ffmpegEncoder.Settings.Bitrate != _encoderOpenBitrate)
        {
            _encoderOpenBitrate = ffmpegEncoder.Settings.Bitrate;
        }

        var latest = Volatile.Read(ref _latestAbrBitrate);
        var open = _encoderOpenBitrate;
        var capability = ffmpegEncoder.BitrateCapability;
        // Callers that pass allowRebuild false never trigger a rebuild-only encoder, so the target
        // stays pending until a later call allows it.
        if (capability.Mode == BitrateApplyMode.Rebuild && !allowRebuild) return EncoderBitrateApplyResult.None;

        var nowUtc = DateTime.UtcNow;
        bool drop;
        // The rebuild below is serialised against ForceCodecSwitch and other
        // rebuilds so a concurrent rebuild can't dispose the encoder we inspected.
        if (!EncoderBitrateUpdatePolicy.ShouldApply(latest, open,
            (nowUtc - _lastBitrateRecreateUtc).TotalSeconds, capability, out drop))
            return EncoderBitrateApplyResult.None;
        // The policy check runs without the lock. Inside the lock, the encoder reference and open
        // bitrate are checked again, and the call bails if another thread already replaced the
        // encoder or applied a bitrate.
        lock (_encoderResetLock)
        {
            // Bail if we just lost the race with another rebuild on the same encoder.
            if (!ReferenceEquals(_encoder, ffmpegEncoder) || _encoderOpenBitrate != open)
                return EncoderBitrateApplyResult.None;

            // Prefer a runtime reconfigure over recreating the encoder.
            if (capability.Mode == BitrateApplyMode.RuntimeReconfigure)
            {
                if (ffmpegEncoder.UpdateSettings(bitrate: latest))
                {
                    _encoderOpenBitrate = latest;
                    _lastBitrateRecreateUtc = nowUtc;
                    var emittedKeyFrame = capability.RuntimeChangeEmitsKeyframe;
                    // A keyframe is forced only when the encoder may emit one but does not promise
                    // to, so the viewer still gets one for sure.
                    if (emittedKeyFrame && !capability.RuntimeKeyframeGuaranteed)
                        _forceNextKeyFrame = true;
                    Console.WriteLine($"[ABR] bitrate runtime update ({(drop ? "drop" : "rise")}, {ffmpegEncoder.EncoderName}): {open / 1e6:F1}→{latest / 1e6:F1} Mbps, no encoder rebuild");
                    return emittedKeyFrame
                        ? EncoderBitrateApplyResult.RuntimeUpdatedWithKeyframe
                        : EncoderBitrateApplyResult.RuntimeUpdated;
                }

                // Runtime update failed → fall through to the rebuild logic.
                if (!allowRebuild) return EncoderBitrateApplyResult.None;
            }

            var currentWidth = _currentEncoderWidth;
            var currentHeight = _currentEncoderHeight;
            // Dimensions below 64 mean no valid size was recorded, so no rebuild is tried.
            if (currentWidth < 64 || currentHeight < 64) return EncoderBitrateApplyResult.None;

            try
            {
                var oldEncoder = _encoder;
                var newSettings = EncoderSettings.CreateForRemoteDesktop(currentWidth, currentHeight, GetCurrentFps(30));
                newSettings.InputWidth = _nativeWidth;
                newSettings.InputHeight = _nativeHeight;
                newSettings.Bitrate = latest;
                newSettings.Preset = EncoderPreset.Fast;
                newSettings.ZeroLatency = true;
                newSettings.UltraLowLatencyMode = _useNvencUltraLowLatency;
                newSettings.PreferredHardwareEncoder = oldEncoder?.HardwareType ?? HardwareEncoderType.None;
                newSettings.CaptureAdapterDescription = _captureAdapterDescription;

                var newEncoder = VideoEncoderFactory.CreateEncoder(newSettings);
                _encoder = newEncoder;
                oldEncoder?.Dispose();

                _encoderOpenBitrate = latest;
                // The rebuild time feeds the elapsed-seconds argument that
                // EncoderBitrateUpdatePolicy.ShouldApply receives on the next call.
                _lastBitrateRecreateUtc = nowUtc;
                Console.WriteLine($"[ABR] bitrate rebuild ({(drop ? "drop" : "rise")}, {newEncoder.EncoderName}): {open / 1e6:F1}→{latest / 1e6:F1} Mbps at {currentWidth}x{currentHeight}");
                return EncoderBitrateApplyResult.Rebuilt;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ABR] bitrate rebuild failed: {ex.Message}; staying at {open / 1e6:F1} Mbps");
                return EncoderBitrateApplyResult.None;
            }
        }
    }

    /// <summary>
    /// Gets the current encoder output dimensions (may differ from native due to ABR scaling).
    /// </summary>
    public (int Width, int Height) GetEncoderDimensions()
    {
        // _currentEncoderWidth and _currentEncoderHeight hold the size the encoder was built at.
        return (_currentEncoderWidth, _currentEncoderHeight);
    }

    public void Dispose()
    {
        _encoder?.Dispose();
    }
}
