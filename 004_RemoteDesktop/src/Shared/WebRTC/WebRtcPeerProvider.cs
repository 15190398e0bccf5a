namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// The WebRTC engine the services create peers with. Null: no engine, the relay carries everything.
/// </summary>
public static class WebRtcPeerProvider
{
    public static IWebRtcPeerFactory? Current { get; set; }
}
