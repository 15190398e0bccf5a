using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Protocol;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using ChatMessage = RemoteDesktop.Shared.Protocol.ChatMessage;

namespace RemoteDesktop.Shared.P2P;

/// <summary>
/// Eine Ende-zu-Ende verschlüsselte Peer-Verbindung mit drei Datenkanälen:
/// <list type="bullet">
/// <item><c>control</c> – reliabel/geordnet, Textnachrichten (Handshake, Steuerung)</item>
/// <item><c>screen</c> – reliabel/geordnet: Bilder. Sehr kleine Bilder passen in ein
///       einziges Paket; größere werden vom <see cref="FrameAssembler"/> aus
///       Fragmenten zusammengesetzt</item>
/// <item><c>chat</c> – reliabel/geordnet: Text und Dateien des Datei-Chats</item>
/// </list>
/// Jedes Bild bekommt eine eigene Bild-ID (siehe <see cref="RemoteDesktop.Shared.Protocol.FrameAssembler"/>).
///
/// Die STUN-Server stammen aus den Optionen und werden vorab geprüft. Ist ein Relay
/// konfiguriert, wird ausschließlich über dieses verbunden, nur zu den erlaubten
/// Relay-Adressen. Kommt keine Verbindung zustande, endet der Versuch am Zeitlimit.
/// </summary>
public sealed class DirectPeerConnection : IDisposable
{
    public const string ControlLabel = "control";
    public const string ScreenLabel = "screen";
    public const string ChatLabel = "chat";

    private readonly P2POptions _options;
    private readonly ILogger _log;
    private readonly RTCPeerConnection _pc;
    private readonly object _sync = new();
    private readonly FrameAssembler _assembler = new();
    private readonly object _chatSend = new();
    /// <summary>Ablageordner für empfangene Chat-Dateien.</summary>
    public string ChatInboxDirectory { get; init; } = ChatInbox.Directory;
    /// <summary>Empfänger des Chat-Kanals, wird bei der ersten eingehenden Nachricht angelegt.</summary>
    private ChatReceiver? _chatReceiver;
    /// <summary>Fortlaufende Nummer ausgehender Chat-Nachrichten.</summary>
    private uint _chatId;
    private readonly List<IceCandidatePayload> _pendingLocal = new();
    private readonly List<IceCandidatePayload> _pendingRemote = new();

    private Timer? _connectTimer;
    private Timer? _heartbeatTimer;
    private Timer? _readyPoll;
    private bool _trickleStarted;
    private bool _remoteDescriptionSet;
    private long _lastRemoteActivity;
    private string[]? _relayAddresses;   // erlaubte Relay-Adressen (null bei direktem Pfad)
    private SctpTuning? _tuning;         // Datenkanal-Beschleunigung
    /// <summary>
    /// Transitions are only 0→1 in BeginConnecting, 1→2 in CheckReady and any→3 in Close.
    /// </summary>
    private int _state; // 0 neu, 1 verhandelt, 2 verbunden, 3 beendet

    private RTCDataChannel? _chat;
    private RTCDataChannel? _control;
    private RTCDataChannel? _screen;

    public DirectPeerConnection(P2POptions options, ILogger? logger = null)
    {
        _options = options;
        _log = logger ?? NullLogger.Instance;

        RTCConfiguration config;
        if (options.Relay is { } relay)
        {
            // Relayplan: ausschließlich relay, Server und Dienstkonto
            // statt der freien Standardliste.
            _relayAddresses = relay.Addresses;
            // Every relay URL gets the same username and credential; the relay policy keeps ICE
            // off host and server-reflexive paths.
            config = new RTCConfiguration
            {
                iceServers = SdpPolicy.ValidateRelayServers(relay.Urls)
                    .Select(u => new RTCIceServer { urls = u, username = relay.Username, credential = relay.Credential })
                    .ToList(),
                iceTransportPolicy = RTCIceTransportPolicy.relay
            };
        }
        else
        {
            var servers = SdpPolicy.ValidateIceServers(options.StunServers);
            config = new RTCConfiguration
            {
                iceServers = servers.Select(u => new RTCIceServer { urls = u }).ToList(),
                iceTransportPolicy = RTCIceTransportPolicy.all
            };
        }
        _pc = new RTCPeerConnection(config);

        _pc.onicecandidate += OnLocalIceCandidate;
        _pc.onconnectionstatechange += OnConnectionStateChange;
        _pc.ondatachannel += OnRemoteDataChannel;
    }

