using System.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Services;
using RemoteDesktop.Shared.Video;
using RemoteDesktop.Shared.WebRTC;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Service for managing WebRTC peer connections on the Agent side
/// </summary>
public class WebRTCAgentService : IAsyncDisposable
{
    /// <summary>
    /// Incoming signals are registered on this connection in the constructor; outgoing signals,
    /// ICE-server fetches and route reports also go through it.
    /// </summary>
    private readonly HubConnection _signalRConnection;
    private IWebRtcPeer? _peerService;
    private Action? _nackBurstHandler;
    private string? _currentSessionId;
    private volatile bool _isP2PConnected = false;
    private readonly WebRTCConfig _config;
    /// <summary>
    /// Burst detector created with arguments 200 and 5; it counts every NACK reported by the peer
    /// and raises OnBurstDetected, which is turned into a keyframe request.
    /// </summary>
    private readonly NackBurstDetector _nackBurstDetector = new(200, 5);

    // Signals that arrive from the viewer can race the peer that prepares
    // this agent's answer. Queue them until the peer is ready.
    private readonly object _signalQueueLock = new();
    private readonly List<WebRTCSignal> _pendingSignals = new();
    /// <summary>
    /// Stays false until InitializeAsync has a peer that has finished InitializeAsReceiverAsync.
    /// Read and written only under _signalQueueLock.
    /// </summary>
    private bool _readyForSignals;
    /// <summary>
    /// Queue bound. When it is full the oldest signal is dropped, so a 33rd early signal evicts the
    /// first one.
    /// </summary>
    private const int MaxPendingSignals = 32;

    // 0 = alive, 1 = disposed. Guards against signals arriving after dispose
    // and against finishing initialization on an already disposed service.
    private int _disposed;

    // RTP video/audio track paths. Off by default; chosen through the constructor.
    private readonly bool _useRtpVideoTrack;
    private readonly bool _useRtpAudioTrack;
    /// <summary>
    /// Volatile because it is reset by the send path and by InitializeAsync, which can run on
    /// different threads.
    /// </summary>
    private volatile bool _rtpVideoSwitchedOver;

    // Consecutive RTP send failures after the switchover. After RtpFailureThreshold
    // failures in a row the switchover gate is cleared, so the next keyframe can retry.
    private int _rtpConsecutiveFailures;
    /// <summary>
    /// For example, three TrySendVideoAccessUnit failures in a row after the switchover clear the
    /// gate. A success in between resets the count to zero.
    /// </summary>
    private const int RtpFailureThreshold = 3;

    // Cumulative NACK and NACK-burst counts from the burst detector.
    public long NackTotalCount => _nackBurstDetector.TotalNacks;

    public long NackBurstTotalCount => _nackBurstDetector.TotalBursts;

    // TURN credentials are re-fetched periodically so long sessions keep valid relay credentials.
    private static readonly TimeSpan TurnRefreshInterval = TimeSpan.FromHours(5);
    /// <summary>
    /// Replaced each time the DataChannel opens. It is cancelled on re-initialization and on
    /// dispose so the loop stops touching a peer that is gone.
    /// </summary>
    private CancellationTokenSource? _turnRefreshCts;

    // Events
    public event Action<InputCommand>? OnInputReceived;
    public event Action<string, int, int, byte[]>? OnFileChunkReceived;
    public event Action? OnP2PConnected;
    public event Action<string>? OnP2PFailed;
    public event Action? OnKeyFrameRequestedByPeer;

    // Properties
    // _isP2PConnected is set by DataChannel state-change events; also verify
    // the actual _peerService.IsDataChannelOpen.
    public bool IsP2PConnected => _isP2PConnected && (_peerService?.IsDataChannelOpen ?? false);
    public bool HasTurnServers { get; private set; }
    public bool IsFileChannelOpen => _peerService?.IsFileChannelOpen ?? false;
    public double RoundTripTimeMs => _peerService?.RoundTripTimeMs ?? 0;

    public WebRTCAgentService(
        HubConnection signalRConnection,
        WebRTCConfig? config = null,
        bool useRtpVideoTrack = false,
        bool useRtpAudioTrack = false)
    {
        _signalRConnection = signalRConnection;
        _config = config ?? new WebRTCConfig();
        _useRtpVideoTrack = useRtpVideoTrack;
        _useRtpAudioTrack = useRtpAudioTrack;

        // Register signal handler
        _signalRConnection.On<string, WebRTCSignal>("ReceiveWebRTCSignal", HandleWebRTCSignal);
    }

