namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Advertised by the agent during connection / support-session registration
/// and exposed to admins via DTO.
/// </summary>
public class AgentCapabilities
{
    public bool SupportsWebRTC { get; set; }
    public bool SupportsEncryption { get; set; }
    public bool SupportsFileTransfer { get; set; }
    public bool SupportsAudio { get; set; }
    public bool SupportsClipboard { get; set; }
    public bool SupportsMultiMonitor { get; set; }
    public bool SupportsHardwareEncoding { get; set; }
    public bool SupportsH264 { get; set; }
    public bool SupportsRecordingControl { get; set; }
    public bool SupportsRtpVideo { get; set; }
    public bool SupportsEncryptedFileChunks { get; set; }
    public bool SupportsAuthenticatedFileChunks { get; set; }

    /// <summary>
    /// Agent can authenticate its X25519 session-key exchange.
    /// </summary>
    public bool SupportsAuthenticatedKeyExchange { get; set; }
    public string? HardwareEncoderName { get; set; }
    public string? AgentVersion { get; set; }

    /// <summary>
    /// Conservative capability set used when an older agent omits
    /// the capabilities block: file transfer, clipboard, and multi-monitor
    /// were already supported prior to the Capabilities rollout.
    /// </summary>
    public static AgentCapabilities Legacy() => new()
    {
        SupportsWebRTC = false,
        SupportsEncryption = false,
        SupportsFileTransfer = true,
        SupportsAudio = false,
        SupportsClipboard = true,
        SupportsMultiMonitor = true,
        SupportsHardwareEncoding = false,
        SupportsH264 = false,
        SupportsRecordingControl = false,
        SupportsRtpVideo = false,
        SupportsEncryptedFileChunks = false,
        SupportsAuthenticatedFileChunks = false,
        SupportsAuthenticatedKeyExchange = false
    };


}
