namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Creates <see cref="WebRTCPeerService"/> peers (SIPSorcery). They carry all media over the data
/// channel: the RTP track flags find no tracks, and the peers report none active.
/// </summary>
public class WebRTCPeerServiceFactory : IWebRtcPeerFactory
{
    public string EngineName => "SIPSorcery";

    public IWebRtcPeer Create(WebRTCConfig? config = null, bool useRtpVideoTrack = false, bool useRtpAudioTrack = false) =>
        new WebRTCPeerService(config);
}
