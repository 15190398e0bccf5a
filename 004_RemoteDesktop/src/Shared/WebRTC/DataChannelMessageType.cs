using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// WebRTC Data Channel message types (1 byte prefix)
/// </summary>
public enum DataChannelMessageType : byte
{
    /// <summary>Video frame data</summary>
    Frame = 0x01,
    
    /// <summary>Input command (mouse/keyboard)</summary>
    Input = 0x02,
    
    /// <summary>Audio frame data</summary>
    Audio = 0x03,
    
    /// <summary>File transfer chunk</summary>
    FileChunk = 0x04,
    
    /// <summary>Clipboard data</summary>
    Clipboard = 0x05,
    
    /// <summary>Connection health check</summary>
    Ping = 0x06,

    /// <summary>Ping response</summary>
    Pong = 0x07,

    /// <summary>Stats (egress bitrate + current encoder params). Sent by the
    /// agent on a 1s cadence so the operator can watch the throttle/adapt
    /// controllers react in real time.</summary>
    Stats = 0x08,
}
