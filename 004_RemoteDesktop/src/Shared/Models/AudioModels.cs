using System.Collections.Generic;

namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Level value ranges are set by the producer; nothing here clamps them.
/// </summary>
public class AudioLevelInfo
{
    public float PeakLevel { get; set; }
    public float RmsLevel { get; set; }
    public bool IsClipping { get; set; }
}

public class AudioSettingsRequest
{
    public string SessionId { get; set; } = string.Empty;
    public AudioStreamSettings Settings { get; set; } = new();
    /// <summary>
    /// A null DeviceId leaves device choice to the receiver.
    /// </summary>
    public string? DeviceId { get; set; }
}

public class AudioDeviceListResponse
{
    public List<AudioDeviceInfo> Devices { get; set; } = new();
    public AudioStreamSettings Settings { get; set; } = new();
    public string? SelectedDeviceId { get; set; }
}