    /// <summary>
    /// True when the peer set up the RTP video track.
    /// Whether frames actually flow over it is shown by IsRtpVideoStreaming.
    /// </summary>
    public bool IsRtpVideoActive => _peerService?.IsRtpVideoActive == true;

    /// <summary>
    /// End-to-end encryption enforcement. When true, every P2P send is refused while
    /// the peer has no session cipher, so the caller falls back to the relay. It is
    /// checked per send, never cached. The cipher is set via <see cref="RefreshCipher"/>.
    /// </summary>
    public bool RequireEncryption { get; set; }

    /// <summary>
    /// True once a keyframe has been sent over the RTP video track and the
    /// track is still active; later frames then go over the track as well.
    /// </summary>
    public bool IsRtpVideoStreaming => IsRtpVideoActive && _rtpVideoSwitchedOver;

    /// <summary>
    /// Number of H.264 access units sent over the RTP video track.
    /// </summary>
    public long RtpFramesSent => _peerService?.RtpFramesSent ?? 0;

    /// <summary>
    /// True when the peer set up the RTP audio track.
    /// </summary>
    public bool IsRtpAudioActive => _peerService?.IsRtpAudioActive == true;

    /// <summary>
    /// Audio frames sent over the RTP audio track since the peer was created.
    /// </summary>
    public long RtpAudioFramesSent => _peerService?.RtpAudioFramesSent ?? 0;

    /// <summary>
    /// RTCP feedback: PLI (Picture Loss Indication) / FIR (Full Intra
    /// Request) / NACK counts since the peer was created.
    /// </summary>
    public long PliCount => _peerService?.PliCount ?? 0;
    public long FirCount => _peerService?.FirCount ?? 0;
    public long NackCount => _peerService?.NackCount ?? 0;

