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

/// <summary>
/// One encoded block of captured audio, as the agent sends it to the viewer.
/// </summary>
public class AudioFrame
{
    public string SessionId { get; set; } = string.Empty;
    public long SequenceNumber { get; set; }
    /// <summary>Unix milliseconds at capture.</summary>
    public long Timestamp { get; set; }
    public AudioCodec Codec { get; set; }
    public byte[] Data { get; set; } = [];
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int DurationMs { get; set; }
}

/// <summary>
/// How audio is captured and encoded; the defaults are a valid Opus format.
/// </summary>
public class AudioStreamSettings
{
    public bool Enabled { get; set; }
    public bool IsMuted { get; set; }
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 2;
    /// <summary>Opus bit rate in kbit/s.</summary>
    public int Bitrate { get; set; } = 64;
    public int FrameDurationMs { get; set; } = 20;
    /// <summary>1.0 leaves the level unchanged; below 1.0 attenuates.</summary>
    public float Volume { get; set; } = 1.0f;
}

public class AudioDeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public AudioDeviceType DeviceType { get; set; }
    public int Channels { get; set; }
    public int SampleRate { get; set; }
}
