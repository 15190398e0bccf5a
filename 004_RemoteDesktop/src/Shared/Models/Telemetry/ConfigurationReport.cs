using System.Text;

namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Configuration and environment settings for the session
/// </summary>
public class ConfigurationReport
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Device ID
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// Timestamp when reported (Unix milliseconds UTC)
    /// </summary>
    public long Timestamp { get; set; }

    // ========================================
    // Video Configuration
    // ========================================

    /// <summary>
    /// Target frame rate (FPS)
    /// </summary>
    public int FrameRate { get; set; }

    /// <summary>
    /// Encoding quality (1-100)
    /// </summary>
    public int Quality { get; set; }

    /// <summary>
    /// Target bitrate (Kbps)
    /// </summary>
    public int BitrateKbpsMin { get; set; }
    /// <summary>
    /// Min and max bound the target bitrate range; nothing here enforces Min &lt;= Max.
    /// </summary>
    public int BitrateKbpsMax { get; set; }

    /// <summary>
    /// Video codec (H.264, VP8, VP9)
    /// </summary>
    public string? Codec { get; set; }

    /// <summary>
    /// Encoding preset (ultrafast, veryfast, faster, fast, medium, slower)
    /// </summary>
    public string? EncoderPreset { get; set; }

    /// <summary>
    /// Hardware acceleration enabled
    /// </summary>
    public bool HardwareAccelerationEnabled { get; set; }

    /// <summary>
    /// Preferred hardware encoder name (NVENC, AMF, QSV)
    /// </summary>
    public string? PreferredHardwareEncoder { get; set; }

    // ========================================
    // Security Configuration
    // ========================================

    /// <summary>
    /// Encryption enabled
    /// </summary>
    public bool EncryptionEnabled { get; set; }

    /// <summary>
    /// P2P (Direct) connection enabled
    /// </summary>
    public bool P2PEnabled { get; set; }

    /// <summary>
    /// Audio streaming enabled
    /// </summary>
    public bool AudioEnabled { get; set; }

    /// <summary>
    /// Clipboard sync enabled
    /// </summary>
    public bool ClipboardSyncEnabled { get; set; }

    /// <summary>
    /// File transfer enabled
    /// </summary>
    public bool FileTransferEnabled { get; set; }

    // ========================================
    // Display Configuration
    // ========================================

    /// <summary>
    /// Selected monitor index
    /// </summary>
    public int MonitorIndex { get; set; }

    /// <summary>
    /// Screen resolution (width x height)
    /// </summary>
    public string? ScreenResolution { get; set; }

    /// <summary>
    /// Color depth (bits per pixel)
    /// </summary>
    public int? ColorDepth { get; set; }

    /// <summary>
    /// Refresh rate (Hz)
    /// </summary>
    public int? RefreshRate { get; set; }

    /// <summary>
    /// DXGI adapter index used for capture (current capture method)
    /// </summary>
    public int? DxgiAdapterIndex { get; set; }

    /// <summary>
    /// Capture method being used (DXGI, Screen Capture, GDI+, X11, etc.)
    /// </summary>
    public string? CaptureMethod { get; set; }

    // ========================================
    // Software Versions
    // ========================================

    /// <summary>
    /// Agent version
    /// </summary>
    public string? AgentVersion { get; set; }

    /// <summary>
    /// Client version
    /// </summary>
    public string? ClientVersion { get; set; }
}
