using Microsoft.Extensions.Logging;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Client.P2P;

/// <summary>
/// The answering side of one P2P attempt: takes the admin's offer, sends the answer and the local
/// candidates over signaling. One instance per generation, as on the admin side.
/// </summary>
public sealed class ClientP2PSession : IDisposable
{
    private readonly SignalingClient _signaling;

    public ClientP2PSession(SignalingClient signaling, SessionStartedPayload session,
        int generation = 0, RelayInfo? relay = null)
    {
        _signaling = signaling;
        Session = session;
        Generation = generation;
        Relay = relay;
        Peer = new DirectPeerConnection(
            new P2POptions
            {
                StunServers = session.StunServers ?? [],
                Relay = relay,
                ConnectTimeout = P2PTimeouts.For(session, generation, relay)
            }, (ILogger?)null);
        Peer.LocalCandidate += c => SafeSend("signal.candidate", c);
    }

    public SessionStartedPayload Session { get; }
    public int Generation { get; }
    public RelayInfo? Relay { get; }
    public DirectPeerConnection Peer { get; }

    public async Task AnswerAsync(string offerSdp)
    {
        // A refused offer has already closed the peer with its reason.
        var sdp = await Peer.AcceptOfferAsync(offerSdp).ConfigureAwait(false);
        if (sdp is null) return;
        await SafeSend("signal.answer", new SdpPayload(sdp, Generation)).ConfigureAwait(false);
        // The answer is queued before any candidate, as the offer is on the admin side.
        Peer.StartTrickle();
    }

    public void AddCandidate(IceCandidatePayload c) => Peer.AddRemoteCandidate(c);

    /// <summary>Sends only while signaling is up; failures are dropped.</summary>
    public Task SafeSend(string type, object? payload)
    {
        if (!_signaling.IsConnected) return Task.CompletedTask;
        return _signaling.SendAsync(type, payload, Session.SessionId, Session.Token)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }

    public void Close(ErrorCode reason) => Peer.Close(reason, true);
    public void Dispose() => Peer.Dispose();
}
