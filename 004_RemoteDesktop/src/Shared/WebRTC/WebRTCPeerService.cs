using System.Collections.Concurrent;
using System.Text;
using SIPSorcery.Net;
using Console = System.Console;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// WebRTC peer connection service for P2P remote desktop.
/// Handles the lifecycle of a WebRTC connection including signaling,
/// data channel setup, and message handling.
/// </summary>
public class WebRTCPeerService : IWebRtcPeer
{
    private RTCPeerConnection? _peerConnection;
    private RTCDataChannel? _dataChannel;
    private readonly WebRTCConfig _config;
    private bool _isInitiator;
    private bool _disposed;
    private CancellationTokenSource? _connectionCts;
    
    // Statistics tracking
    private DateTime _lastPingTime;
    private double _roundTripTimeMs;
    private long _bytesSent;
    private long _bytesReceived;
    private int _framesSent;
    private int _framesReceived;
    private long _plaintextIngressDropped;

    // Payload cipher (SetCipher); null until the session's keys exist.
    private Func<byte[], byte[]>? _encryptor;
    private Func<byte[], byte[]>? _decryptor;
    
    // Events for UI/logic layer
    /// <summary>Event fired when a video frame is received via P2P.</summary>
    public event Action<byte[], int, int, int, bool, int>? OnFrameReceived;
    
    /// <summary>Event fired when input data is received via P2P.</summary>
    public event Action<byte[]>? OnInputReceived;
    
    /// <summary>Event fired when audio data is received via P2P.</summary>
    public event Action<byte[]>? OnAudioReceived;

    /// <summary>Event fired when a file chunk is received via P2P.</summary>
    public event Action<string, int, int, byte[]>? OnFileChunkReceived;

    // RTCP feedback (PLI/FIR, NACK) and ICE restarts belong to RTP media and ICE restart, which
    // this peer does not offer: these never fire.
    public event Action? OnKeyFrameRequestedByPeer { add { } remove { } }
    public event Action<ushort, ushort>? OnNackObservedByPeer { add { } remove { } }
    public event Action<string>? OnIceRestartOffer { add { } remove { } }
    
    /// <summary>Event fired when an ICE candidate is generated locally (needs to be sent to peer).</summary>
    public event Action<IceCandidateInfo>? OnIceCandidate;
    
    /// <summary>Event fired when local SDP is created (offer or answer, needs to be sent to peer).</summary>
    public event Action<string, string>? OnLocalDescription; // type, sdp
    
    /// <summary>Event fired when connection state changes.</summary>
    public event Action<WebRtcPeerConnectionState>? OnConnectionStateChange;
    
    /// <summary>Event fired when data channel is opened and ready.</summary>
    public event Action? OnDataChannelOpen;

    /// <summary>Event fired when data channel is closed.</summary>
    public event Action? OnDataChannelClose;
    
    /// <summary>Event fired for logging and debugging.</summary>
    public event Action<string>? OnLog;
    
    /// <summary>Gets the current connection state.</summary>
    public WebRtcPeerConnectionState ConnectionState => ToState(_peerConnection?.connectionState ?? RTCPeerConnectionState.@new);
    
    /// <summary>Gets whether the data channel is open and ready for communication.</summary>
    public bool IsDataChannelOpen => _dataChannel?.readyState == RTCDataChannelState.open;
    
    /// <summary>Gets whether this peer is the connection initiator.</summary>
    public bool IsInitiator => _isInitiator;
    
    /// <summary>Gets the round-trip time in milliseconds.</summary>
    public double RoundTripTimeMs => _roundTripTimeMs;

    /// <summary>
    /// Files and reliable input have no channel of their own here: the one data channel is
    /// unordered and never resends, so the callers keep both on the relay.
    /// </summary>
    public bool IsFileChannelOpen => false;
    public bool IsReliableInputChannelOpen => false;

