namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// TURN provider type for relay servers
/// </summary>
public enum TurnProvider
{
    None,
    Twilio,
    Coturn
}

/// <summary>
/// ICE candidate transport policy mode.
/// </summary>
public enum IceTransportMode
{
    /// <summary>Allow all candidate types, including direct host/srflx candidates.</summary>
    All,

    /// <summary>Force relay-only transport through allocated TURN relay candidates.</summary>
    TurnOnly
}

/// <summary>
/// The states follow the standard peer connection lifecycle; Failed and Closed are terminal.
/// </summary>
public enum WebRtcPeerConnectionState
{
    New,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed
}
