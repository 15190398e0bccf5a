namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Encoder preset for balancing speed vs quality
/// </summary>
public enum EncoderPreset
{
    /// <summary>Lowest latency, highest bitrate</summary>
    UltraFast,
    /// <summary>Very low latency</summary>
    SuperFast,
    /// <summary>Low latency</summary>
    VeryFast,
    /// <summary>Lowest latency (zero-delay encoding)</summary>
    LowLatency,
    /// <summary>Balanced speed/quality</summary>
    Medium,
    /// <summary>Higher quality, more latency</summary>
    Slow,
    /// <summary>Highest quality, longest encoding time</summary>
    Placebo,
    /// <summary>Between VeryFast and Medium (x264 "fast"; NVENC p4)</summary>
    Fast
}
