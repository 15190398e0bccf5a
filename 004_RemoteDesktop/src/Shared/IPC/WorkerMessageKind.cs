using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Shared.IPC;

/// <summary>
/// Wire-enum for worker IPC messages. Framing is <c>[4-byte length][1-byte kind][payload]</c>.
/// Payload is either UTF-8 JSON (Ready, all session-control messages) or raw bytes (VideoFrame, Input).
/// </summary>
public enum WorkerMessageKind
{
    /// <summary>
    /// Values are written as the single kind byte on the wire; renumbering breaks the peer process,
    /// so add new kinds with fresh values.
    /// </summary>
    Ready = 0x01,
    StartSession = 0x02,
    StopSession = 0x03,
    Input = 0x04,
    VideoFrame = 0x05,
    SelectMonitor = 0x06,
    UpdateQuality = 0x07,
    RequestKeyFrame = 0x08,
    Shutdown = 0x09,
    Heartbeat = 0x0A,

    // Main asks the Worker to lock the workstation.
    LockWorkstation = 0x0B,
    /// <summary>
    /// Reply to LockWorkstation, sent back from the Worker to Main.
    /// </summary>
    WorkstationLockResult = 0x0C,
}
