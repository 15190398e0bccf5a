namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Creates <see cref="IWebRtcPeer"/> instances for a specific WebRTC engine.
/// </summary>
public interface IWebRtcPeerFactory
{
    /// <summary>Engine identifier.</summary>
    string EngineName { get; }

    /// <summary>
    /// Both track flags default to off, so media goes over data channels unless RTP tracks are
    /// asked for.
    /// </summary>
    IWebRtcPeer Create(
        WebRTCConfig? config = null,
        bool useRtpVideoTrack = false,
        bool useRtpAudioTrack = false);
}
