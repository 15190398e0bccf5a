namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Input device statistics and anomaly detection
/// </summary>
public class InputStatsReport
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Stats window start time (Unix milliseconds UTC)
    /// </summary>
    public long WindowStartTimestamp { get; set; }

    /// <summary>
    /// Duration of stats window (seconds, typically 60)
    /// </summary>
    public int WindowDurationSeconds { get; set; } = 60;

    /// <summary>
    /// Number of keyboard events processed
    /// </summary>
    public int KeyboardEventCount { get; set; }

    /// <summary>
    /// Number of mouse move events processed
    /// </summary>
    public int MouseMoveCount { get; set; }

    /// <summary>
    /// Number of mouse click events processed
    /// </summary>
    public int MouseClickCount { get; set; }

    /// <summary>
    /// Number of mouse wheel scroll events processed
    /// </summary>
    public int MouseWheelCount { get; set; }

    /// <summary>
    /// Number of text/character input events
    /// </summary>
    public int TextInputCount { get; set; }

    /// <summary>
    /// Average input-to-screen latency (ms)
    /// </summary>
    public int? AverageLatencyMs { get; set; }

    /// <summary>
    /// Peak input-to-screen latency (ms)
    /// </summary>
    public int? MaxLatencyMs { get; set; }

    /// <summary>
    /// Minimum input-to-screen latency (ms)
    /// </summary>
    public int? MinLatencyMs { get; set; }

    /// <summary>
    /// Number of input commands dropped (not processed)
    /// </summary>
    public int DroppedInputCount { get; set; }

    /// <summary>
    /// Number of input commands rate-limited (skipped due to frequency)
    /// </summary>
    public int RateLimitedCount { get; set; }

    /// <summary>
    /// Number of duplicate inputs filtered
    /// </summary>
    public int DuplicatesFiltered { get; set; }

    /// <summary>
    /// Total input commands received
    /// </summary>
    public int TotalInputCommands { get; set; }

    /// <summary>
    /// Input rate (commands per second)
    /// </summary>
    public decimal? InputRatePerSecond { get; set; }

    /// <summary>
    /// Peak input rate (commands per second)
    /// </summary>
    public decimal? PeakInputRatePerSecond { get; set; }

    /// <summary>
    /// Did we detect unusual input patterns? (e.g., too fast, impossible movements)
    /// </summary>
    public bool UnusualPatternDetected { get; set; }

    /// <summary>
    /// Description of unusual pattern (if detected)
    /// </summary>
    public string? PatternDescription { get; set; }
}