    public event Action<IceCandidatePayload>? LocalCandidate;
    public event Action<PeerPathInfo>? Connected;
    public event Action<ErrorCode>? Closed;
    public event Action<DesktopFrame>? FrameReceived;
    public event Action<ControlMessage>? ControlReceived;
    /// <summary>Empfangene Chat-Textnachricht.</summary>
    public event Action<ChatMessage>? ChatReceived;
    /// <summary>Eine eingehende Chat-Dateiübertragung beginnt.</summary>
    public event Action<ChatTransferInfo>? ChatFileStarted;
    public event Action<uint, long>? ChatFileProgress;
    public event Action<uint, ChatFile>? ChatFileFinished;

    public bool IsConnected => Volatile.Read(ref _state) == 2;
    public bool IsClosed => Volatile.Read(ref _state) == 3;

    /// <summary>Fingerprint-Vergleichscode, verfügbar nach Aufbau (<see cref="IsConnected"/>).</summary>
    public string? VerificationCode { get; private set; }

    /// <summary>Art/Ort des aktiven Verbindungspfads,
    /// verfügbar nach Aufbau (<see cref="IsConnected"/>).</summary>
    public PeerPathInfo? Path { get; private set; }

    // ------------------------------------------------------------------
    // Verhandlung: Anbieter
    // ------------------------------------------------------------------

    public async Task<string> CreateOfferAsync()
    {
        BeginConnecting();

        // Only the offering side creates channels; the answering side receives them through
        // OnRemoteDataChannel.
        _control = await _pc.createDataChannel(ControlLabel, new RTCDataChannelInit { ordered = true });
        _screen = await _pc.createDataChannel(ScreenLabel, new RTCDataChannelInit { ordered = true });
        WireChannel(_control);
        WireChannel(_screen);
        _chat = await _pc.createDataChannel(ChatLabel, new RTCDataChannelInit { ordered = true });
        WireChatChannel(_chat);

        var offer = _pc.createOffer(null);
        await _pc.setLocalDescription(offer);
        // The local SDP is checked after it is applied; a violation closes the connection and
        // throws.
        EnsureLocalSdpAllowed(offer.sdp);
        return offer.sdp;
    }

