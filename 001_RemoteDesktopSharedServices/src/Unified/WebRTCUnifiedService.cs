/*
 * Runs one WebRTC peer-to-peer link per side, using a SignalR hub to exchange SDP and ICE signals.
 * On the agent side it answers offers, receives input and sends frames; on the client side it
 * sends the offer, sends input and receives frames. Each side has its own peer, session id,
 * connected flag, lifecycle token, generation counter and one-permit gate. Initialize and cleanup
 * raise the generation and cancel the previous token, so stale tasks and peer callbacks detect
 * that they were superseded and stop. Callers try the P2P send methods first and use the SignalR
 * relay whenever one returns false.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Video;
using RemoteDesktop.Shared.WebRTC;

namespace RemoteDesktop.Shared.Services.Unified;

/// <summary>
/// Unified WebRTC service that works on both Agent and Client.
/// Both sides use the same class — they just call different methods.
/// </summary>
public class WebRTCUnifiedService : IAsyncDisposable
{
    /// <summary>
    /// Hub used for signalling, for the server RPCs (ICE servers, connection request, established
    /// notice) and for receiving signals through the handlers registered in the constructor.
    /// </summary>
    private readonly HubConnection _signalRConnection;
    private readonly WebRTCConfig _config;
    /// <summary>
    /// Disposal flag, 0 or 1, changed only through Interlocked; CompareExchange(ref _disposed, 0,
    /// 0) is used as an atomic read.
    /// </summary>
    private int _disposed;

    // Agent-side connection
    private IWebRtcPeer? _agentPeer;
    /// <summary>
    /// HandleWebRTCSignal compares incoming session ids with this value to route a signal to the
    /// agent peer.
    /// </summary>
    private string? _agentSessionId;
    /// <summary>
    /// Set by the DataChannel open callback and cleared on close, failure and cleanup;
    /// IsAgentP2PConnected also needs the peer's channel to be open.
    /// </summary>
    private volatile bool _isAgentP2PConnected;

    // Client-side connection
    private IWebRtcPeer? _clientPeer;
    private string? _clientSessionId;
    private volatile bool _isClientP2PConnected;
    /// <summary>
    /// Cancels the client timeout fallback; it is linked to the client lifecycle token, so cleanup
    /// or a newer initialize also stops the timer.
    /// </summary>
    private CancellationTokenSource? _clientTimeoutCts;
    /// <summary>
    /// Raised by every agent initialize and cleanup. Async steps and peer callbacks capture the
    /// value they started with and give up once it changes.
    /// </summary>
    private long _agentLifecycleGeneration;
    /// <summary>
    /// Token of the latest agent initialize. The next initialize or cleanup swaps it out and
    /// cancels it, which interrupts gate waits, ICE fetches and signal sends that belong to it.
    /// </summary>
    private CancellationTokenSource? _agentLifecycleCts;
    private long _clientLifecycleGeneration;
    private CancellationTokenSource? _clientLifecycleCts;

    /// <summary>
    /// Fires once per DataChannel open. Use this for per-session setup
    /// (e.g., resetting the per-session encoder state, clearing the stats).
    /// </summary>
    public event Action? OnAgentP2PConnected;
    public event Action<string>? OnAgentP2PFailed;
    public event Action<InputCommand>? OnP2PInputReceived;
    public event Action? OnClientP2PConnected;
    public event Action<string>? OnClientP2PFailed;
    /// <summary>
    /// Arguments are frame bytes, width, height, codec, key-frame flag and frame number, as
    /// forwarded by HandleP2PFrame.
    /// </summary>
    public event Action<byte[], int, int, VideoCodec, bool, int>? OnP2PFrameReceived;
    public event Action<string>? OnLog;

    /// <summary>
    /// Both conditions are required, so a channel that has closed inside the peer reads as
    /// disconnected even before the close callback clears the flag.
    /// </summary>
    public bool IsAgentP2PConnected => _isAgentP2PConnected && (_agentPeer?.IsDataChannelOpen ?? false);

    /// <summary>
    /// The agent and client sides share one service but track separate
    /// peers; this property reads the client-side peer state.
    /// </summary>
    public bool IsClientP2PConnected => _isClientP2PConnected && (_clientPeer?.IsDataChannelOpen ?? false);

    /// <summary>
    /// True when either side has an open link; a single instance can hold an agent peer and a
    /// client peer at the same time.
    /// </summary>
    public bool IsAnyP2PConnected => IsAgentP2PConnected || IsClientP2PConnected;

    /// <summary>
    /// Security: when <c>true</c>, this service refuses to send frames or input
    /// over a P2P DataChannel whose peer has no cipher; the caller then falls back to the relay.
    /// </summary>
    public bool RequireEncryption { get; set; }

    /// <summary>
    /// Reads 0 while no client peer exists, so 0 can mean either no link or no measurement.
    /// </summary>
    public double ClientRoundTripTimeMs => _clientPeer?.RoundTripTimeMs ?? 0;
    public double AgentRoundTripTimeMs => _agentPeer?.RoundTripTimeMs ?? 0;

    /// <summary>
    /// One-permit gates that serialize initialize and cleanup on each side; the agent and client
    /// sides do not block each other.
    /// </summary>
    private readonly SemaphoreSlim _agentLifecycleGate = new(1, 1);
    private readonly SemaphoreSlim _clientLifecycleGate = new(1, 1);

    /// <summary>
    /// Hub handlers are registered once, here, and stay on the connection for the life of the
    /// instance. The server's established and failed notices are only logged and do not change
    /// state.
    /// </summary>
    public WebRTCUnifiedService(
        HubConnection signalRConnection,
        WebRTCConfig? config = null)
    {
        _signalRConnection = signalRConnection;
        _config = config ?? new WebRTCConfig();

        // Register SignalR handler for WebRTC signals
        _signalRConnection.On<string, WebRTCSignal>("ReceiveWebRTCSignal", HandleWebRTCSignal);

        // Register peer management handlers for direct P2P processing
        _signalRConnection.On<string>("WebRTCConnectionEstablished", sessionId =>
        {
            Log($"Server confirmed P2P for session {sessionId}");
        });

        _signalRConnection.On<string, string>("WebRTCConnectionFailed", (sessionId, reason) =>
        {
            Log($"Server reported P2P failure: {reason}");
        });
    }

    /// <summary>
    /// Initialize as agent - listen for incoming WebRTC connections.
    /// Agent calls this after exchanging SessionInitiate signal.
    /// </summary>
    public async Task InitializeAgentAsync(string sessionId)
    {
        // Fails fast after DisposeAsync has set the flag.
        ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _disposed, 0, 0) != 0, this);

        // The new token is published before the old one is cancelled, so an older initialize still
        // waiting for the gate or fetching ICE servers is stopped and cannot install its peer.
        var lifecycleCts = new CancellationTokenSource();
        var previousCts = Interlocked.Exchange(ref _agentLifecycleCts, lifecycleCts);
        previousCts?.Cancel();
        // Dispose may have run between the first check and the exchange. This call then undoes its
        // own token, disposing it only if the field still holds it, and throws.
        if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
        {
            lifecycleCts.Cancel();
            if (Interlocked.CompareExchange(ref _agentLifecycleCts, null, lifecycleCts) == lifecycleCts)
                lifecycleCts.Dispose();
            previousCts?.Dispose();
            throw new ObjectDisposedException(nameof(WebRTCUnifiedService));
        }
        // Taken after the token swap; this value identifies this call in every later staleness
        // check and callback.
        var generation = Interlocked.Increment(ref _agentLifecycleGeneration);

        // Serialize with other agent lifecycle operations.
        try
        {
            // The wait is cancellable, so a call overtaken by a newer initialize returns without
            // touching peer state. Each initialize disposes the token it replaced once it is
            // finished with it.
            await _agentLifecycleGate.WaitAsync(lifecycleCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifecycleCts.IsCancellationRequested)
        {
            previousCts?.Dispose();
            return;
        }
        try
        {
            // A newer initialization or cleanup won before this invocation entered
            // the gate; do not let this stale task create peer state.
            if (generation != Interlocked.Read(ref _agentLifecycleGeneration))
                return;

            // The old peer is disposed before anything else; from here until a new peer is
            // created, signals for the session are ignored because _agentPeer is null.
            _isAgentP2PConnected = false;
            _agentPeer?.Dispose();
            _agentPeer = null;

            // Set even when the code below exits for RelayOnly or a missing engine;
            // HandleWebRTCSignal still ignores the session in that case because it also requires a
            // peer.
            _agentSessionId = sessionId;

            // Respect RelayOnly so operators can force SignalR-relayed media.
            if (_config.RelayOnly)
            {
                Log($"Agent WebRTC SKIPPED — RelayOnly is set; using SignalR relay only");
                return;
            }

            // Optional media engine. Hosts without one fall back to relay.
            var peerFactory = WebRtcPeerProvider.Current;
            if (peerFactory is null)
            {
                Log($"Agent WebRTC SKIPPED — no media engine in this build; using SignalR relay only");
                return;
            }

            // The ICE fetch is awaited, so cancellation and the generation are checked again
            // before a peer is created.
            var agentConfig = await GetConfigWithIceServersAsync(lifecycleCts.Token);
            if (lifecycleCts.IsCancellationRequested ||
                generation != Interlocked.Read(ref _agentLifecycleGeneration))
                return;
            var agentPeer = peerFactory.Create(agentConfig, false, false);
            // The peer gets the flag's value at creation; the send methods also check the
            // service's current value on each call.
            agentPeer.RequireEncryption = RequireEncryption;
            // The local agentPeer is captured by every callback, and IsCurrentAgentPeer compares
            // the field against it, so events from a replaced peer are dropped.
            _agentPeer = agentPeer;
            // Don't wire OnFrameReceived - Agent doesn't receive frames.
            // Wire OnInputReceived directly to HandleP2PInput — single path only.
            _agentPeer.OnLog += msg => Log($"[Agent-P2P] {msg}");
            // Local candidates go to the remote side through the hub. They are sent with the
            // lifecycle token, so cleanup cancels pending sends.
            _agentPeer.OnIceCandidate += async (candidate) =>
            {
                if (!IsCurrentAgentPeer(generation, sessionId, agentPeer))
                    return;
                await SendSignalAsync(sessionId, new WebRTCSignal
                {
                    Type = WebRTCSignalType.IceCandidate,
                    SessionId = sessionId,
                    IceCandidate = candidate
                }, lifecycleCts.Token);
            };
            // Each open sets the flag, raises OnAgentP2PConnected, tells the server and starts a
            // new ping loop; the notify and ping tasks are not awaited.
            _agentPeer.OnDataChannelOpen += () =>
            {
                if (!IsCurrentAgentPeer(generation, sessionId, agentPeer))
                    return;
                _isAgentP2PConnected = true;
                Log("Agent P2P DataChannel opened — switching to P2P mode");
                // Fires once per DataChannel open; per-session setup hangs off this event.
                OnAgentP2PConnected?.Invoke();
                _ = NotifyP2PEstablishedAsync(sessionId);
                // The ping loop receives the peer held in the field at the moment the channel
                // opens.
                _ = StartPingLoopAsync(() => _isAgentP2PConnected, _agentPeer);
            };

            // A close does not dispose the peer; it clears the flag so the send methods return
            // false and callers use the relay.
            _agentPeer.OnDataChannelClose += () =>
            {
                if (!IsCurrentAgentPeer(generation, sessionId, agentPeer))
                    return;
                // Reset the connection flag so IsP2PConnected returns false
                _isAgentP2PConnected = false;
                Log("Agent P2P DataChannel closed — falling back to relay");
                OnAgentP2PFailed?.Invoke("DataChannel closed");
            };

            // Only the Failed state clears the flag and raises the failure event; every other
            // state is only logged.
            _agentPeer.OnConnectionStateChange += (state) =>
            {
                if (!IsCurrentAgentPeer(generation, sessionId, agentPeer))
                    return;
                Log($"Agent WebRTC state: {state}");
                if (state == WebRtcPeerConnectionState.Failed)
                {
                    _isAgentP2PConnected = false;
                    OnAgentP2PFailed?.Invoke("Connection failed");
                }
            };

            _agentPeer.OnInputReceived += HandleP2PInput;

            // Another initialize or cleanup may have won during this await. A superseded peer is
            // disposed, and the field is cleared only if it still points at that peer.
            await agentPeer.InitializeAsReceiverAsync();
            if (!IsCurrentAgentPeer(generation, sessionId, agentPeer))
            {
                agentPeer.Dispose();
                if (_agentPeer == agentPeer)
                    _agentPeer = null;
                return;
            }
            // The peer now waits for an offer, which arrives through HandleWebRTCSignal and
            // HandleAgentSignal.
            Log($"Agent WebRTC initialized for session {sessionId}, waiting for offer");
            // Wait for offer from client via HandleWebRTCSignal
        }
        finally
        {
            // The gate is released first, then the token this call replaced is disposed; this runs
            // on every exit after the gate was acquired.
            _agentLifecycleGate.Release();
            previousCts?.Dispose();
        }
    }

    /// <summary>
    /// Try to send a frame over the P2P DataChannel.
    /// Returns true if frame sent via DataChannel, false if caller should fall back to SignalR relay.
    /// Never disconnects — DataChannel failure just means relay fallback.
    /// </summary>
    public async Task<bool> TrySendFrameViaP2PAsync(byte[] frameData, int width, int height, int codec, bool isKeyFrame)
    {
        // A snapshot of the field, so a concurrent cleanup setting it to null cannot cause a null
        // dereference between the check and the send.
        var agentPeer = _agentPeer;
        if (!IsAgentP2PConnected || agentPeer is null)
            return false;

        // When the gate blocks, the method returns false and the caller sends the frame over the
        // relay.
        if (RemoteDesktop.Shared.Security.P2PEncryptionGate.ShouldBlock(RequireEncryption, agentPeer.HasCipher))
            return false;

        try
        {
            // P2P frame sending path
            return await agentPeer.SendFrameAsync(frameData, width, height, codec, isKeyFrame);
        }
        catch (Exception ex)
        {
            Log($"Agent P2P frame send failed: {ex.Message}");
            // A failed send leaves the connected flag set, so the next frame tries P2P again.
            return false; // Fall back to SignalR relay, but keep P2P "connected"
        }
    }

    /// <summary>
    /// Agent-side P2P cleanup on disconnect.
    /// </summary>
    public async Task CleanupAgentP2PAsync()
    {
        // Raising the generation first makes every in-flight initialize and callback fail its
        // staleness check, even before the gate is acquired.
        Interlocked.Increment(ref _agentLifecycleGeneration);
        var lifecycleCts = Interlocked.Exchange(ref _agentLifecycleCts, null);
        lifecycleCts?.Cancel();
        // Wait for an in-flight initialization or callback to leave the peer lifecycle.
        await _agentLifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Clears all agent state, leaving it as before any initialize; running this again is
            // harmless.
            _isAgentP2PConnected = false;
            _agentPeer?.Dispose();
            _agentPeer = null;
            _agentSessionId = null;
        }
        finally
        {
            _agentLifecycleGate.Release();
            // The token taken from the field is disposed only after the gate is released, once
            // nothing on this path uses it any more.
            lifecycleCts?.Dispose();
        }
    }

    // ========================================
    // CLIENT SIDE - Initiate P2P connection
    // ========================================

    /// <summary>
    /// Client initiates WebRTC connection after screen stream starts.
    /// </summary>
    public async Task<bool> InitializeClientAsync(string sessionId)
    {
        // Same token swap, dispose recheck and generation scheme as InitializeAgentAsync, applied
        // to the client fields.
        ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _disposed, 0, 0) != 0, this);

        var lifecycleCts = new CancellationTokenSource();
        var previousCts = Interlocked.Exchange(ref _clientLifecycleCts, lifecycleCts);
        previousCts?.Cancel();
        if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
        {
            lifecycleCts.Cancel();
            if (Interlocked.CompareExchange(ref _clientLifecycleCts, null, lifecycleCts) == lifecycleCts)
                lifecycleCts.Dispose();
            previousCts?.Dispose();
            throw new ObjectDisposedException(nameof(WebRTCUnifiedService));
        }
        var generation = Interlocked.Increment(ref _clientLifecycleGeneration);
        // Serialize with other client lifecycle operations.
        try
        {
            // A call overtaken by a newer initialize returns false here without touching client
            // state.
            await _clientLifecycleGate.WaitAsync(lifecycleCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifecycleCts.IsCancellationRequested)
        {
            previousCts?.Dispose();
            return false;
        }
        try
        {
            if (generation != Interlocked.Read(ref _clientLifecycleGeneration))
                return false;

            _isClientP2PConnected = false;
            // A timeout timer left over from an earlier attempt is stopped so it cannot report a
            // failure against the new attempt.
            _clientTimeoutCts?.Cancel();
            _clientTimeoutCts?.Dispose();
            _clientTimeoutCts = null;
            _clientPeer?.Dispose();
            _clientPeer = null;

            _clientSessionId = sessionId;

            // Respect RelayOnly — disables WebRTC entirely and stays on SignalR relay.
            if (_config.RelayOnly)
            {
                Log($"Client WebRTC SKIPPED — RelayOnly is set; using SignalR relay only");
                return false;
            }

            // Optional media engine. Hosts without one skip
            // P2P and stay on the SignalR relay.
            var clientPeerFactory = WebRtcPeerProvider.Current;
            if (clientPeerFactory is null)
            {
                Log($"Client WebRTC SKIPPED — no media engine in this build; using SignalR relay only");
                return false;
            }

            try
            {
                // Ask the server to set up a P2P connection.
                var requestAccepted = await _signalRConnection.InvokeAsync<bool>(
                    "RequestWebRTCConnection", sessionId, lifecycleCts.Token);
                // The session may have been re-initialized or cleaned up during the RPC.
                if (generation != Interlocked.Read(ref _clientLifecycleGeneration))
                    return false;

                if (!requestAccepted)
                {
                    // Server doesn't support/didn't find the agent for WebRTC
                    Log($"Agent does not support WebRTC P2P — using relay");
                    return false;
                }

                var config = await GetConfigWithIceServersAsync(lifecycleCts.Token);
                if (generation != Interlocked.Read(ref _clientLifecycleGeneration))
                    return false;
                // The peer is installed before its callbacks are wired; peer below holds the
                // reference that the callbacks and staleness checks compare against.
                _clientPeer = clientPeerFactory.Create(config, false, false);
                _clientPeer.RequireEncryption = RequireEncryption;

                _clientPeer.OnLog += msg => Log($"[Client-P2P] {msg}");
                var peer = _clientPeer;
                _clientPeer.OnIceCandidate += async (candidate) =>
                {
                    if (!IsCurrentClientPeer(generation, sessionId, peer))
                        return;
                    await SendSignalAsync(sessionId, new WebRTCSignal
                    {
                        Type = WebRTCSignalType.IceCandidate,
                        SessionId = sessionId,
                        IceCandidate = candidate
                    }, lifecycleCts.Token);
                };
                // An open inside the timeout window cancels the fallback timer, so
                // OnClientP2PFailed is not raised for a timeout.
                _clientPeer.OnDataChannelOpen += () =>
                {
                    if (!IsCurrentClientPeer(generation, sessionId, peer))
                        return;
                    _isClientP2PConnected = true;
                    // Cancel the fallback timer — P2P succeeded within the timeout window
                    _clientTimeoutCts?.Cancel();
                    Log("Client P2P DataChannel opened — receiving frames via P2P");
                    OnClientP2PConnected?.Invoke();
                    _ = NotifyP2PEstablishedAsync(sessionId);
                    // The ping loop receives the peer held in the field when the channel opens.
                    _ = StartPingLoopAsync(() => _isClientP2PConnected, _clientPeer);
                };

                // Close leaves the peer in place; only the flag and the failure event change.
                _clientPeer.OnDataChannelClose += () =>
                {
                    if (!IsCurrentClientPeer(generation, sessionId, peer))
                        return;
                    _isClientP2PConnected = false;
                    Log("Client P2P DataChannel closed — falling back to relay");
                    OnClientP2PFailed?.Invoke("DataChannel closed");
                };

                _clientPeer.OnConnectionStateChange += (state) =>
                {
                    if (!IsCurrentClientPeer(generation, sessionId, peer))
                        return;
                    Log($"Client WebRTC state: {state}");
                    if (state == WebRtcPeerConnectionState.Failed)
                    {
                        _isClientP2PConnected = false;
                        OnClientP2PFailed?.Invoke("Connection failed");
                    }
                };

                _clientPeer.OnFrameReceived += HandleP2PFrame;

                Log("Creating WebRTC offer...");
                // The offer is created before it is sent; a superseded peer is disposed here, and
                // the field is cleared only if it still refers to it.
                var offer = await peer.InitializeAsInitiatorAsync();
                if (!IsCurrentClientPeer(generation, sessionId, peer))
                {
                    peer.Dispose();
                    if (_clientPeer == peer) _clientPeer = null;
                    return false;
                }

                // The offer travels through the hub; the answer returns through
                // HandleClientSignal.
                await SendSignalAsync(sessionId, new WebRTCSignal
                {
                    Type = WebRTCSignalType.Offer,
                    SessionId = sessionId,
                    Sdp = offer,
                    SdpType = "offer"
                }, lifecycleCts.Token);

                Log("Sent SDP offer, waiting for answer...");

                // ── Timeout fallback ────────────────────────────────────────────
                // If P2P hasn't connected within ConnectionTimeoutMs, automatically
                // switch to SignalR relay mode. The connection still works — just
                // via the relay path rather than the direct WebRTC DataChannel.
                _clientTimeoutCts?.Cancel();
                // Example: with ConnectionTimeoutMs at 10000, if no channel has opened 10 s after
                // the offer and the peer is still current, OnClientP2PFailed("Connection timeout")
                // is raised. The peer is not disposed, so a channel opening later still sets the
                // connected flag.
                _clientTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(lifecycleCts.Token);
                var token = _clientTimeoutCts.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(_config.ConnectionTimeoutMs, token);
                        if (IsCurrentClientPeer(generation, sessionId, peer) && !_isClientP2PConnected)
                        {
                            Log($"Client P2P timeout after {_config.ConnectionTimeoutMs}ms — falling back to relay");
                            OnClientP2PFailed?.Invoke("Connection timeout");
                        }
                    }
                    catch (OperationCanceledException) { /* P2P succeeded before timeout */ }
                });

                // True means the offer was sent and the timer armed, not that the channel is open.
                return true;
            }
            catch (OperationCanceledException) when (lifecycleCts.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log($"Failed to initialize client WebRTC: {ex.Message}");
                OnClientP2PFailed?.Invoke(ex.Message);
                return false;
            }
        }
        finally
        {
            _clientLifecycleGate.Release();
            previousCts?.Dispose();
        }
    }

    /// <summary>
    /// Send input via P2P from client to agent.
    /// </summary>
    public async Task<bool> TrySendInputViaP2PAsync(InputCommand command)
    {
        // Snapshot, for the same reason as in TrySendFrameViaP2PAsync.
        var clientPeer = _clientPeer;
        if (!IsClientP2PConnected || clientPeer is null)
            return false;

        if (RemoteDesktop.Shared.Security.P2PEncryptionGate.ShouldBlock(RequireEncryption, clientPeer.HasCipher))
            return false;

        try
        {
            // Input is sent as UTF-8 JSON of the command; HandleP2PInput on the agent side decodes
            // it with P2PInputJson.Parse.
            var json = JsonSerializer.Serialize(command);
            var data = Encoding.UTF8.GetBytes(json);
            return await clientPeer.SendInputAsync(data);
        }
        catch (Exception ex)
        {
            Log($"Client P2P input send failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Client-side P2P cleanup.
    /// </summary>
    public async Task CleanupClientP2PAsync()
    {
        // Mirrors CleanupAgentP2PAsync and also stops the timeout timer.
        Interlocked.Increment(ref _clientLifecycleGeneration);
        var lifecycleCts = Interlocked.Exchange(ref _clientLifecycleCts, null);
        lifecycleCts?.Cancel();
        // Wait for an in-flight initialization or callback to leave the peer lifecycle.
        await _clientLifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _isClientP2PConnected = false;
            _clientTimeoutCts?.Cancel();
            _clientTimeoutCts?.Dispose();
            _clientTimeoutCts = null;
            _clientPeer?.Dispose();
            _clientPeer = null;
            _clientSessionId = null;
        }
        finally
        {
            _clientLifecycleGate.Release();
            lifecycleCts?.Dispose();
        }
    }

    // ========================================
    // SHARED - Signal handling
    // ========================================

    /// <summary>
    /// Handle incoming WebRTC signals from SignalR.
    /// Routes signals to agent or client side based on session.
    /// </summary>
    private async Task HandleWebRTCSignal(string sessionId, WebRTCSignal signal)
    {
        // Exceptions are logged and swallowed, because this runs as a hub callback where a thrown
        // error would not reach any caller.
        try
        {
            // Route to agent if we're the agent for this session
            if (sessionId == _agentSessionId && _agentPeer is not null)
            {
                await HandleAgentSignal(sessionId, signal);
            }
            // Route to client if we're the client for this session
            else if (sessionId == _clientSessionId && _clientPeer is not null)
            {
                await HandleClientSignal(sessionId, signal);
            }
            else
            {
                Log($"Ignoring WebRTC signal for unknown session: {sessionId}");
            }
        }
        catch (Exception ex)
        {
            Log($"Error handling WebRTC signal: {ex.Message}");
        }
    }

    /// <summary>
    /// The agent peer handles only offers and ICE candidates. The answer marks ReliableInputChannel
    /// true, and a null answer means the peer declined the offer.
    /// </summary>
    private async Task HandleAgentSignal(string sessionId, WebRTCSignal signal)
    {
        switch (signal.Type)
        {
            case WebRTCSignalType.Offer:
                Log("Agent received SDP offer from client");
                // The Sdp is assumed to be present on an offer; a missing value raises an error
                // that HandleWebRTCSignal logs.
                var answer = await _agentPeer!.ProcessOfferAsync(signal.Sdp!);
                if (answer is not null)
                {
                    await SendSignalAsync(sessionId, new WebRTCSignal
                    {
                        Type = WebRTCSignalType.Answer,
                        SessionId = sessionId,
                        Sdp = answer,
                        SdpType = "answer",
                        ReliableInputChannel = true
                    });
                    Log("Agent sent SDP answer");
                }
                else
                {
                    Log("Agent: offer ignored (collision handling)");
                }
                break;

            case WebRTCSignalType.IceCandidate:
                if (signal.IceCandidate is not null)
                {
                    _agentPeer!.AddIceCandidate(signal.IceCandidate);
                }
                break;

            default:
                Log($"Agent: unknown signal type: {signal.Type}");
                break;
        }
    }

    /// <summary>
    /// The client peer handles only answers and ICE candidates. ProcessAnswer is synchronous, and
    /// the final await on a completed task keeps the async signature.
    /// </summary>
    private async Task HandleClientSignal(string sessionId, WebRTCSignal signal)
    {
        switch (signal.Type)
        {
            case WebRTCSignalType.Answer:
                Log("Client received SDP answer from agent");
                _clientPeer!.ProcessAnswer(signal.Sdp!);
                Log("SDP answer processed, waiting for ICE...");
                break;

            case WebRTCSignalType.IceCandidate:
                if (signal.IceCandidate is not null)
                {
                    _clientPeer!.AddIceCandidate(signal.IceCandidate);
                }
                break;

            default:
                Log($"Client: unknown signal type: {signal.Type}");
                break;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Bytes are decoded as UTF-8 JSON. A null result is dropped without raising the event, and
    /// parse errors are only logged.
    /// </summary>
    private void HandleP2PInput(byte[] inputData)
    {
        try
        {
            var command = P2PInputJson.Parse(Encoding.UTF8.GetString(inputData));
            if (command is not null)
                OnP2PInputReceived?.Invoke(command);
        }
        catch (Exception ex) { Log($"Error parsing P2P input: {ex.Message}"); }
    }

    private void HandleP2PFrame(byte[] frameData, int width, int height,
        int codec, bool isKeyFrame, int frameNumber)
    {
        // The integer codec from the peer is cast to VideoCodec before subscribers see it.
        OnP2PFrameReceived?.Invoke(frameData, width, height, (VideoCodec)codec, isKeyFrame, frameNumber);
    }

    private async Task SendSignalAsync(string sessionId, WebRTCSignal signal,
        CancellationToken cancellationToken = default)
    {
        // Without a connected hub the signal is dropped with a log line rather than an exception;
        // errors from InvokeAsync itself propagate to the caller.
        if (_signalRConnection.State != HubConnectionState.Connected)
        {
            Log("Cannot send WebRTC signal — SignalR not connected");
            return;
        }
        await _signalRConnection.InvokeAsync("SendWebRTCSignal", sessionId, signal, cancellationToken);
    }

    private async Task NotifyP2PEstablishedAsync(string sessionId)
    {
        try
        {
            // Failure here is only logged; the P2P link stays in use.
            await _signalRConnection.InvokeAsync("NotifyWebRTCEstablished", sessionId);
        }
        catch (Exception ex)
        {
            Log($"Failed to notify P2P established: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the first ping at once and then one about every 5 s. The loop checks the connected
    /// flag before each ping and stops on any exception; the delay is not cancellable, so the loop
    /// can end up to 5 s after a disconnect.
    /// </summary>
    private async Task StartPingLoopAsync(Func<bool> isConnected, IWebRtcPeer peer)
    {
        // Send a ping every 5 seconds while the connection stays up.
        while (isConnected() && peer is not null)
        {
            try
            {
                await peer.SendPingAsync();
                await Task.Delay(5000);
            }
            catch { break; }
        }
    }

    /// <summary>
    /// Fetch ICE servers and credentials from server.
    /// </summary>
    private async Task<WebRTCConfig> GetConfigWithIceServersAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any exception, cancellation included, is caught below and the base config is
            // returned, so callers recheck their token or generation after the await.
            var iceServers = await _signalRConnection.InvokeAsync<IceServersResponse>(
                "GetIceServers", cancellationToken);

            if (iceServers?.IceServers?.Count > 0)
            {
                Log($"Received {iceServers.IceServers.Count} ICE servers (Provider: {iceServers.Provider})");
                // A fresh config with the server-side STUN list cleared; timeouts, DTLS, message
                // size, buffer threshold and RelayOnly are copied from the base config.
                var config = new WebRTCConfig
                {
                    StunServers = [],
                    IceGatheringTimeoutMs = _config.IceGatheringTimeoutMs,
                    ConnectionTimeoutMs = _config.ConnectionTimeoutMs,
                    UseDtls = _config.UseDtls,
                    MaxMessageSize = _config.MaxMessageSize,
                    DataChannelBufferThreshold = _config.DataChannelBufferThreshold,
                    RelayOnly = _config.RelayOnly
                };

                foreach (var server in iceServers.IceServers)
                {
                    // Servers without credentials go into StunServers.
                    if (string.IsNullOrEmpty(server.Username))
                    {
                        // Example: an entry with no username and two non-blank URLs adds both to
                        // StunServers. An entry with a username and URLs where one is blank
                        // becomes a TurnServerConfig holding the one valid URL.
                        config.StunServers.AddRange(server.Urls.Where(u => !string.IsNullOrWhiteSpace(u)));
                        continue;
                    }

                    // TURN server — build TurnServerConfig but strip any invalid URLs
                    var validUrls = server.Urls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
                    // A TURN entry whose URLs are all blank is skipped entirely.
                    if (validUrls.Count == 0) continue;

                    var turnConfig = new TurnServerConfig
                    {
                        Urls = validUrls,
                        Username = server.Username,
                        Credential = server.Credential ?? string.Empty
                    };
                    config.TurnServers.Add(turnConfig);
                    // TurnServer keeps the first TURN entry found, while TurnServers collects all
                    // of them.
                    config.TurnServer ??= turnConfig;
                    Log($"TURN configured: [{string.Join(", ", validUrls)}]");
                }

                return config;
            }
        }
        catch (Exception ex)
        {
            Log($"Failed to fetch ICE servers: {ex.Message}, using defaults");
        }

        // Reached on an empty or null server list or on any failure; the base config is used
        // unchanged.
        return _config;
    }

    /// <summary>
    /// A callback or task counts as current only if no initialize or cleanup has run since it
    /// started, the session id still matches by ordinal comparison, and the field still holds this
    /// exact peer instance.
    /// </summary>
    private bool IsCurrentAgentPeer(long generation, string sessionId, IWebRtcPeer peer)
        => generation == Interlocked.Read(ref _agentLifecycleGeneration)
           && string.Equals(_agentSessionId, sessionId, StringComparison.Ordinal)
           && ReferenceEquals(_agentPeer, peer);

    private bool IsCurrentClientPeer(long generation, string sessionId, IWebRtcPeer peer)
        => generation == Interlocked.Read(ref _clientLifecycleGeneration)
           && string.Equals(_clientSessionId, sessionId, StringComparison.Ordinal)
           && ReferenceEquals(_clientPeer, peer);

    /// <summary>
    /// Get WebRTC stats for monitoring.
    /// </summary>
    public WebRTCStats? GetAgentStats() => _agentPeer?.GetStats();
    /// <summary>
    /// Null when no client peer exists.
    /// </summary>
    public WebRTCStats? GetClientStats() => _clientPeer?.GetStats();

    private void Log(string message)
    {
        // The timestamp uses local time. Every line goes to the console and to OnLog subscribers.
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] [WebRTC-Unified] {message}";
        Console.WriteLine(line);   // always to console
        OnLog?.Invoke(line);
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes disposal run once. It then cleans up the agent side and then the
        // client side, and any later initialize throws ObjectDisposedException.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await CleanupAgentP2PAsync();
        await CleanupClientP2PAsync();
    }
}