    // Media goes over the data channel only: no RTP tracks, so no RTP, RTX or RTCP counts.
    public bool IsRtpVideoActive => false;
    public bool IsRtpAudioActive => false;
    public long RtpFramesSent => 0;
    public long RtpAudioFramesSent => 0;
    public long RtxResentCount => 0;
    public long RtxSendFailureCount => 0;
    public bool? RtxNackNegotiated => false;
    public long PliCount => 0;
    public long FirCount => 0;
    public long NackCount => 0;

    /// <summary>Gets whether a payload cipher is set (SetCipher).</summary>
    public bool HasCipher => _encryptor != null && _decryptor != null;

    /// <summary>When set, received messages are dropped (and counted) while there is no cipher.</summary>
    public bool RequireEncryption { get; set; }

    public long PlaintextIngressDropped => Interlocked.Read(ref _plaintextIngressDropped);

    /// <summary>Applied when the peer connection is created (TurnOnly: relay candidates only).</summary>
    public IceTransportMode IceTransportMode { get; set; }

    /// <summary>Gets the route of the candidate pair the connection runs on.</summary>
    public WebRTCRoute Route => _peerConnection?.GetRtpChannel().NominatedEntry is { } pair
        ? WebRTCRouteClassifier.Classify(pair.LocalCandidate.type.ToString(), pair.RemoteCandidate.type.ToString())
        : WebRTCRoute.Unknown;
    
    /// <summary>Queue for outgoing data to serialize sends.</summary>
    private readonly ConcurrentQueue<byte[]> _sendQueue = new();
    
    /// <summary>Semaphore to limit concurrent sends.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Creates a new WebRTC peer connection service.
    /// </summary>
    /// <param name="config">WebRTC configuration (null for default)</param>
    public WebRTCPeerService(WebRTCConfig? config = null)
    {
        _config = config ?? new WebRTCConfig();
    }
    
    /// <summary>
    /// Initialize as the connection initiator (typically the viewer/controller).
    /// Creates the data channel and generates an SDP offer.
    /// </summary>
    /// <returns>SDP offer to send via signaling</returns>
    public async Task<string> InitializeAsInitiatorAsync()
    {
        _isInitiator = true;
        // This builds a new RTCPeerConnection and CancellationTokenSource each time and does not
        // close the previous ones, so each instance is meant to be initialized once.
        await InitializePeerConnectionAsync();
        
        // Create data channel for sending/receiving remote desktop data
        _dataChannel = await _peerConnection!.createDataChannel("remotedesktop", new RTCDataChannelInit
        {
            // Unreliable, unordered delivery to prioritize low latency
            ordered = false,
            maxRetransmits = 0
        });
        
        SetupDataChannelHandlers(_dataChannel);
        Log("DataChannel created (initiator)");
        
        // Create SDP offer
        var offer = _peerConnection.createOffer(null);
        // The offer is returned as soon as the local description is set. Candidates keep arriving
        // afterwards through OnIceCandidate and must be sent to the peer separately.
        await _peerConnection.setLocalDescription(offer);
        
        Log($"Created SDP offer, ICE gathering state: {_peerConnection.iceGatheringState}");
        return offer.sdp;
    }
    
    /// <summary>
    /// Initialize as the receiver (typically the host being controlled).
    /// Waits for incoming data channel from initiator.
    /// </summary>
    public async Task InitializeAsReceiverAsync()
    {
        _isInitiator = false;
        await InitializePeerConnectionAsync();
        Log("Initialized as receiver, waiting for DataChannel");
    }
    
    /// <summary>
    /// Process SDP offer received from signaling server (for receiver).
    /// Creates an SDP answer to send back.
    /// </summary>
    /// <param name="sdpOffer">SDP offer from initiator</param>
    /// <returns>SDP answer to send back</returns>
    public async Task<string> ProcessOfferAsync(string sdpOffer)
    {
        if (_peerConnection == null)
            throw new InvalidOperationException("Peer connection not initialized");
        
        var offerSdp = new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = sdpOffer
        };
        
