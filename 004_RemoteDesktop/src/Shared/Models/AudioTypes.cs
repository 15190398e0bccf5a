namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Audio codecs used for streaming
/// </summary>
public enum AudioCodec
{
    /// <summary>
    /// Explicit values are the wire contract; keep them stable.
    /// </summary>
    PCM = 0,
    Opus = 1,
    AAC = 2
}

/// <summary>
/// Kinds of audio devices
/// </summary>
public enum AudioDeviceType
{
    Input = 0,
    Output = 1,
    Loopback = 2
}
