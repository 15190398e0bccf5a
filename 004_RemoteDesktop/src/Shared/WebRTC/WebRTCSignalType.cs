namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Types of WebRTC signaling messages exchanged between viewer and agent.
/// </summary>
public enum WebRTCSignalType
{
    /// <summary>
    /// SDP offer from one peer.
    /// </summary>
    Offer,

    /// <summary>
    /// SDP answer from the other peer.
    /// </summary>
    Answer,

    /// <summary>
    /// ICE candidate for connectivity establishment.
    /// </summary>
    IceCandidate,

    /// <summary>
    /// Request to terminate the WebRTC session.
    /// </summary>
    Terminate,

    /// <summary>
    /// Notification that the DataChannel is ready for use.
    /// </summary>
    DataChannelOpen,

    /// <summary>
    /// Connection state change notification.
    /// </summary>
    ConnectionStateChanged
}
