namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Periodic browser <c>RTCStats</c> summary sent from the web client to the agent
/// (once per second, alongside JSON <c>stats_report</c> / GameMode). Plain metrics
/// — no internal RTP types.
/// </summary>
public class VideoStatsSummary
{
    /// <summary>Session ID</summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>Measured branch RTT (ms)</summary>
    public int RttMs { get; set; }

    /// <summary>
    /// Cumulative inbound-rtp counters, so loss is derived from both; e.g. 5 lost and 995 received
    /// gives LossPct 0.5.
    /// </summary>
    public long PacketsLost { get; set; }
    public long PacketsReceived { get; set; }
    public decimal LossPct { get; set; }

    /// <summary>Average QP if reported (often 0 in Chrome for VP9)</summary>
    public decimal QpAvg { get; set; }

    /// <summary>framesPerSecond from inbound-rtp</summary>
    public decimal FramesPerSecond { get; set; }

    /// <summary>
    /// Running totals from inbound-rtp; compare successive summaries to get per-second figures.
    /// </summary>
    public long FramesDecoded { get; set; }
    public long FramesDropped { get; set; }

    /// <summary>Jitter (ms)</summary>
    public int JitterMs { get; set; }

    /// <summary>
    /// Running total like FramesDecoded; a jump between two summaries shows keyframes, e.g. after a
    /// PLI or FIR.
    /// </summary>
    public long KeyFramesDecoded { get; set; }
    public string? DecoderImplementation { get; set; }

    /// <summary>Sample timestamp Unix ms UTC</summary>
    public long Timestamp { get; set; }
}
