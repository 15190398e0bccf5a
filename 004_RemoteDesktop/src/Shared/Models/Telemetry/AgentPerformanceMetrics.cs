using System;

namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Performance metrics from the Agent (remote computer)
/// </summary>
public class AgentPerformanceMetrics
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp of measurement (Unix milliseconds UTC)
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// Video frame number being sent
    /// </summary>
    public int FrameNumber { get; set; }

    /// <summary>
    /// Time spent capturing the screen (ms)
    /// </summary>
    public int CaptureTimeMs { get; set; }

    /// <summary>
    /// Time spent encoding the frame (ms)
    /// </summary>
    public int EncodeTimeMs { get; set; }

    /// <summary>
    /// Encoded frame size in bytes
    /// </summary>
    public int FrameSizeBytes { get; set; }

    /// <summary>
    /// Current frames per second being sent
    /// </summary>
    public decimal CurrentFps { get; set; }

    /// <summary>
    /// Current encoding bitrate (Kbps)
    /// </summary>
    public int BitrateKbps { get; set; }

    /// <summary>
    /// Current resolution width
    /// </summary>
    public int ResolutionWidth { get; set; }

    /// <summary>
    /// Current resolution height
    /// </summary>
    public int ResolutionHeight { get; set; }

    /// <summary>
    /// Whether hardware encoder is being used
    /// </summary>
    public bool HardwareEncoderUsed { get; set; }

    /// <summary>
    /// Name of hardware encoder (if used)
    /// </summary>
    public string? HardwareEncoderName { get; set; }

    /// <summary>
    /// Codec being used (VP8, VP9, H.264, etc.)
    /// </summary>
    public string EncoderType { get; set; } = string.Empty;

    /// <summary>
    /// Whether this was a keyframe
    /// </summary>
    public bool IsKeyFrame { get; set; }

    /// <summary>
    /// Compression ratio (0.0-1.0)
    /// </summary>
    public decimal? CompressionRatio { get; set; }

    /// <summary>
    /// Screen activity level (0-100, for adaptive encoding)
    /// </summary>
    public int? ActivityLevel { get; set; }

    /// <summary>
    /// Whether frame drop occurred
    /// </summary>
    public bool FrameDropped { get; set; }

    /// <summary>
    /// CPU usage percentage at time of measurement (0-100)
    /// </summary>
    public int? CpuUsagePercent { get; set; }

    /// <summary>
    /// Memory usage in MB (working set)
    /// </summary>
    public int? MemoryUsageMB { get; set; }

    /// <summary>
    /// GPU usage percentage (0-100, if hardware encoder)
    /// </summary>
    public int? GpuUsagePercent { get; set; }

    /// <summary>
    /// Total RTP frames sent since session start (null if no live RTP session)
    /// </summary>
    public long? RtpFramesSent { get; set; }

    /// <summary>
    /// Whether live RTP video streaming is active
    /// </summary>
    public bool? RtpVideoActive { get; set; }

    /// <summary>
    /// Number of PLI (Picture Loss Indication) requests processed since session start
    /// </summary>
    public long? PliCount { get; set; }

    /// <summary>
    /// Number of FIR (Full Intra Request) requests processed since session start
    /// </summary>
    public long? FirCount { get; set; }

    /// <summary>
    /// Number of NACK (Generic NACK) retransmit requests processed since session start
    /// </summary>
    public long? NackCount { get; set; }

    /// <summary>
    /// Deltas from the previous agent metrics frame (since last interval).
    /// </summary>
    public long? DroppedFrameCount { get; set; }
    /// <summary>
    /// Same interval-delta meaning as DroppedFrameCount above; null means the agent did not report
    /// it for this interval, not zero.
    /// </summary>
    public long? DropOldestEvictionCount { get; set; }
}
