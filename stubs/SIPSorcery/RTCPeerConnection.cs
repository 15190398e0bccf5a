// Stand-in for SIPSorcery's RTCPeerConnection (SIPSorcery is not served here). Not a WebRTC stack:
// no ICE, DTLS or SCTP. setLocalDescription starts a listener on 127.0.0.1 and reports it as a host
// candidate; the offering side dials the answering side's candidates, both check each other against
// the ice-ufrag/pwd and fingerprint of the SDP (Hello), and the data channels then travel over that
// TCP connection (SctpAssociation). The fingerprint is random bytes per peer, not a certificate's.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, Error }
public enum RTCPeerConnectionState { @new, connected, disconnected, failed, closed }
public enum RTCIceConnectionState { @new, connected, disconnected }
public enum RTCIceGatheringState { @new, gathering, complete }
public enum RTCIceTransportPolicy { all, relay }

public class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public class RTCConfiguration
{
    /// <summary>Not contacted: the stand-in gathers host candidates only.</summary>
    public List<RTCIceServer> iceServers { get; set; } = new();
    public RTCIceTransportPolicy iceTransportPolicy { get; set; }
    public bool X_UseRtpFeedbackProfile { get; set; }
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCOfferOptions { }
public class RTCAnswerOptions { }

public sealed record RTCDtlsFingerprint(string algorithm, string value)
{
    public override string ToString() => $"{algorithm} {value}";
}

public class RTCPeerConnection
{
    private readonly RTCConfiguration _config;
    private readonly object _sync = new();
    private readonly string _ufrag = RandomNumberGenerator.GetHexString(8, lowercase: true);
    private readonly string _pwd = RandomNumberGenerator.GetHexString(24, lowercase: true);
    private readonly List<RTCDataChannel> _channels = new();
    private readonly List<RTCIceCandidate> _remoteCandidates = new();
    private readonly RtpIceChannel _iceChannel = new();
    private RTCSessionDescriptionInit? _local;
    private string? _remoteUfrag;
    private string? _remotePwd;
    private TcpListener? _listener;
    private RTCIceCandidate? _host;
    private bool _closed;

    public RTCPeerConnection(RTCConfiguration? configuration = null) => _config = configuration ?? new RTCConfiguration();

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;

    public RTCPeerConnectionState connectionState { get; private set; }
    public RTCIceGatheringState iceGatheringState { get; private set; }
    /// <summary>32 random bytes per peer, in the SDP's a=fingerprint line.</summary>
    public RTCDtlsFingerprint DtlsCertificateFingerprint { get; } =
        new("sha-256", string.Join(":", RandomNumberGenerator.GetBytes(32).Select(b => b.ToString("X2"))));
    /// <summary>The remote description's fingerprint; the peer proves it in its Hello.</summary>
    public RTCDtlsFingerprint? RemotePeerDtlsFingerprint { get; private set; }
    public RTCSctpTransport sctp { get; } = new();
    public RtpIceChannel GetRtpChannel() => _iceChannel;

    private bool IsOfferer => _local?.type == RTCSdpType.offer;