    /// <summary>
    /// Initialize WebRTC as receiver (Agent receives connection from Client)
    /// </summary>
    public async Task InitializeAsync(string sessionId)
    {
        // Set before the gate is closed so that signals from the new session are queued instead of
        // being rejected as foreign.
        _currentSessionId = sessionId;
        // Close the signal-queue gate before tearing down the previous peer.
        lock (_signalQueueLock)
        {
            // Close the gate first. Signals arriving during teardown then go to the queue and are
            // not handed to the peer being disposed.
            _readyForSignals = false;
        }
        if (_peerService != null)
        {
            // Re-initialization: the previous peer is replaced. Cancel the old TURN
            // refresh loop before disposing the peer it references.
            _turnRefreshCts?.Cancel();
            _turnRefreshCts?.Dispose();
            _turnRefreshCts = null;
            _peerService.Dispose();
            _peerService = null;
        }
        // A new peer has not sent a keyframe yet, so the first H.264 frame must switch over again.
        _rtpVideoSwitchedOver = false;

        // RelayOnly: skip WebRTC P2P entirely and send every frame through the SignalR relay.
        if (_config.RelayOnly)
        {
            _isP2PConnected = false;
            Log("RelayOnly is set — skipping WebRTC P2P; agent will serve frames via SignalR relay");
            return;
        }

        // The peer implementation is supplied through WebRtcPeerProvider. When it is
        // absent the agent skips P2P and all frames flow through the SignalR relay.
        var peerFactory = WebRtcPeerProvider.Current;
        if (peerFactory == null)
        {
            _isP2PConnected = false;
            Log("No WebRTC media engine in this build — agent will serve frames via SignalR relay");
            return;
        }

        // Fetch ICE servers from Server
        var iceConfig = await GetConfigWithIceServersAsync();
        // Calculated from the fetched config. If the fetch failed, this is the configured default.
        HasTurnServers = WebRTCIcePlanner.HasTurnServers(iceConfig);

        // A disposal during the ICE-config fetch must abort before a peer is
        // created, otherwise that peer would never be disposed.
        if (Volatile.Read(ref _disposed) != 0)
        {
            Log("Disposed during ICE-server fetch — aborting WebRTC init");
            return;
        }

        var peer = peerFactory.Create(iceConfig, _useRtpVideoTrack, _useRtpAudioTrack);
        // Copied once when the peer is created. Later changes to RequireEncryption do not reach
        // this peer, but the send methods here still check the property on every send.
        peer.RequireEncryption = RequireEncryption;
        // Published before InitializeAsReceiverAsync so the check after it can detect whether a
        // later InitializeAsync replaced this peer.
        _peerService = peer;
        if (_useRtpVideoTrack)
        {
            Log("W13: RTP video track ENABLED for this session (env WEBRTC_USE_RTP_VIDEO=true)");
        }
        if (_useRtpAudioTrack)
        {
            Log("B4: RTP audio track ENABLED for this session");
        }

        // Setup event handlers
        peer.OnLog += msg => Log(msg);

        peer.OnIceCandidate += async candidate =>
        {
            var signal = new WebRTCSignal
            {
                Type = WebRTCSignalType.IceCandidate,
                SessionId = sessionId,
                IceCandidate = candidate
            };
            await SendSignalAsync(signal);
        };

        peer.OnDataChannelOpen += () =>
        {
            _isP2PConnected = true;
            Log("P2P DataChannel opened - switching to P2P mode!");
            OnP2PConnected?.Invoke();
            // Fire-and-forget tasks. Each one logs its own failures, or stops once P2P drops or
            // the peer changes.
            _ = NotifyP2PEstablishedAsync();
            _ = ReportRouteAsync(peer, sessionId);
            _ = StartPingLoopAsync();
            // Restarts the TURN refresh loop. The previous token is cancelled inside the loop
            // method.
            _ = StartTurnRefreshLoopAsync();
        };

        peer.OnDataChannelClose += () =>
        {
            _isP2PConnected = false;
            Log("P2P DataChannel closed - falling back to SignalR relay");
            OnP2PFailed?.Invoke("DataChannel closed");
        };

        peer.OnConnectionStateChange += state =>
        {
            Log($"WebRTC connection state: {state}");
            // Only the Failed state triggers a fallback. Other states are only logged.
            if (state == Shared.WebRTC.WebRtcPeerConnectionState.Failed)
            {
                _isP2PConnected = false;
                OnP2PFailed?.Invoke("Connection failed");
            }
        };

        peer.OnInputReceived += HandleP2PInput;

        peer.OnFileChunkReceived += (id, chunkIndex, totalChunks, data) =>
        {
            OnFileChunkReceived?.Invoke(id, chunkIndex, totalChunks, data);
        };

        // Keyframe requests (PLI/FIR) from the viewer are forwarded to the encoder
        // through OnKeyFrameRequestedByPeer.
        peer.OnKeyFrameRequestedByPeer += () =>
        {
            OnKeyFrameRequestedByPeer?.Invoke();
        };

        // NACK diagnostics: log 1 in 64 NACKs to bound log volume at high loss rates.
        var nackLogCounter = 0;
        peer.OnNackObservedByPeer += (pid, blp) =>
        {
            // The mask keeps the low six bits, so counts 1, 65, 129 and so on are logged.
            if ((Interlocked.Increment(ref nackLogCounter) & 0x3F) == 1)
            {
                Log($"NACK received (sample 1-in-64) PID={pid} BLP={blp:X4} totalNacks={peer.NackCount}");
            }
            // Every NACK feeds the burst detector.
            _nackBurstDetector.Observe(pid, blp);
        };
        // Track the burst OnBurst handler so we can detach it on dispose. Without
        // detaching, the captured closure keeps this service alive through the detector.
        if (_nackBurstHandler != null)
            _nackBurstDetector.OnBurstDetected -= _nackBurstHandler;
        _nackBurstHandler = () =>
        {
            Log($"NACK burst detected (total bursts={_nackBurstDetector.TotalBursts}) — requesting keyframe");
            OnKeyFrameRequestedByPeer?.Invoke();
        };
        _nackBurstDetector.OnBurstDetected += _nackBurstHandler;

        // If the service was disposed meanwhile, the peer we just created would leak;
        // dispose it instead.
        if (Volatile.Read(ref _disposed) != 0)
        {
            peer.Dispose();
            return;
        }
        await peer.InitializeAsReceiverAsync();
        // The await can overlap with dispose or with a newer InitializeAsync. Reference equality
        // tells which one happened.
        if (Volatile.Read(ref _disposed) != 0 || _peerService != peer)
        {
            // Disposed during init, or a newer InitializeAsync already attached its own
            // peer. Dispose this orphaned peer.
            Log("Disposed/superseded during peer init — tearing down the orphaned peer");
            peer.Dispose();
            return;
        }

        Log($"WebRTC initialized for session {sessionId}, waiting for offer from Client");

        // Drain the signals queued while the peer was being prepared, then open the gate once
        // the queue is empty.
        List<WebRTCSignal> deferred;
        while (true)
        {
            lock (_signalQueueLock)
            {
                if (Volatile.Read(ref _disposed) != 0 || _peerService != peer)
                    return;
                // The queue is copied and cleared under the lock. The signals are then processed
                // outside it, because ProcessSignalAsync awaits.
                deferred = new List<WebRTCSignal>(_pendingSignals);
                _pendingSignals.Clear();
                if (deferred.Count == 0)
                {
                    _readyForSignals = true;
                    break;
                }
            }
            foreach (var signal in deferred)
            {
                Log($"Draining queued WebRTC {signal.Type}");
                // Signals are drained in arrival order, so an offer queued before its ICE candidates
                // is still applied first.
                await ProcessSignalAsync(sessionId, signal);
            }
        }

        OnPeerInitialized?.Invoke();
    }

