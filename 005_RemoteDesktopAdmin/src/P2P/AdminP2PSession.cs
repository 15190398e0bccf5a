using Microsoft.Extensions.Logging;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Admin.P2P;

/// <summary>
/// Owns the P2P connection for an admin connect attempt: creates the offer and
/// forwards/receives signaling. One instance per generation; an optional <see cref="RelayInfo"/>
/// is passed to the peer options and taken into account for the connect timeout.
/// </summary>
public sealed class AdminP2PSession : IDisposable
{
    private readonly SignalingClient _signaling;
    public AdminP2PSession(SignalingClient signaling, SessionStartedPayload session,
        int generation = 0, RelayInfo? relay = null)
    {
        _signaling = signaling;
        Session = session;
        Generation = generation;
        Relay = relay;
        Peer = new DirectPeerConnection(
            new P2POptions
            {
                StunServers = session.StunServers,
                Relay = relay,
                ConnectTimeout = P2PTimeouts.For(session, generation, relay)
            }, (ILogger?)null);
        // Candidates go through SafeSend, so any raised while signaling is down are dropped.
        Peer.LocalCandidate += c => SafeSend("signal.candidate", c);
    }

    public SessionStartedPayload Session { get; }
    /// <summary>The generation this attempt serves; sent along with the offer.</summary>
    public int Generation { get; }
    /// <summary>The relay paired with this generation at attempt time, if any.</summary>
    public RelayInfo? Relay { get; }
    public DirectPeerConnection Peer { get; }

    public async Task StartAsync()
    {
        var sdp = await Peer.CreateOfferAsync();
        await SafeSend("signal.offer", new SdpPayload(sdp, Generation));
        // Runs only after the offer send has completed or failed, so the offer is queued ahead of
        // candidates released by trickling.
        Peer.StartTrickle();
    }

    public void ApplyAnswer(string sdp) => Peer.ApplyAnswer(sdp);
    public void AddCandidate(IceCandidatePayload c) => Peer.AddRemoteCandidate(c);

    /// <summary>Sends only while the signaling channel is up; send failures are ignored.</summary>
    public Task SafeSend(string type, object payload)
    {
        if (!_signaling.IsConnected) return Task.CompletedTask;
        // The continuation absorbs faults and cancellation, so callers awaiting this never see a
        // send error.
        return _signaling.SendAsync(type, payload, Session.SessionId, Session.Token)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }

    public void Close(ErrorCode reason) => Peer.Close(reason, true);
    public void Dispose() => Peer.Dispose();
}