    /// <summary>A channel created before the connection is up opens with it.</summary>
    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var dc = new RTCDataChannel(label);
        SctpAssociation? association;
        lock (_sync)
        {
            _channels.Add(dc);
            association = sctp.RTCSctpAssociation;
        }
        association?.Open(new[] { dc });
        return Task.FromResult(dc);
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null) =>
        new() { type = RTCSdpType.offer, sdp = Sdp() };

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null)
    {
        if (_remoteUfrag is null) throw new InvalidOperationException("There is no remote offer to answer.");
        return new() { type = RTCSdpType.answer, sdp = Sdp() };
    }

    private string Sdp() => string.Join("\r\n",
        "v=0", "o=- 0 1 IN IP4 127.0.0.1", "s=-", "t=0 0",
        "m=application 9 TCP/DTLS/SCTP webrtc-datachannel", "c=IN IP4 0.0.0.0",
        $"a=ice-ufrag:{_ufrag}", $"a=ice-pwd:{_pwd}", $"a=fingerprint:{DtlsCertificateFingerprint}", "a=mid:0", "");

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        lock (_sync) _local = description;
        Gather();
        return Task.CompletedTask;
    }

    /// <summary>Listens on 127.0.0.1 and reports that address as the one host candidate.</summary>
    private void Gather()
    {
        lock (_sync)
        {
            if (_closed || iceGatheringState != RTCIceGatheringState.@new) return;
            iceGatheringState = RTCIceGatheringState.gathering;
            // There is no TURN server here, so a relay-only configuration gathers nothing.
            if (_config.iceTransportPolicy != RTCIceTransportPolicy.relay)
            {
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                var endpoint = (IPEndPoint)_listener.LocalEndpoint;
                _host = new RTCIceCandidate(RTCIceCandidateType.host, endpoint.Address.ToString(), endpoint.Port, _ufrag);
                _ = AcceptLoop(_listener);
            }
        }
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
        if (_host is not null) onicecandidate?.Invoke(_host);
        iceGatheringState = RTCIceGatheringState.complete;
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
    }

    /// <summary>Takes an offer before any local description, or the answer to this side's offer; once.</summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        var lines = (description.sdp ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        string? Attribute(string name) =>
            lines.FirstOrDefault(l => l.StartsWith($"a={name}:", StringComparison.Ordinal))?[(name.Length + 3)..];
        var ufrag = Attribute("ice-ufrag");
        var pwd = Attribute("ice-pwd");
        if (ufrag is null || pwd is null || Attribute("fingerprint")?.Split(' ') is not [var algorithm, var value]
            || !lines.Any(l => l.StartsWith("m=application ", StringComparison.Ordinal)))
            return SetDescriptionResultEnum.Error;

        List<RTCIceCandidate> dial;
        lock (_sync)
        {
            var expected = _local is null ? RTCSdpType.offer : IsOfferer ? RTCSdpType.answer : (RTCSdpType?)null;
            if (_closed || _remoteUfrag is not null || description.type != expected) return SetDescriptionResultEnum.Error;
            _remoteUfrag = ufrag;
            _remotePwd = pwd;
            RemotePeerDtlsFingerprint = new RTCDtlsFingerprint(algorithm, value);
            dial = IsOfferer ? _remoteCandidates.ToList() : new();
        }
        foreach (var candidate in dial) _ = Dial(candidate);
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>The offering side dials the candidate (now, or once the answer is set); the answering
    /// side waits to be dialed.</summary>
    public void addIceCandidate(RTCIceCandidateInit candidateInit)
    {
        var candidate = RTCIceCandidate.Parse(candidateInit.candidate);
        bool dial;
        lock (_sync)
        {
            _remoteCandidates.Add(candidate);
            dial = IsOfferer && _remoteUfrag is not null;
        }
        if (dial) _ = Dial(candidate);
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true) _ = Establish(await listener.AcceptTcpClientAsync(), dialed: null);
        }
        catch (Exception) { } // the listener stops once connected or closed
    }

    private async Task Dial(RTCIceCandidate remote)
    {
        var client = new TcpClient();
        try { await client.ConnectAsync(remote.address, remote.port); }
        catch (Exception) { client.Dispose(); return; } // another candidate may still connect
        await Establish(client, remote);
    }

    /// <summary>What this side says in its Hello (<paramref name="mine"/>), or expects in the other's:
    /// "receiver-ufrag:sender-ufrag receiver-pwd sender-fingerprint", as the two SDPs gave them.</summary>
    private string Hello(bool mine) => mine
        ? $"{_remoteUfrag}:{_ufrag} {_remotePwd} {DtlsCertificateFingerprint}"
        : $"{_ufrag}:{_remoteUfrag} {_pwd} {RemotePeerDtlsFingerprint}";

    /// <summary>The dialing side sends its Hello first; the accepting side checks it and answers with
    /// its own as the first frame of the association. The first connection that passes is the one used.</summary>
    private async Task Establish(TcpClient client, RTCIceCandidate? dialed)
    {
        (SctpAssociation.Kind Kind, ushort Stream, byte[] Payload)? hello;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            if (dialed is not null)
                await client.GetStream().WriteAsync(SctpAssociation.Frame(SctpAssociation.Kind.Hello, 0, Encoding.UTF8.GetBytes(Hello(mine: true))), timeout.Token);
            hello = await SctpAssociation.ReadFrameAsync(client.GetStream(), timeout.Token);
        }
        catch (Exception) { client.Dispose(); return; }

        SctpAssociation association;
        RTCDataChannel[] local;
        TcpListener? listener;
        lock (_sync)
        {
            if (_closed || sctp.RTCSctpAssociation is not null || _remoteUfrag is null
                || hello is not { Kind: SctpAssociation.Kind.Hello } h || Encoding.UTF8.GetString(h.Payload) != Hello(mine: false))
            {
                client.Dispose();
                return;
            }
            var near = (IPEndPoint)client.Client.LocalEndPoint!;
            var far = (IPEndPoint)client.Client.RemoteEndPoint!;
            // The dialing side's source address was never signalled: peer-reflexive, as in ICE.
            _iceChannel.NominatedEntry = dialed is not null
                ? new ChecklistEntry(new RTCIceCandidate(RTCIceCandidateType.host, near.Address.ToString(), near.Port, _ufrag), dialed)
                : new ChecklistEntry(_host!, new RTCIceCandidate(RTCIceCandidateType.prflx, far.Address.ToString(), far.Port, _remoteUfrag));
            association = new SctpAssociation(client, IsOfferer, OnRemoteChannel, OnAssociationEnded);
            if (dialed is null) association.Enqueue(null, SctpAssociation.Frame(SctpAssociation.Kind.Hello, 0, Encoding.UTF8.GetBytes(Hello(mine: true))));
            sctp.RTCSctpAssociation = association;
            connectionState = RTCPeerConnectionState.connected;
            local = _channels.ToArray();
            listener = _listener;
        }
        listener?.Stop();
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        association.Open(local);
        association.Start();
    }

    private void OnRemoteChannel(RTCDataChannel dc)
    {
        lock (_sync) _channels.Add(dc);
        ondatachannel?.Invoke(dc);
    }

    /// <summary>The other side closed or the connection broke (not after close()).</summary>
    private void OnAssociationEnded()
    {
        lock (_sync)
        {
            if (_closed) return;
            connectionState = RTCPeerConnectionState.disconnected;
        }
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.disconnected);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.disconnected);
    }

    /// <summary>Closes this side without raising its events; the other side sees its channels close and
    /// its connection go disconnected once the queued messages are out.</summary>
    public void close()
    {
        SctpAssociation? association;
        RTCDataChannel[] channels;
        TcpListener? listener;
        lock (_sync)
        {
            if (_closed) return;
            _closed = true;
            connectionState = RTCPeerConnectionState.closed;
            association = sctp.RTCSctpAssociation;
            channels = _channels.ToArray();
            listener = _listener;
        }
        listener?.Stop();
        foreach (var dc in channels) dc.Ended(null, raise: false);
        association?.Close();
    }
}