    public event Action? OnPeerInitialized;

    /// <summary>
    /// Handle incoming WebRTC signal
    /// </summary>
    private async Task HandleWebRTCSignal(string sessionId, WebRTCSignal signal)
    {
        // Ignore signals arriving after dispose.
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Reject signals from the previous session, which can still arrive after a fast
        // reconnect.
        if (_currentSessionId != sessionId)
        {
            Log("Ignoring WebRTC signal for different session: " + sessionId);
            return;
        }

        // Queue the signal until the peer is ready; the oldest is dropped on overflow.
        lock (_signalQueueLock)
        {
            // This check runs under the same lock that opens the gate, so a signal is either
            // queued before the drain copy or processed directly. It is never lost between the
            // two.
            if (!_readyForSignals || _peerService == null)
            {
                if (_pendingSignals.Count >= MaxPendingSignals)
                    _pendingSignals.RemoveAt(0); // drop the oldest on overflow
                _pendingSignals.Add(signal);
                Log($"Queued WebRTC {signal.Type} until peer ready ({_pendingSignals.Count} pending)");
                return;
            }
        }

        await ProcessSignalAsync(sessionId, signal);
    }

    /// <summary>
    /// Run the actual signal handler logic.
    /// </summary>
    private async Task ProcessSignalAsync(string sessionId, WebRTCSignal signal)
    {
        // Taken into a local variable because _peerService can be replaced or set to null while
        // the awaits below are running.
        var peer = _peerService;
        if (peer == null)
        {
            Log($"Dropping WebRTC {signal.Type} — peer no longer available");
            return;
        }

        try
        {
            switch (signal.Type)
            {
                case WebRTCSignalType.Offer:
                    Log("Received SDP offer from Client");
                    // A null answer means the peer declined the offer. No answer is sent in that
                    // case.
                    var answer = await peer.ProcessOfferAsync(signal.Sdp!);
                    if (answer != null)
                    {
                        var answerSignal = new WebRTCSignal
                        {
                            Type = WebRTCSignalType.Answer,
                            SessionId = sessionId,
                            Sdp = answer,
                            SdpType = "answer",
                            ReliableInputChannel = true
                        };
                        await SendSignalAsync(answerSignal);
                        Log("Sent SDP answer to Client");
                    }
                    else
                    {
                        Log("Offer was ignored (collision handling)");
                    }
                    break;

                case WebRTCSignalType.IceCandidate:
                    if (signal.IceCandidate != null)
                    {
                        peer.AddIceCandidate(signal.IceCandidate);
                    }
                    break;

                default:
                    Log($"Unknown WebRTC signal type: {signal.Type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log($"Error handling WebRTC signal: {ex.Message}");
            // Any failure while handling a signal is reported as a P2P failure, so the owner can
            // keep using the relay.
            OnP2PFailed?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Try to send a frame via P2P
    /// </summary>
    /// <param name="frameData">Raw frame data</param>
    /// <param name="width">Frame width</param>
    /// <param name="height">Frame height</param>
    /// <param name="codec">Codec type (byte)</param>
    /// <param name="isKeyFrame">Whether this is a keyframe</param>
    /// <returns>True if sent successfully via P2P, false to fall back to relay</returns>
    public async Task<bool> TrySendFrameAsync(
        byte[] frameData,
        int width,
        int height,
        int codec,
        bool isKeyFrame,
        uint frameDurationRtpUnits = 3000,
        int frameNumber = 0)
    {
        // Returning false at any point tells the caller to send this frame through the SignalR
        // relay instead.
        var peer = _peerService;
        if (!IsP2PConnected || peer == null)
        {
            return false;
        }

        // With encryption required and no cipher yet, refuse P2P so the caller uses the relay.
        // Rechecked every frame rather than cached.
        if (Shared.Security.P2PEncryptionGate.ShouldBlock(RequireEncryption, peer.HasCipher))
        {
            return false;
        }

        // H.264 frames go over the RTP video track once a real keyframe has switched it over;
        // everything else goes over the DataChannel.
        if (!RequireEncryption && peer.IsRtpVideoActive && codec == (byte)VideoCodec.H264 && frameData.Length >= 4)
        {
            // Before the switchover, only keyframes can start RTP. After it, every H.264 frame is
            // sent over RTP.
            if (_rtpVideoSwitchedOver || isKeyFrame)
            {
                // Verify the access unit actually holds an IDR slice before the first
                // switchover, so a mis-flagged frame does not start the RTP stream.
                var parsed = H264AccessUnitParser.ParseAnnexB(frameData);
                // If no NAL units are parsed, the frame falls through to the DataChannel and the
                // switchover state is left unchanged.
                if (parsed.Nals.Count > 0)
                {
                    if (!_rtpVideoSwitchedOver && !parsed.ContainsKeyframe)
                    {
                        // Encoder flagged a keyframe but no IDR NAL is present: stay on the
                        // DataChannel until a real IDR frame arrives.
                        Log($"RTP gate: encoder reported keyframe but parser found no IDR — staying on DataChannel");
                    }
                    else
                    {
                        // On send failure this frame goes over the DataChannel; the gate stays
                        // set so later frames retry RTP.
                        if (peer.TrySendVideoAccessUnit(frameData, frameDurationRtpUnits))
                        {
                            if (!_rtpVideoSwitchedOver)
                            {
                                _rtpVideoSwitchedOver = true;
                                Log("W13: switched over to RTP video track (first keyframe sent)");
                            }
                            _rtpConsecutiveFailures = 0;
                            return true;
                        }
                        Log($"RTP send failed, falling back to DataChannel for this frame");

                        // Flap guard: if the track reports active but sending still fails,
                        // RTP is half-broken. After N back-to-back failures we drop the
                        // switchover gate so the next keyframe can retry.
                        if (_rtpVideoSwitchedOver)
                        {
                            _rtpConsecutiveFailures++;
                            if (_rtpConsecutiveFailures >= RtpFailureThreshold)
                            {
                                _rtpVideoSwitchedOver = false;
                                _rtpConsecutiveFailures = 0;
                                Log($"W13: {RtpFailureThreshold} consecutive RTP send failures — dropping switchover gate, awaiting next keyframe");
                            }
                        }
                    }
                }
            }
        }
        else if (_rtpVideoSwitchedOver && !peer.IsRtpVideoActive)
        {
            // RTP path died after the switchover. Clear the gate so a later
            // keyframe can switch over again.
            _rtpVideoSwitchedOver = false;
            Log("W13: RTP path inactive — reset switchover gate");
        }

        try
        {
            // DataChannel path.
            return await peer.SendFrameAsync(frameData, width, height, codec, isKeyFrame, frameNumber);
        }
        catch (Exception ex)
        {
            Log($"P2P frame send failed: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> TrySendAudioAsync(byte[] audioData, uint frameDurationRtpUnits)
    {
        var peer = _peerService;
        if (!IsP2PConnected || peer == null) return false;
        if (Shared.Security.P2PEncryptionGate.ShouldBlock(RequireEncryption, peer.HasCipher)) return false;
        // When the RTP audio track is active and encryption is not required, send audio
        // over RTP; if that fails, fall back to the DataChannel.
        if (!RequireEncryption && peer.IsRtpAudioActive && audioData is { Length: > 0 })
        {
            if (peer.TrySendAudioRtp(audioData, frameDurationRtpUnits))
                return true;
        }
        try
        {
            return await peer.SendAudioAsync(audioData);
        }
        catch (Exception ex)
        {
            Log($"P2P audio send failed: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> TrySendFileChunkAsync(string transferId, int chunkIndex, int totalChunks, byte[] data)
    {
        // File chunks use their own channel, so this checks IsFileChannelOpen and not the video
        // DataChannel state.
        var peer = _peerService;
        if (!IsFileChannelOpen || peer == null) return false;
        // E2E gate: never ship a file chunk in plaintext when encryption is required.
        // Returning false lets the caller fall back to the relay.
        if (Shared.Security.P2PEncryptionGate.ShouldBlock(RequireEncryption, peer.HasCipher)) return false;

        try
        {
            return await peer.SendFileChunkAsync(transferId, chunkIndex, totalChunks, data);
        }
        catch (Exception ex)
        {
            Log($"P2P file chunk send failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Handle input received via P2P DataChannel
    /// </summary>
    private void HandleP2PInput(byte[] inputData)
    {
        try
        {
            // Deserialize the input command
            var json = System.Text.Encoding.UTF8.GetString(inputData);
            var command = P2PInputJson.Parse(json);
            if (command != null)
            {
                OnInputReceived?.Invoke(command);
            }
        }
        catch (Exception ex)
        {
            Log($"Error parsing P2P input: {ex.Message}");
        }
    }

    /// <summary>
    /// Send WebRTC signal via SignalR
    /// </summary>
    private async Task SendSignalAsync(WebRTCSignal signal)
    {
        // If the connection is down, the signal is dropped without retrying. ICE candidates
        // produced during a reconnect are lost.
        if (_signalRConnection.State != HubConnectionState.Connected)
        {
            Log("Cannot send WebRTC signal - SignalR not connected");
            return;
        }

        await _signalRConnection.InvokeAsync("SendWebRTCSignal", _currentSessionId, signal);
    }

    /// <summary>
    /// Notify server that P2P connection is established
    /// </summary>
    private async Task NotifyP2PEstablishedAsync()
    {
        try
        {
            await _signalRConnection.InvokeAsync("NotifyWebRTCEstablished", _currentSessionId);
        }
        catch (Exception ex)
        {
            Log($"Failed to notify P2P established: {ex.Message}");
        }
    }

    private async Task ReportRouteAsync(IWebRtcPeer? peer, string sessionId)
    {
        try
        {
            // The selected ICE pair may not be classified yet when the DataChannel opens.
            // Retry up to 5 times (about 2.5 seconds); if the route stays Unknown, skip
            // the report.
            var route = WebRTCRoute.Unknown;
            // Up to 5 checks spaced 500 ms apart, about 2.5 s in total. The loop stops early once
            // the peer or session has changed.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (!IsSameLiveSession(peer, sessionId)) return;
                route = peer!.Route;
                if (route != WebRTCRoute.Unknown) break;
                await Task.Delay(500).ConfigureAwait(false);
            }

            Log($"WebRTC route: {route}");
            if (route == WebRTCRoute.Unknown || !IsSameLiveSession(peer, sessionId)
                || _signalRConnection.State != HubConnectionState.Connected) return;
            await _signalRConnection.InvokeAsync("ReportWebRTCRoute", sessionId, route.ToString());
        }
        catch (Exception ex)
        {
            Log($"Failed to report WebRTC route: {ex.Message}");
        }
    }

    /// <summary>
    /// Keep pinging the peer in the background while P2P is connected.
    /// </summary>
    private async Task StartPingLoopAsync()
    {
        // Exits when P2P drops, the peer is removed, or a ping throws. The loop is not tied to any
        // cancellation token.
        while (_isP2PConnected && _peerService != null)
        {
            try
            {
                await _peerService.SendPingAsync();
                // Ping every 5 s.
                await Task.Delay(5000);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Periodically refresh TURN credentials before they expire.
    /// Every TurnRefreshInterval the ICE servers are fetched again and pushed into
    /// the live peer via UpdateIceServersAsync, for as long as P2P stays connected.
    /// </summary>
    private async Task StartTurnRefreshLoopAsync()
    {
        // Cancels the loop from an earlier channel open, so only one refresh loop keeps running.
        _turnRefreshCts?.Cancel();
        _turnRefreshCts = new CancellationTokenSource();
        var ct = _turnRefreshCts.Token;
        try
        {
            while (!ct.IsCancellationRequested && _isP2PConnected && _peerService != null)
            {
                // Wait a full interval before the first refresh.
                await Task.Delay(TurnRefreshInterval, ct);
                if (ct.IsCancellationRequested || !_isP2PConnected || _peerService == null) break;
                try
                {
                    Log("TURN credentials approaching TTL — fetching fresh ICE servers");
                    var fresh = await GetConfigWithIceServersAsync();
                    // If the fetch fails, GetConfigWithIceServersAsync returns the default config,
                    // and that config is passed to the peer here.
                    var updateOk = await _peerService.UpdateIceServersAsync(fresh);
                    Log($"TURN credentials refreshed (success={updateOk})");
                }
                catch (Exception ex)
                {
                    Log($"TURN credential refresh failed: {ex.Message} — staying on old creds");
                }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
    }

    /// <summary>
    /// Get P2P connection statistics
    /// </summary>
    public WebRTCStats? GetStats()
    {
        return _peerService?.GetStats();
    }

    /// <summary>
    /// Replace the payload cipher on the WebRTC peer after a session-key rotation,
    /// without tearing down the data channel.
    /// </summary>
    /// <param name="encryptor">New encryption function; may be null.</param>
    /// <param name="decryptor">New decryption function; may be null.</param>
    public void RefreshCipher(Func<byte[], byte[]>? encryptor, Func<byte[], byte[]>? decryptor)
    {
        // If no peer exists yet, nothing is stored. A peer created later starts without this
        // cipher.
        _peerService?.SetCipher(encryptor, decryptor);
    }

    private async Task<WebRTCConfig> GetConfigWithIceServersAsync()
    {
        try
        {
            // Fetch ICE servers from Server via SignalR
            var response = await _signalRConnection.InvokeAsync<IceServersResponse>("GetIceServers");

            // A null or empty server list falls through to the configured default.
            if (response?.IceServers?.Count > 0)
            {
                Log($"Received {response.IceServers.Count} ICE servers from server (Provider: {response.Provider})");

                var iceConfig = new WebRTCConfig
                {
                    StunServers = new List<string>(),
                    IceGatheringTimeoutMs = _config.IceGatheringTimeoutMs,
                    ConnectionTimeoutMs = _config.ConnectionTimeoutMs,
                    UseDtls = _config.UseDtls,
                    MaxMessageSize = _config.MaxMessageSize,
                    DataChannelBufferThreshold = _config.DataChannelBufferThreshold,
                    RelayOnly = _config.RelayOnly
                };

                // Separate STUN and TURN servers
                foreach (var server in response.IceServers)
                {
                    // An entry without a username is treated as STUN. Any entry with a username is
                    // treated as TURN.
                    if (string.IsNullOrEmpty(server.Username))
                    {
                        // STUN server (no credentials)
                        iceConfig.StunServers.AddRange(server.Urls.Where(u => !string.IsNullOrWhiteSpace(u)));
                    }
                    else
                    {
                        // TURN server (has credentials). Keep every non-empty URL.
                        var urls = server.Urls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
                        if (urls.Count == 0) continue;

                        var selectedTurn = new TurnServerConfig
                        {
                            Urls = urls,
                            Username = server.Username,
                            Credential = server.Credential ?? ""
                        };

                        iceConfig.TurnServers.Add(selectedTurn);
                        // The first TURN entry with usable URLs also becomes the single
                        // TurnServer. Later entries only add to TurnServers.
                        iceConfig.TurnServer ??= selectedTurn;

                        Log($"TURN server configured: [{string.Join(", ", urls)}]");
                    }
                }

                return iceConfig;
            }
        }
        catch (Exception ex)
        {
            Log($"Failed to fetch ICE servers: {ex.Message}, using default config");
        }

        // Returns the shared default instance itself, not a copy.
        return _config;
    }

    private void Log(string message)
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [WebRTC-Agent] {message}");
    }

    private bool IsSameLiveSession(IWebRtcPeer? peer, string sessionId) =>
        ReferenceEquals(_peerService, peer)
        && _currentSessionId == sessionId;

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down. The flag is also read by InitializeAsync and signal
        // handling to abort work that is still running.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        lock (_signalQueueLock)
        {
            _readyForSignals = false;
            // Drop queued signals so that nothing is replayed into a disposed peer.
            _pendingSignals.Clear();
        }
        _isP2PConnected = false;
        _turnRefreshCts?.Cancel();
        _turnRefreshCts?.Dispose();
        _turnRefreshCts = null;
        // Detach the burst handler so the detector does not keep this service alive.
        if (_nackBurstHandler != null)
        {
            _nackBurstDetector.OnBurstDetected -= _nackBurstHandler;
            _nackBurstHandler = null;
        }
        _peerService?.Dispose();
        _peerService = null;
        await Task.CompletedTask;
    }
}