    /// <summary>Verarbeitet ein empfangenes Angebot und liefert die Antwort.</summary>
    public async Task<string?> AcceptOfferAsync(string offerSdp)
    {
        BeginConnecting();

        // The remote SDP is checked before it is applied, so a rejected offer never reaches the
        // peer connection.
        if (!SdpPolicy.IsSdpAllowed(offerSdp, out var reason, _relayAddresses))
        {
            _log.LogWarning("Angebot abgelehnt: {Reason}", reason);
            Close(ErrorCode.PolicyViolation, notifyRemote: false);
            return null;
        }

        var result = _pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = offerSdp
        });
        if (result != SetDescriptionResultEnum.OK)
        {
            _log.LogWarning("Angebot ungültig: {Result}", result);
            Close(ErrorCode.P2PFailed, notifyRemote: false);
            return null;
        }

        MarkRemoteDescriptionSet();
        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer);
        EnsureLocalSdpAllowed(answer.sdp);
        return answer.sdp;
    }

    /// <summary>Verarbeitet die Antwort des Remote-Peers.</summary>
    public bool ApplyAnswer(string answerSdp)
    {
        if (!SdpPolicy.IsSdpAllowed(answerSdp, out var reason, _relayAddresses))
        {
            _log.LogWarning("Antwort abgelehnt: {Reason}", reason);
            Close(ErrorCode.PolicyViolation, notifyRemote: false);
            return false;
        }

        var result = _pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.answer,
            sdp = answerSdp
        });
        if (result != SetDescriptionResultEnum.OK)
        {
            _log.LogWarning("Antwort ungültig: {Result}", result);
            Close(ErrorCode.P2PFailed, notifyRemote: false);
            return false;
        }

        MarkRemoteDescriptionSet();
        return true;
    }

    // ------------------------------------------------------------------
    // Kandidatenaustausch (Trickle)
    // ------------------------------------------------------------------

    /// <summary>
    /// Startet die Auslieferung lokaler Kandidaten. Vorher eintreffende
    /// Kandidaten werden gesammelt und jetzt nachgereicht.
    /// </summary>
    public void StartTrickle()
    {
        // The list is copied and cleared under the lock and the handlers run outside it. This
        // pairs with the _trickleStarted check in OnLocalIceCandidate, so each candidate is
        // delivered exactly once.
        List<IceCandidatePayload> pending;
        lock (_sync)
        {
            _trickleStarted = true;
            pending = _pendingLocal.ToList();
            _pendingLocal.Clear();
        }
        foreach (var candidate in pending)
        {
            LocalCandidate?.Invoke(candidate);
        }
    }

    public bool AddRemoteCandidate(IceCandidatePayload candidate)
    {
        if (!SdpPolicy.IsCandidateAllowed(candidate.Candidate, out var reason, _relayAddresses))
        {
            _log.LogWarning("Remote-Kandidat verworfen: {Reason}", reason);
            return false;
        }

        lock (_sync)
        {
            // Candidates arriving before the remote description are held and applied by
            // MarkRemoteDescriptionSet. They already passed the policy check above.
            if (!_remoteDescriptionSet)
            {
                _pendingRemote.Add(candidate);
                return true;
            }
        }
        ApplyRemoteCandidate(candidate);
        return true;
    }

    // ------------------------------------------------------------------
    // Nachrichtenkanäle
    // ------------------------------------------------------------------

    public bool SendControl(ControlMessage message)
    {
        var dc = _control;
        if (!IsConnected || dc is null || dc.readyState != RTCDataChannelState.open)
        {
            return false;
        }
        try
        {
            dc.send(message.Serialize());
            return true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Senden auf Steuerkanal fehlgeschlagen");
            return false;
        }
    }

    /// <summary>
    /// Sendet ein komplettes Bild fragmentiert auf dem reliablen Bildkanal.
    /// Sehr kleine Bilder passen in ein einziges Paket; größere werden
    /// zerlegt und vom <see cref="FrameAssembler"/> wieder
    /// zusammengesetzt. Je Fragment höchstens 16384 Bytes Nutzlast.
    /// </summary>
    public bool SendFrame(uint frameId, int width, int height, byte[] jpeg)
    {
        var dc = _screen;
        if (!IsConnected || dc is null || dc.readyState != RTCDataChannelState.open)
        {
            return false;
        }
        try
        {
            // Each fragment carries at most 16384 bytes of image data.
            foreach (var fragment in FrameCodec.Split(frameId, width, height, jpeg, FrameCodec.DefaultChunkPayload))
            {
                dc.send(fragment, 0, fragment.Length);
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Senden auf Bildkanal fehlgeschlagen");
            return false;
        }
    }

    /// <summary>Puffergröße des Bildkanals (Warteschlange noch nicht gesendeter Bytes).</summary>
    public ulong ScreenBufferedAmount => _screen?.bufferedAmount ?? 0;

    // ------------------------------------------------------------------
    // Lebensende
    // ------------------------------------------------------------------

    public void Close(ErrorCode reason, bool notifyRemote = true)
    {
        // Only the first caller gets past the state check, so the teardown and the Closed event
        // run once. A bye is only sent if negotiation had begun.
        bool wasConnectedOrConnecting;
        lock (_sync)
        {
            if (_state == 3) return;
            wasConnectedOrConnecting = _state == 1 || _state == 2;
            _state = 3;
        }

        if (notifyRemote && wasConnectedOrConnecting)
        {
            try { _control?.send(ControlMessage.ByeMsg(reason.ToString()).Serialize()); }
            catch { /* ignorieren */ }
        }

        _connectTimer?.Dispose();
        // Disposed under _chatSend, the lock that also guards creating and feeding the receiver,
        // so this never overlaps an Add.
        lock (_chatSend) { _chatReceiver?.Dispose(); }
        _heartbeatTimer?.Dispose();
        _tuning?.Dispose();
        _readyPoll?.Dispose();
        // With a bye pending, the peer connection closes 300 ms later so the bye has a chance to
        // leave. Closed is raised before that delay runs out.
        Task.Delay(notifyRemote && wasConnectedOrConnecting ? 300 : 0).ContinueWith(_ =>
        {
            try { _pc.close(); }
            catch (Exception ex) { _log.LogDebug(ex, "Fehler beim Schließen"); }
        }, TaskScheduler.Default);

        _log.LogInformation("P2P-Verbindung geschlossen: {Reason}", reason);
        Closed?.Invoke(reason);
    }

    /// <summary>
    /// Dispose sends a bye when the connection had started.
    /// </summary>
    public void Dispose() => Close(ErrorCode.ConnectionLost);

    // ------------------------------------------------------------------
    // Interna
    // ------------------------------------------------------------------

    private void BeginConnecting()
    {
        lock (_sync)
        {
            // Single use: a second Create/Accept call, or one after Close, throws.
            if (_state != 0) throw new InvalidOperationException("Verbindung wurde bereits gestartet.");
            _state = 1;
        }
        _connectTimer = new Timer(_ =>
        {
            // One-shot timer; it closes only if the connection is still negotiating (state 1).
            if (Volatile.Read(ref _state) == 1)
            {
                _log.LogWarning("Keine Verbindung innerhalb von {Timeout} ({Mode}).",
                    _options.ConnectTimeout, _relayAddresses is null ? "direkt" : "Relay");
                Close(ErrorCode.P2PFailed, notifyRemote: false);
            }
        }, null, _options.ConnectTimeout, Timeout.InfiniteTimeSpan);
        // CheckReady returns without retrying while the nominated pair or the fingerprints are
        // still missing. This poll retries every 250 ms until the state leaves 1, and CheckReady
        // then disposes it.
        _readyPoll = new Timer(_ => CheckReady(), null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
    }

    private void EnsureLocalSdpAllowed(string sdp)
    {
        if (SdpPolicy.IsSdpAllowed(sdp, out var reason, _relayAddresses)) return;
        Close(ErrorCode.PolicyViolation, notifyRemote: false);
        throw new InvalidOperationException("Lokales SDP verletzt Richtlinie: " + reason);
    }

    /// <summary>
    /// The flag is set and the queue drained under the same lock that AddRemoteCandidate checks. A
    /// candidate arriving at the same moment is either queued before the drain or applied directly,
    /// so none is lost. Candidates are applied outside the lock.
    /// </summary>
    private void MarkRemoteDescriptionSet()
    {
        List<IceCandidatePayload> pending;
        lock (_sync)
        {
            _remoteDescriptionSet = true;
            pending = _pendingRemote.ToList();
            _pendingRemote.Clear();
        }
        foreach (var candidate in pending) ApplyRemoteCandidate(candidate);
    }

    private void ApplyRemoteCandidate(IceCandidatePayload candidate)
    {
        try
        {
            _pc.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = candidate.Candidate,
                sdpMid = candidate.SdpMid ?? "0",
                sdpMLineIndex = candidate.SdpMLineIndex
            });
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Remote-Kandidat konnte nicht hinzugefügt werden");
        }
    }

    private void OnLocalIceCandidate(RTCIceCandidate c)
    {
        // In relay mode only relay candidates are passed on; in direct mode relay candidates are
        // dropped. The null test on _relayAddresses is what selects the mode.
        if (c is null || (c.type == RTCIceCandidateType.relay) != (_relayAddresses is not null)) return;
        var candStr = c.candidate ?? "";
        // Peers and SdpPolicy always see the "candidate:" attribute form. If the library string
        // lacks it, the object's string form is prefixed.
        if (!candStr.StartsWith("candidate:", StringComparison.Ordinal))
        {
            candStr = "candidate:" + c;
        }

        // Local candidates pass the same address policy as remote ones, so a disallowed address is
        // never sent to the peer.
        if (!SdpPolicy.IsCandidateAllowed(candStr, out _, _relayAddresses)) return;

        var payload = new IceCandidatePayload(candStr, c.sdpMid, c.sdpMLineIndex);
        lock (_sync)
        {
            if (!_trickleStarted)
            {
                _pendingLocal.Add(payload);
                return;
            }
        }
        LocalCandidate?.Invoke(payload);
    }

    private void OnConnectionStateChange(RTCPeerConnectionState state)
    {
        _log.LogDebug("PeerConnection-Status: {State}", state);
        switch (state)
        {
            case RTCPeerConnectionState.connected:
                CheckReady();
                break;
            case RTCPeerConnectionState.failed:
            case RTCPeerConnectionState.disconnected:
            case RTCPeerConnectionState.closed:
                // Ends with ConnectionLost once connected, P2PFailed before that. No bye is sent
                // because the transport is already down.
                Close(IsConnected ? ErrorCode.ConnectionLost : ErrorCode.P2PFailed, notifyRemote: false);
                break;
        }
    }

    private void OnRemoteDataChannel(RTCDataChannel dc)
    {
        // Each label is accepted once; a duplicate or unknown label is closed. Chat is not wired
        // to CheckReady because readiness needs only control and screen.
        if (dc.label == ControlLabel && _control is null) _control = dc;
        else if (dc.label == ScreenLabel && _screen is null) _screen = dc;
        else if (dc.label == ChatLabel && _chat is null)
        {
            _chat = dc;
            WireChatChannel(dc);
            return; // der Chat-Kanal ist für den Verbindungsaufbau nicht erforderlich
        }
        else
        {
            _log.LogWarning("Unerwarteter Datenkanal '{Label}' wird geschlossen", dc.label);
            dc.close();
            return;
        }
        WireChannel(dc);
        CheckReady();
    }

    private void WireChannel(RTCDataChannel dc)
    {
        dc.onopen += CheckReady;
        dc.onclose += () =>
        {
            // A channel closing while negotiating or connected ends the whole connection; after
            // Close it is ignored.
            if (Volatile.Read(ref _state) is 1 or 2)
            {
                Close(IsConnected ? ErrorCode.ConnectionLost : ErrorCode.P2PFailed,
                    notifyRemote: false);
            }
        };
        dc.onmessage += OnChannelMessage;
    }

    /// <summary>Eingehender Chat: alle Nachrichten laufen auf einem Kanal in Sendereihenfolge.</summary>
    private void WireChatChannel(RTCDataChannel dc)
    {
        dc.onmessage += (_, protocol, data) =>
        {
            if (Volatile.Read(ref _state) != 2 || data is null) return;
            Interlocked.Exchange(ref _lastRemoteActivity, Environment.TickCount64);
            lock (_chatSend)
            {
                if (_chatReceiver is null)
                {
                    _chatReceiver = new ChatReceiver(ChatInboxDirectory);
                    _chatReceiver.TextReceived += m => ChatReceived?.Invoke(m);
                    _chatReceiver.FileStarted += i => ChatFileStarted?.Invoke(i);
                    _chatReceiver.FileProgress += (id, n) => ChatFileProgress?.Invoke(id, n);
                    _chatReceiver.FileFinished += (id, f) => ChatFileFinished?.Invoke(id, f);
                }
                _chatReceiver.Add(data, DateTimeOffset.Now);
            }
        };
    }

    /// <summary>Verbunden und der Chat-Kanal ist offen.</summary>
    public bool IsChatAvailable => IsConnected && _chat?.readyState == RTCDataChannelState.open;

    public bool SendChatText(string text)
    {
        // Text that is empty after cleaning is not sent and returns false.
        var safe = ChatCodec.CleanText(text);
        return safe.Length > 0 && SendChatFrame(ChatCodec.Text(NextChatId(), safe));
    }

    /// <summary>
    /// Sendet eine Datei blockweise über den Chat-Kanal, mit Fortschritt und Abbruchmöglichkeit.
    /// Name, Größe und Dateianfang werden vor dem ersten Sendeframe geprüft. Bei vollem
    /// Sendepuffer wird gewartet, statt die Datei abzuwerfen.
    /// Rückgabe <c>true</c> bedeutet: alle Blöcke und die Prüfsumme wurden gesendet.
    /// </summary>
    public async Task<bool> SendChatFileAsync(
        string path, Action<long>? progress = null, CancellationToken ct = default)
    {
        if (!IsChatAvailable || !ChatFiles.IsAllowedName(path)) return false;
        var id = NextChatId();
        var started = false;

        try
        {
            // FileShare.ReadWrite: Editoren, die die Auswahl schreibend offen halten, dürfen versenden.
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: 64 * 1024, useAsync: true);
            var size = fs.Length;
            if (!ChatFiles.IsAllowedSize(size)) return false;
            var buffer = new byte[ChatCodec.ChunkPayload];
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // Checks the first 64 bytes, or fewer for a shorter file, against the name, then
            // rewinds so the first block still holds those bytes.
            const int head = 64;
            var headBytes = new byte[head];
            var read = await fs.ReadAtLeastAsync(headBytes, head, throwOnEndOfStream: false, ct);
            if (!ChatFiles.MatchesContent(path, headBytes.AsSpan(0, read))) return false;
            fs.Position = 0;

            if (!SendChatFrame(ChatCodec.FileStart(id, System.IO.Path.GetFileName(path), size))) return false;
            // Set only after FileStart went out, so a FileCancel is sent only for an id the
            // receiver knows.
            started = true;

            long sent = 0;
            var seq = 0u;
            while (sent < size)
            {
                // Example: size 40000 gives blocks of 16384, 16384 and 7232 with seq 0 to 2;
                // FileEnd then carries seq 3, the block count.
                var want = (int)Math.Min(buffer.Length, size - sent);
                var n = await fs.ReadAtLeastAsync(buffer.AsMemory(0, want), want, throwOnEndOfStream: false, ct);
                // A file that shrank while sending yields 0 here, and the size check below then
                // sends FileCancel.
                if (n == 0) break;

                // Gegen Pufferüberlauf: bei mehr als 4 MiB im Sendepuffer warten, bis er sich leert.
                while (_chat is { bufferedAmount: > 4u << 20 })
                {
                    if (!IsChatAvailable) return false;
                    await Task.Delay(5, ct);
                }

                if (!SendChatFrame(ChatCodec.FileData(id, seq++, buffer.AsSpan(0, n)))) return false;
                // The hash only covers blocks that were actually sent.
                sha.AppendData(buffer, 0, n);
                sent += n;
                progress?.Invoke(sent);
            }

            if (sent != size)
            {
                SendChatFrame(ChatCodec.FileCancel(id));
                return false;
            }
            return SendChatFrame(ChatCodec.FileEnd(id, seq, sha.GetHashAndReset()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            if (started) SendChatFrame(ChatCodec.FileCancel(id));
            return false;
        }
    }

    /// <summary>
    /// Ids start at 1 and wrap around after uint.MaxValue.
    /// </summary>
    private uint NextChatId() => Interlocked.Increment(ref _chatId);

    /// <summary>Sendet einen Chat-Frame; gleichzeitige Sendungen werden über eine Sperre nacheinander ausgeführt.</summary>
    private bool SendChatFrame(byte[] frame)
    {
        var dc = _chat;
        if (!IsConnected || dc is null || dc.readyState != RTCDataChannelState.open) return false;
        try
        {
            lock (_chatSend) dc.send(frame, 0, frame.Length);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Senden auf Chat-Kanal fehlgeschlagen");
            return false;
        }
    }

    private void CheckReady()
    {
        ChecklistEntry? entry;
        PeerPathInfo path;
        string localFingerprint, remoteFingerprint;
        lock (_sync)
        {
            // Only a quick precondition check is made under the lock; the slower work runs outside
            // it and the state is checked again before switching to 2.
            if (_state != 1) return;
            if (_pc.connectionState != RTCPeerConnectionState.connected) return;
            if (_control?.readyState != RTCDataChannelState.open) return;
            if (_screen?.readyState != RTCDataChannelState.open) return;
        }

        entry = _pc.GetRtpChannel()?.NominatedEntry;
        // No nominated pair yet is not an error; the poll calls again.
        if (entry?.LocalCandidate is null || entry.RemoteCandidate is null) return;

        // Relay-Pfad nur zu den erlaubten Relay-Adressen: bei korrekter
        // SdpPolicy unerreichbar, dennoch defensiv.
        if (!IsPathAllowed(entry.LocalCandidate) || !IsPathAllowed(entry.RemoteCandidate))
        {
            _log.LogError("Unzulässiger Relay-Pfad erkannt – Verbindung wird abgebrochen");
            // Uses the default notifyRemote, so a bye is sent, unlike the other failure paths
            // here.
            Close(ErrorCode.PolicyViolation);
            return;
        }

        path = new PeerPathInfo(
            entry.LocalCandidate.type.ToString(),
            entry.RemoteCandidate.type.ToString(),
            $"{entry.LocalCandidate.address}:{entry.LocalCandidate.port}",
            $"{entry.RemoteCandidate.address}:{entry.RemoteCandidate.port}");

        localFingerprint = _pc.DtlsCertificateFingerprint?.ToString() ?? "";
        remoteFingerprint = _pc.RemotePeerDtlsFingerprint?.ToString() ?? "";
        // An empty fingerprint on either side ends the attempt, because the verification code is
        // computed from both.
        if (localFingerprint == "" || remoteFingerprint == "")
        {
            _log.LogWarning("DTLS-Fingerprints fehlen");
            Close(ErrorCode.P2PFailed, notifyRemote: false);
            return;
        }

        // Status erneut unter der Sperre prüfen: parallele Aufrufe von
        // CheckReady dürfen die Verbindung nur einmal als hergestellt melden.
        lock (_sync)
        {
            if (_state != 1) return;
            _state = 2;
            Path = path;
            VerificationCode = Security.VerificationCode.Compute(localFingerprint, remoteFingerprint);
        }

        _connectTimer?.Dispose();
        _readyPoll?.Dispose();
        var tuning = SctpTuning.Start(_pc);
        if (tuning is null)
        {
            _log.LogWarning("Datenkanal-Beschleunigung nicht verfügbar");
        }
        // Resets the idle clock before the heartbeat starts. The field starts at 0, so without
        // this the first tick would measure time since system start and end the session at once.
        Interlocked.Exchange(ref _lastRemoteActivity, Environment.TickCount64);
        var heartbeat = new Timer(_ => HeartbeatTick(), null, _options.HeartbeatInterval, _options.HeartbeatInterval);
        lock (_sync)
        {
            if (_state == 3)
            {
                heartbeat.Dispose();
                tuning?.Dispose();
                return;
            }
            _tuning = tuning;
            _heartbeatTimer = heartbeat;
        }

        _log.LogInformation("P2P-Verbindung hergestellt ({Local} ⇄ {Remote})",
            path.LocalType, path.RemoteType);
        Connected?.Invoke(path);
    }

    private bool IsPathAllowed(RTCIceCandidate c)
    {
        // Non-relay candidates always pass. A relay candidate passes only with an address in the
        // list, ignoring case, so in direct mode it never does.
        if (c.type != RTCIceCandidateType.relay) return true;
        return _relayAddresses is not null && c.address is not null
            && _relayAddresses.Contains(c.address, StringComparer.OrdinalIgnoreCase);
    }

    private void HeartbeatTick()
    {
        if (!IsConnected) return;

        // Any message on control, screen or chat, including "hb", refreshes the clock. Example:
        // with HeartbeatTimeout 15 s, the session ends once more than 15000 ms pass without one.
        if (Environment.TickCount64 - Interlocked.Read(ref _lastRemoteActivity)
            > _options.HeartbeatTimeout.TotalMilliseconds)
        {
            _log.LogWarning("Keine Lebenszeichen der Gegenstelle – Sitzung wird beendet");
            Close(ErrorCode.ConnectionLost, notifyRemote: false);
            return;
        }
        SendControl(ControlMessage.Hb());
    }

    private void OnChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {
        // Nothing is delivered before state 2, which is set only after the path and fingerprints
        // were checked. Messages arriving earlier are dropped, not buffered.
        if (Volatile.Read(ref _state) != 2 || data is null) return;   // keine Nutzlast vor Pfadnachweis
        Interlocked.Exchange(ref _lastRemoteActivity, Environment.TickCount64);

        if (dc.label == ScreenLabel)
        {
            DesktopFrame? frame;
            // The lock makes Add calls run one at a time, so fragments are assembled in turn.
            lock (_assembler) frame = _assembler.Add(data);
            if (frame is not null) FrameReceived?.Invoke(frame);
            return;
        }
        if (dc.label != ControlLabel) return;

        var text = Encoding.UTF8.GetString(data);
        var message = ControlMessage.TryParse(text);
        if (message is null) return; // ungültige Nachrichten ignorieren

        if (message.T == "hb") return;
        if (message.T == "bye")
        {
            // An unknown reason falls back to ConnectionLost. notifyRemote is false so the bye is
            // not echoed back.
            var reason = Enum.TryParse<ErrorCode>(message.R, out var code) ? code : ErrorCode.ConnectionLost;
            Close(reason, notifyRemote: false);
            return;
        }
        ControlReceived?.Invoke(message);
    }
}
