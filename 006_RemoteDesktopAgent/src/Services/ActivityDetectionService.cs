/*
 * Decides per captured frame whether the screen changed enough to send, and moves the capture
 * frame rate between a minimum and a maximum to follow that activity. AnalyzeFrame compares each
 * frame with a pooled copy of the previous one by sampling bytes, updates the activity streak
 * counters, and calls AdjustFps, which raises OnFpsChanged when the rate moves. Callers pace
 * capture with GetFrameDelayMs. Reset and Dispose hand the pooled copy back, so the next
 * AnalyzeFrame call takes the first-frame path.
 */
namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Service untuk mendeteksi aktivitas di screen dan mengontrol FPS secara adaptive
/// Bandwidth optimization: FPS mengikuti aktivitas aktual
/// </summary>
public class ActivityDetectionService : IDisposable
{
    private readonly int _minFps;
    private readonly int _maxFps;
    private readonly int _idleTimeoutMs;
    private readonly double _changeThresholdPercent;

    /// <summary>
    /// Rented from the shared ArrayPool, so it may be longer than a frame; only the first
    /// currentFrame.Length bytes are compared and overwritten.
    /// </summary>
    private byte[]? _previousFrame;
    private DateTime _lastActivityTime = DateTime.UtcNow;
    private DateTime _lastFpsChangeTime = DateTime.UtcNow;
    private int _currentFps;
    private int _consecutiveHighActivityFrames = 0;
    private int _consecutiveLowActivityFrames = 0;

    public int CurrentFps => _currentFps;
    public bool IsIdle => (DateTime.UtcNow - _lastActivityTime).TotalMilliseconds > _idleTimeoutMs;
    public int ActivityLevel { get; private set; } // 0-100

    public event Action<int>? OnFpsChanged;

    public ActivityDetectionService(
        int minFps = 5,
        int maxFps = 30,
        int idleTimeoutMs = 5000,
        double changeThresholdPercent = 0.5)
    {
        _minFps = minFps;
        _maxFps = maxFps;
        _idleTimeoutMs = idleTimeoutMs;
        _changeThresholdPercent = changeThresholdPercent;
        // Capture starts at full rate and is only lowered once quiet frames accumulate.
        _currentFps = maxFps;
    }

    /// <summary>
    /// Deteksi apakah ada aktivitas pada frame
    /// Returns: true jika frame berubah signifikan
    /// </summary>
    public bool AnalyzeFrame(byte[] currentFrame)
    {
        // On the first frame, or when the frame outgrows the buffer, no comparison is possible, so
        // the frame counts as full activity and FPS is left unchanged; a smaller frame reuses the
        // existing buffer.
        if (_previousFrame == null || _previousFrame.Length < currentFrame.Length)
        {
            ReturnBuffer();
            _previousFrame = System.Buffers.ArrayPool<byte>.Shared.Rent(currentFrame.Length);
            Array.Copy(currentFrame, _previousFrame, currentFrame.Length);
            _lastActivityTime = DateTime.UtcNow;
            ActivityLevel = 100;
            return true;
        }

        // The length of the current frame is passed because the rented buffer can be longer than
        // the frame.
        var changePercent = CalculateChangePercentSampled(currentFrame, _previousFrame, currentFrame.Length);

        // Update activity tracking
        if (changePercent > _changeThresholdPercent)
        {
            _lastActivityTime = DateTime.UtcNow;
            _consecutiveHighActivityFrames++;
            _consecutiveLowActivityFrames = 0;
            // Scales percent to level by ten, so 4% change gives 40 and anything at 10% or more
            // gives 100.
            ActivityLevel = Math.Min(100, (int)(changePercent * 10));
        }
        else
        {
            _consecutiveLowActivityFrames++;
            _consecutiveHighActivityFrames = 0;
            // Decays by 5 per quiet frame, so a level of 100 reaches 0 after 20 quiet frames.
            ActivityLevel = Math.Max(0, ActivityLevel - 5);
        }

        // Adaptive FPS
        AdjustFps();

        // Store for next comparison
        Array.Copy(currentFrame, _previousFrame, currentFrame.Length);

        // A quiet frame is still reported as sendable when it lands in the keep-alive window.
        return changePercent > _changeThresholdPercent || ShouldSendIdleFrame();
    }