        // The remote offer must be applied before createAnswer, because the answer is derived from
        // it.
        var result = _peerConnection.setRemoteDescription(offerSdp);
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new Exception($"Failed to set remote description: {result}");
        }
        
        Log("Remote offer set successfully");
        
        // Create SDP answer
        var answer = _peerConnection.createAnswer(null);
        await _peerConnection.setLocalDescription(answer);
        
        Log("Created SDP answer");
        return answer.sdp;
    }
    
    /// <summary>
    /// Process SDP answer received from signaling server (for initiator).
    /// </summary>
    /// <param name="sdpAnswer">SDP answer from receiver</param>
    public void ProcessAnswer(string sdpAnswer)
    {
        if (_peerConnection == null)
            throw new InvalidOperationException("Peer connection not initialized");
        
        var answerSdp = new RTCSessionDescriptionInit
        {
            type = RTCSdpType.answer,
            sdp = sdpAnswer
        };
        
        var result = _peerConnection.setRemoteDescription(answerSdp);
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new Exception($"Failed to set remote description: {result}");
        }
        
        Log("Remote answer set successfully");
    }
    
    /// <summary>
    /// Add ICE candidate received from signaling server.
    /// </summary>
    /// <param name="candidateInfo">ICE candidate information</param>
    public void AddIceCandidate(IceCandidateInfo candidateInfo)
    {
        // Candidates that arrive before either initialize method has run are discarded silently,
        // not buffered.
        if (_peerConnection == null) return;
        
        var candidateInit = new RTCIceCandidateInit
        {
            candidate = candidateInfo.Candidate,
            sdpMid = candidateInfo.SdpMid,
            sdpMLineIndex = (ushort)(candidateInfo.SdpMLineIndex ?? 0),
            usernameFragment = candidateInfo.UsernameFragment
        };
        
        _peerConnection.addIceCandidate(candidateInit);
        // The log shows at most 50 characters. This line throws if Candidate is null, after the
        // candidate has already been added.
        Log($"Added ICE candidate: {candidateInfo.Candidate.Substring(0, Math.Min(50, candidateInfo.Candidate.Length))}...");
    }
    
    /// <summary>
    /// Keeps the ICE servers of the running peer connection: they are fixed once it exists.
    /// </summary>
    public Task<bool> UpdateIceServersAsync(WebRTCConfig newConfig) => Task.FromResult(false);

    /// <summary>ICE restart is not offered; the caller keeps the connection it has.</summary>
    public Task<bool> TryRestartIceAsync() => Task.FromResult(false);

    /// <summary>There is no reliable input channel to enable (IsReliableInputChannelOpen stays false).</summary>
    public void EnableReliableInputChannel() { }

    /// <summary>
    /// Set the payload cipher: every message sent is encrypted, every message received decrypted.
    /// </summary>
    public void SetCipher(Func<byte[], byte[]>? encryptor, Func<byte[], byte[]>? decryptor)
    {
        _encryptor = encryptor;
        _decryptor = decryptor;
    }

    /// <summary>No RTP tracks: the callers send over the data channel instead.</summary>
    public bool TrySendAudioRtp(byte[] opusFrame, uint durationRtpUnits) => false;
    public bool TrySendVideoAccessUnit(byte[] accessUnit, uint durationRtpUnits) => false;

    /// <summary>
    /// Send a compressed video frame via P2P data channel.
    /// </summary>
    public async Task<bool> SendFrameAsync(byte[] frameData, int width, int height, int codec, bool isKeyFrame, int frameNumber = 0)
    {
        if (!IsDataChannelOpen) return false;
        
        var message = DataChannelProtocol.CreateFrameMessage(frameData, width, height, codec, isKeyFrame, frameNumber);
        var sent = await SendDataAsync(message);
        // The frame counter goes up even when SendDataAsync dropped the message or returned early,
        // so frames sent counts attempts once the channel was open.
        _framesSent++;
        return sent;
    }
    
    /// <summary>
    /// Send input event data (mouse/keyboard) via P2P.
    /// </summary>
    public async Task<bool> SendInputAsync(byte[] inputData)
    {
        if (!IsDataChannelOpen) return false;
        
        var message = DataChannelProtocol.CreateMessage(DataChannelMessageType.Input, inputData);
        return await SendDataAsync(message);
    }

    /// <summary>No reliable input channel: the caller sends reliable input over the relay.</summary>
    public Task<bool> SendReliableInputAsync(byte[] inputData, bool ignoreBufferThreshold = false) => Task.FromResult(false);
    
    /// <summary>
    /// Send audio data via P2P.
    /// </summary>
    public async Task<bool> SendAudioAsync(byte[] audioData)
    {
        if (!IsDataChannelOpen) return false;
        
        var message = DataChannelProtocol.CreateMessage(DataChannelMessageType.Audio, audioData);
        return await SendDataAsync(message);
    }

    /// <summary>
    /// Send a file chunk via the P2P data channel.
    /// </summary>
    public async Task<bool> SendFileChunkAsync(string transferId, int chunkIndex, int totalChunks, byte[] data)
    {
        if (!IsDataChannelOpen) return false;

        var message = DataChannelProtocol.CreateFileChunkMessage(transferId, chunkIndex, totalChunks, data);
        return await SendDataAsync(message);
    }
    
    /// <summary>
    /// Send ping to measure round-trip time.
    /// </summary>
    public async Task SendPingAsync()
    {
        if (!IsDataChannelOpen) return;
        
        // The send time travels inside the payload and the peer echoes it back unchanged, so the
        // round-trip time can be measured without keeping any per-ping state here. Several pings
        // can be in flight at the same time.
        _lastPingTime = DateTime.UtcNow;
        var pingData = BitConverter.GetBytes(_lastPingTime.Ticks);
        var message = DataChannelProtocol.CreateMessage(DataChannelMessageType.Ping, pingData);
        await SendDataAsync(message);
    }
    
    /// <summary>
    /// Get current connection statistics.
    /// </summary>
    public WebRTCStats GetStats()
    {
        return new WebRTCStats
        {
            BytesSent = _bytesSent,
            BytesReceived = _bytesReceived,
            PacketsSent = _framesSent, // Using frames as packet approximation
            PacketsReceived = _framesReceived,
            RoundTripTimeMs = _roundTripTimeMs,
            LastUpdated = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Initialize the peer connection with ICE servers and event handlers.
    /// </summary>
    private async Task InitializePeerConnectionAsync()
    {
        // This token is cancelled when the connection fails or closes, and again in Dispose.
        _connectionCts = new CancellationTokenSource();
        
        // Build ICE server configuration
        var iceServers = new List<RTCIceServer>();
        
        foreach (var stunUrl in _config.StunServers)
        {
            iceServers.Add(new RTCIceServer { urls = stunUrl });
        }
        
        if (_config.TurnServer != null)
        {
            iceServers.Add(new RTCIceServer
            {
                urls = _config.TurnServer.Url,
                username = _config.TurnServer.Username,
                credential = _config.TurnServer.Credential
            });
        }
        
        var pcConfig = new RTCConfiguration
        {
            iceServers = iceServers,
            iceTransportPolicy = IceTransportMode == IceTransportMode.TurnOnly ? RTCIceTransportPolicy.relay : RTCIceTransportPolicy.all,
            X_UseRtpFeedbackProfile = true
        };
        
        _peerConnection = new RTCPeerConnection(pcConfig);
        
        // ICE candidate event
        _peerConnection.onicecandidate += (candidate) =>
        {
            // A null candidate is skipped, so nothing is raised to the listener when gathering
            // ends.
            if (candidate != null)
            {
                var candidateInfo = new IceCandidateInfo
                {
                    Candidate = candidate.candidate,
                    SdpMid = candidate.sdpMid,
                    SdpMLineIndex = candidate.sdpMLineIndex,
                    UsernameFragment = candidate.usernameFragment
                };
                OnIceCandidate?.Invoke(candidateInfo);
                Log($"ICE candidate generated: {candidate.type}");
            }
        };
        
        // ICE gathering state change
        _peerConnection.onicegatheringstatechange += (state) =>
        {
            Log($"ICE gathering state: {state}");
        };
        
        // Connection state change
        _peerConnection.onconnectionstatechange += (state) =>
        {
            Log($"Connection state: {state}");
            OnConnectionStateChange?.Invoke(ToState(state));
            
            if (state == RTCPeerConnectionState.failed || 
                state == RTCPeerConnectionState.closed)
            {
                _connectionCts?.Cancel();
            }
        };
        
        // ICE connection state change
        _peerConnection.oniceconnectionstatechange += (state) =>
        {
            Log($"ICE connection state: {state}");
        };

        // Data channel received (for receiver)
        _peerConnection.ondatachannel += (channel) =>
        {
            Log($"DataChannel received: {channel.label}");
            // This replaces any channel already held, and the handlers are attached before the
            // channel opens.
            _dataChannel = channel;
            SetupDataChannelHandlers(channel);
        };
        
        _ = FailUnlessConnectedAsync(_connectionCts.Token);
        Log("Peer connection initialized with ICE servers");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Report Failed, and close the peer connection, when it has not connected within
    /// ConnectionTimeoutMs (the other side never offered, answered or reached this side).
    /// </summary>
    private async Task FailUnlessConnectedAsync(CancellationToken token)
    {
        try { await Task.Delay(_config.ConnectionTimeoutMs, token); }
        catch (OperationCanceledException) { return; }
        if (ConnectionState is not (WebRtcPeerConnectionState.New or WebRtcPeerConnectionState.Connecting)) return;
        Log($"Not connected after {_config.ConnectionTimeoutMs} ms");
        _peerConnection?.close();
        OnConnectionStateChange?.Invoke(WebRtcPeerConnectionState.Failed);
    }

    /// <summary>The engine's connection state under the engine-neutral name (the same names).</summary>
    private static WebRtcPeerConnectionState ToState(RTCPeerConnectionState state) =>
        Enum.Parse<WebRtcPeerConnectionState>(state.ToString(), ignoreCase: true);
    
    /// <summary>
    /// Set up handlers for data channel events.
    /// </summary>
    private void SetupDataChannelHandlers(RTCDataChannel channel)
    {
        channel.onopen += () =>
        {
            Log("DataChannel opened - ready for P2P communication!");
            OnDataChannelOpen?.Invoke();
        };
        
        channel.onclose += () =>
        {
            Log("DataChannel closed");
            OnDataChannelClose?.Invoke();
        };
        
        channel.onerror += (err) =>
        {
            Log($"DataChannel error: {err}");
        };
        
        // Every inbound message is handled on the library's receive callback thread. The counters
        // updated there are not synchronized with senders.
        channel.onmessage += (dc, protocol, data) =>
        {
            ProcessReceivedData(data);
        };
    }
    
    /// <summary>
    /// Process data received on the data channel.
    /// </summary>
    private void ProcessReceivedData(byte[] data)
    {
        // Bytes are counted before parsing, so malformed messages that are later discarded still
        // add to the received total.
        _bytesReceived += data.Length;

        if (_decryptor is { } decrypt)
        {
            try { data = decrypt(data); }
            catch (Exception ex) { Log($"Dropping a message that does not decrypt: {ex.Message}"); return; }
        }
        else if (RequireEncryption)
        {
            Interlocked.Increment(ref _plaintextIngressDropped);
            return;
        }
        
        var parsed = DataChannelProtocol.ParseMessage(data);
        if (parsed == null) return;
        
        var (messageType, payload) = parsed.Value;
        
        switch (messageType)
        {
            case DataChannelMessageType.Frame:
                var frameData = DataChannelProtocol.ParseFrameMessage(payload);
                if (frameData.HasValue)
                {
                    _framesReceived++;
                    OnFrameReceived?.Invoke(
                        frameData.Value.FrameData,
                        frameData.Value.Width,
                        frameData.Value.Height,
                        frameData.Value.Codec,
                        frameData.Value.IsKeyFrame,
                        frameData.Value.FrameNumber);
                }
                break;
                
            case DataChannelMessageType.Input:
                OnInputReceived?.Invoke(payload);
                break;
                
            case DataChannelMessageType.Audio:
                OnAudioReceived?.Invoke(payload);
                break;

            case DataChannelMessageType.FileChunk:
                var chunk = DataChannelProtocol.ParseFileChunkMessage(payload);
                if (chunk.HasValue)
                    OnFileChunkReceived?.Invoke(chunk.Value.TransferId, chunk.Value.ChunkIndex, chunk.Value.TotalChunks, chunk.Value.Data);
                break;
                
            case DataChannelMessageType.Ping:
                // Echo back as pong
                var pongMessage = DataChannelProtocol.CreateMessage(DataChannelMessageType.Pong, payload);
                // The pong is sent without being awaited so the receive handler never blocks on
                // the send lock. Any failure in that task goes unobserved, and the pong may be
                // dropped if the buffer is full.
                _ = SendDataAsync(pongMessage);
                break;
                
            case DataChannelMessageType.Pong:
                // Calculate round-trip time
                if (payload.Length >= 8)
                {
                    // The ticks come from this peer's own clock, so the skew between the two
                    // machines does not affect the result. Only pongs to our own pings carry our
                    // timestamp.
                    var sentTicks = BitConverter.ToInt64(payload, 0);
                    // The ticks are read back as UTC to match DateTime.UtcNow.Ticks written by
                    // SendPingAsync.
                    var sentTime = new DateTime(sentTicks, DateTimeKind.Utc);
                    _roundTripTimeMs = (DateTime.UtcNow - sentTime).TotalMilliseconds;
                }
                break;
        }
    }
    
    /// <summary>
    /// Send data via data channel with flow control.
    /// </summary>
    private async Task<bool> SendDataAsync(byte[] data)
    {
        if (_dataChannel == null || _dataChannel.readyState != RTCDataChannelState.open)
            return false;

        if (_encryptor is { } encrypt)
            data = encrypt(data);
        
        // All sends are serialized through this one-slot semaphore, so the buffer check and the
        // send that follows it happen as one step. _bytesSent is only updated while the lock is
        // held.
        await _sendLock.WaitAsync();
        try
        {
            // Check buffer threshold for flow control
            if (_dataChannel.bufferedAmount > (ulong)_config.DataChannelBufferThreshold)
            {
                // Drop data to prevent overwhelming the network
                Log($"Buffer full ({_dataChannel.bufferedAmount} bytes), dropping data");
                return false;
            }
            
            _dataChannel.send(data);
            _bytesSent += data.Length;
            return true;
        }
        finally
        {
            _sendLock.Release();
        }
    }
    
    /// <summary>
    /// Log a message and fire the OnLog event.
    /// </summary>
    private void Log(string message)
    {
        OnLog?.Invoke($"[WebRTC] {message}");
        // The local time is used only in console output; the OnLog text carries no timestamp.
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [WebRTC] {message}");
    }
    
    /// <summary>
    /// Dispose of resources and close connections.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag first makes repeated Dispose calls no-ops.
        _disposed = true;
        
        _connectionCts?.Cancel();
        _connectionCts?.Dispose();
        _connectionCts = null;
        _dataChannel?.close();
        _peerConnection?.close();
        // After this, a send still pending would fail on the disposed semaphore.
        _sendLock.Dispose();
        
        // Listeners may still receive this message even though the connection is already closed.
        Log("WebRTC peer service disposed");
        GC.SuppressFinalize(this);
    }
}
