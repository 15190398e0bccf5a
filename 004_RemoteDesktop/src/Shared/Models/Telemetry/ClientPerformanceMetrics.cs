namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Performance metrics from the Client (viewer computer)
/// </summary>
public class ClientPerformanceMetrics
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
    /// Video frame number being rendered
    /// </summary>
    public int FrameNumber { get; set; }

    /// <summary>
    /// Time spent decoding the frame (ms)
    /// </summary>
    public int DecodeTimeMs { get; set; }

    /// <summary>
    /// Time spent rendering the frame (ms)
    /// </summary>
    public int RenderTimeMs { get; set; }

    /// <summary>
    /// Network latency from agent to client (ms)
    /// </summary>
    public int NetworkLatencyMs { get; set; }

    /// <summary>
    /// Frame size in bytes (as received)
    /// </summary>
    public int FrameSizeBytes { get; set; }

    /// <summary>
    /// Current frames per second rendering
    /// </summary>
    public decimal CurrentFps { get; set; }

    /// <summary>
    /// View display width
    /// </summary>
    public int DisplayWidth { get; set; }

    /// <summary>
    /// View display height
    /// </summary>
    public int DisplayHeight { get; set; }

    /// <summary>
    /// Total round-trip time (network) in ms
    /// </summary>
    public int RoundTripTimeMs { get; set; }

    /// <summary>
    /// Percentage of packets lost during transmission (0-100)
    /// </summary>
    public decimal? PacketLossPercent { get; set; }

    /// <summary>
    /// Jitter in milliseconds (variation in latency)
    /// </summary>
    public int? JitterMs { get; set; }

    /// <summary>
    /// Buffered frames as percentage of buffer capacity (0-100)
    /// </summary>
    public int? BufferUsagePercent { get; set; }

    /// <summary>
    /// Number of frames currently in buffer
    /// </summary>
    public int? FramesInBuffer { get; set; }

    /// <summary>
    /// Network quality assessment (based on latency and packet loss)
    /// </summary>
    public NetworkQualityLevel NetworkQuality { get; set; }

    /// <summary>
    /// Rolling input-to-frame latency histogram percentiles (ms).
    /// Captured input RTT, from when the client dispatched a mouse/keyboard/scroll
    /// event to the next distinct agent frame matched by a best-guess heuristic.
    /// </summary>
    public double? InputToFrameP50Ms { get; set; }
    /// <summary>
    /// Percentiles come from the same rolling window, so P50 &lt;= P95 &lt;= P99 when all three are
    /// present.
    /// </summary>
    public double? InputToFrameP95Ms { get; set; }
    public double? InputToFrameP99Ms { get; set; }
    /// <summary>
    /// Number of matched samples behind the percentiles; when it is null or zero the percentile
    /// fields carry no meaning.
    /// </summary>
    public int? InputToFrameSampleCount { get; set; }
    /// <summary>
    /// Share of inputs matched to a frame, 0-100; e.g. 90 matched of 100 dispatched gives 90.
    /// </summary>
    public double? InputToFrameCorrelationRatePercent { get; set; }
    /// <summary>
    /// Inputs that found no frame within the correlation window; these are not counted in the
    /// sample count.
    /// </summary>
    public long? InputToFrameTimedOutCount { get; set; }
    public double? InputToFrameInputMatchRatePercent { get; set; }
    /// <summary>
    /// Width of the matching window in ms; an input whose frame arrives later than this counts as
    /// timed out.
    /// </summary>
    public int? InputToFrameCorrelationWindowMs { get; set; }
}