    private double CalculateChangePercentSampled(byte[] current, byte[] previous, int length)
    {
        int changed = 0;
        int sampled = 0;

        // Reads three consecutive bytes at every 256th offset; the bound keeps i + 2 inside the
        // frame. A 1,000,000-byte frame gives 3907 samples.
        for (int i = 0; i < length - 4; i += 256)
        {
            sampled++;
            var dr = Math.Abs(current[i] - previous[i]);
            var dg = Math.Abs(current[i + 1] - previous[i + 1]);
            var db = Math.Abs(current[i + 2] - previous[i + 2]);

            // A sample counts as changed when any one of its three bytes moves by more than 20.
            if (db > 20 || dg > 20 || dr > 20)
            {
                changed++;
            }
        }

        // Result is 0 to 100, for example 39 changed of 3907 gives about 1%; frames under 5 bytes
        // take no samples and give 0.
        return sampled > 0 ? (double)changed / sampled * 100 : 0;
    }

    /// <summary>
    /// Sesuaikan FPS berdasarkan aktivitas
    /// High activity → higher FPS, Low activity → lower FPS
    /// </summary>
    private void AdjustFps()
    {
        var now = DateTime.UtcNow;
        // Debounce FPS changes
        if ((now - _lastFpsChangeTime).TotalMilliseconds < 500)
            return;

        var targetFps = _currentFps;

        // Branches are checked in order: with max 30, current 15 goes to 25 then 30; 15 quiet
        // frames drop 30 to 28, and while the quiet streak stays at 15 or more this step wins over
        // the idle jump to minimum.
        if (_consecutiveHighActivityFrames >= 2 && _currentFps < _maxFps)
        {
            targetFps = Math.Min(_maxFps, _currentFps + 10);
        }
        else if (_consecutiveLowActivityFrames >= 15 && _currentFps > _minFps)
        {
            targetFps = Math.Max(_minFps, _currentFps - 2);
        }
        else if (IsIdle && _currentFps > _minFps)
        {
            targetFps = _minFps;
        }

        // The debounce timestamp moves only on a real change, so a frame with no change never
        // delays the next one.
        if (targetFps != _currentFps)
        {
            _currentFps = targetFps;
            _lastFpsChangeTime = now;
            OnFpsChanged?.Invoke(_currentFps);
        }
    }

    /// <summary>
    /// Sebenarnya masih perlu kirim frame saat idle untuk keep-alive
    /// Tapi frame yang sama = bandwidth waste
    /// </summary>
    private bool ShouldSendIdleFrame()
    {
        // Send 1 keep-alive frame every 3 seconds when idle
        var sinceActivity = (DateTime.UtcNow - _lastActivityTime).TotalSeconds;
        // True only when a call falls in the first 0.1 s of each 3-second period since the last
        // activity, for example at 6.05 s but not at 6.2 s.
        return sinceActivity > 0 && (sinceActivity % 3) < 0.1;
    }

    /// <summary>
    /// Hitung interval FPS dalam ms
    /// </summary>
    public int GetFrameDelayMs() => 1000 / _currentFps;

    /// <summary>
    /// Reset detection state
    /// </summary>
    public void Reset()
    {
        // Returns to maximum FPS without raising OnFpsChanged.
        _currentFps = _maxFps;
        _lastActivityTime = DateTime.UtcNow;
        _consecutiveHighActivityFrames = 0;
        _consecutiveLowActivityFrames = 0;
        ActivityLevel = 100;
        // Releasing the buffer makes the next AnalyzeFrame call treat its frame as the first one.
        ReturnBuffer();
    }

    public void Dispose()
    {
        ReturnBuffer();
    }

    private void ReturnBuffer()
    {
        if (_previousFrame is not null)
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(_previousFrame);
            // Nulling after the return keeps a later Reset or Dispose from returning the same
            // array twice.
            _previousFrame = null;
        }
    }
}
