/*
 * Connects the agent to a SignalR hub and registers it with a per-agent secret. Incoming hub calls
 * become events; the public Send methods push frames, cursor data, files, audio, clipboard, chat
 * and command results back to the hub. ConnectAsync does its work under a lifecycle semaphore: it
 * tears down the old connection, wires every handler, starts the new one and registers it, and the
 * reconnect and close callbacks reset the registration and encryption state. A separate encryption
 * lock guards the current session id, the secure session manager, the early key exchange and the
 * pending buffers, so activation, key exchange, decryption and sends all see the same session.
 * Encrypted messages that arrive before the key exchange finishes are buffered. They are drained,
 * and any held clipboard item is sent, when the session reaches Established.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Models.Telemetry;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Services;
using RemoteDesktop.Shared.Video;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace RemoteDesktop.Agent.Services
{
    /// <summary>
    /// Holds at most one HubConnection at a time, plus at most one end-to-end session identified by
    /// _currentSessionId. Callbacks capture the connection or session manager they were created for
    /// and compare it by reference with the current field, so events from a replaced connection or
    /// session are ignored.
    /// </summary>
    public class SignalRService : IAsyncDisposable
    {
        /// <summary>
        /// Replaced by ConnectAsync and set to null by DisconnectCoreAsync through
        /// Interlocked.Exchange. Send methods read it without a lock, so they check its State
        /// before each call.
        /// </summary>
        private HubConnection _connection;
        /// <summary>
        /// A single permit serialises ConnectAsync, DisconnectAsync and DisconnectIfCurrentAsync,
        /// so two connects never build connections at the same time. ForceReconnectAsync goes
        /// through ConnectAsync and is therefore serialised too.
        /// </summary>
        private readonly SemaphoreSlim _connectionLifecycleLock = new(1, 1);
        /// <summary>
        /// Holds one of the RegistrationState constants (0, 1 or 2). Reconnect and close callbacks
        /// write it from other threads, so every access goes through Volatile.
        /// </summary>
        private int _registrationState;
        private readonly string _serverUrl;
        /// <summary>
        /// Set at the start of ConnectAsync and again after a successful registration, which may
        /// carry a regenerated ID. The Reconnected handler and ForceReconnectAsync reuse it.
        /// </summary>
        private AgentInfo _lastAgentInfo;
        /// <summary>
        /// Null until ActivateSession creates it. CleanupEncryptionUnderLock disposes it and sets
        /// it back to null. Swaps happen under _encryptionLock, and handlers that decrypt or
        /// encrypt read it under the same lock.
        /// </summary>
        private SecureSessionManager _secureSession;
        private readonly DeviceIdentity _deviceIdentity;
        private readonly TrustedControllerIdentityStore _trustedControllerIdentityStore;
        /// <summary>
        /// Passed unchanged into every SecureSessionManager that CreateSecureSessionManager builds.
        /// </summary>
        private readonly bool _requireAuthenticatedKeyExchange;
        /// <summary>
        /// Guards _currentSessionId, _secureSession, _pendingKeyExchange, EverSecure and the
        /// clipboard hold. The plaintext and decrypting inbound handlers invoke their public events
        /// while holding it, so a slow subscriber delays activation, cleanup and sends.
        /// </summary>
        private readonly object _encryptionLock = new();
        /// <summary>
        /// Null means no session is active. Inbound plaintext carrying another session id is
        /// rejected, and outbound sends for any other id return without sending.
        /// </summary>
        private string _currentSessionId; // Track which session owns the encryption
        /// <summary>
        /// One queue shared by input, clipboard and file-chunk messages.
        /// OnSecureSessionStateChanged drains it in arrival order, and CleanupEncryptionUnderLock
        /// empties it.
        /// </summary>
        private readonly ConcurrentQueue<EncryptedMessage> _pendingEncryptedMessages = new();
        /// <summary>
        /// A parked key exchange older than 15 seconds when ActivateSession runs is discarded
        /// rather than replayed.
        /// </summary>
        private static readonly TimeSpan PendingKeyExchangeTtl = TimeSpan.FromSeconds(15);
        private sealed record PendingKeyExchange(string SessionId, KeyExchangeRequest Request, DateTime ReceivedAtUtc);
        /// <summary>
        /// Holds at most one early request. A later early request for any session overwrites it.
        /// </summary>
        private PendingKeyExchange _pendingKeyExchange;
        /// <summary>
        /// Buffer limit checked against the queue Count. With 256 messages already waiting, the
        /// 257th is dropped and counted.
        /// </summary>
        private const int MaxPendingPerQueue = 256;
        /// <summary>
        /// Incremented with Interlocked on every drop and not reset by cleanup, so it counts drops
        /// over the whole life of the instance.
        /// </summary>
        private int _encryptedDropCount;
        // Throttle log to once/sec per agent instance.
        private long _lastEncryptedDropLogTickMs;
        /// <summary>
        /// Compared against Environment.TickCount64 differences. A burst of 500 drops within one
        /// second yields at most one warning.
        /// </summary>
        private const long EncryptedDropLogMinIntervalMs = 1000;

        // Holds clipboard sends until the secure session is established;
        // releases only the newest held item.
        private readonly LatestOnlyHold<ClipboardData> _clipboardHold = new();

        // Observability: surface drop count.
        public int EncryptedInputDropCount => _encryptedDropCount;

        // [<summary>Fires after secure agent registration succeeds</summary>]
        public event Action<AgentRegistrationResult> OnSecureRegistrationComplete;
        /// <summary>
        /// The hub callback awaits this delegate directly. With several subscribers, invoking a
        /// multicast Func runs them in turn and awaits only the task returned by the last one.
        /// </summary>
        public event Func<string, string, SessionPolicy, Task> OnStartStreaming;
        public event Func<string, Task> OnStopStreaming;
        public event Action<string, InputCommand> OnInputReceived;
        /// <summary>
        /// Unlike the other Func events, these subscribers are split by
        /// DispatchConnectionApprovalRequestAsync, which awaits each one and logs its failure.
        /// </summary>
        public event Func<ConnectionApprovalRequest, Task> OnConnectionApprovalRequested;
        public event Action<VideoStatsSummary> OnVideoStatsReceived;
        public event Func<string, string, Task> OnSessionEnded;

        // End-to-end encryption events
        public event Action<EncryptionState> OnEncryptionStateChanged;
        /// <summary>
        /// Every subscriber is asked in turn and must return true within a shared two-minute
        /// deadline for the controller identity to be approved.
        /// </summary>
        public event Func<PeerVerificationRequest, Task<bool>> OnPeerVerificationRequired;

        // Remote control relay events
        public event Func<string, int, Task> OnMonitorSwitchRequested;
        public event Action<string> OnQualityPresetChanged;
        public event Action<bool> OnScreenBlankingChanged;
        public event Action<int> OnBandwidthCapChanged;

        // File transfer events
        public event Func<string, FileTransferRequest, Task> OnFileTransferRequest;
        public event Action<FileChunk> OnFileChunkReceived;
        public event Func<string, BrowseDirectoryRequest, Task> OnBrowseDirectoryRequest;
        public event Func<string, string, int, Task> OnFileTransferResume;

        // Audio events
        public event Func<string, Task> OnAudioDeviceRequest;
        public event Action<AudioStreamSettings> OnAudioSettingsReceived;

        // Clipboard events
        public event Action<ClipboardData> OnClipboardDataReceived;
        public event Action<ClipboardSyncSettings> OnClipboardSettingsReceived;

        // Token rotation event
        public event Action<string> OnPasswordRotated;

        // Chat events
        public event Action<ChatMessage> OnChatMessageReceived;

        // Web console command event
        public event Func<string, string, string, Task> OnRemoteCommandRequested;

        // KeyFrame request from client
        public event Action OnKeyFrameRequested;

        // Codec change request from client
        public event Action<string, int, string> OnCodecChangeRequested;

        // Frame acknowledgement from client (adaptive bitrate)
        public event Action<int, long> OnFrameAckReceived;

        // Connection state change (for UI feedback)
        public event Action<string> OnConnectionStateChanged;

        // Secure attention request (Ctrl+Alt+Del)
        public event Action<string> OnSecureAttentionRequested;

        // Properties
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;
        /// <summary>
        /// Set to Registered only after RegisterAgentSecure succeeds on the connection that is
        /// still current.
        /// </summary>
        public bool IsRegistered => Volatile.Read(ref _registrationState) == RegistrationStateRegistered;
        public bool IsRegistering => Volatile.Read(ref _registrationState) == RegistrationStateRegistering;
        public string ConnectionId => _connection?.ConnectionId;
        public bool IsEncrypted => _secureSession?.IsSecure ?? false;
        public bool IsBlockedPendingPeerApproval => _secureSession?.IsBlockedPendingPeerApproval ?? false;
        /// <summary>
        /// ActivateSession sets it under the encryption lock. It feeds the plaintext acceptance
        /// checks and the frame, audio and clipboard send decisions.
        /// </summary>
        public bool RequireEncryption { get; set; } = false; // Reject plaintext when true
        /// <summary>
        /// Read only by SendClipboardDataAsync, which passes it to E2ESendPolicy.Decide.
        /// </summary>
        public bool StrictNoPlaintextFallback { get; set; }
        /// <summary>Set once the secure session was established; blocks plaintext downgrade.</summary>
        public bool EverSecure { get; private set; }
        public EncryptionState EncryptionState => _secureSession?.State ?? EncryptionState.None;
        public HubConnection HubConnection => _connection;
        internal string CurrentEncryptionSessionId
        {
            // The lock gives a value consistent with concurrent session swaps.
            get { lock (_encryptionLock) return _currentSessionId; }
        }
        internal bool HasHeldClipboard => _clipboardHold.HasValue;
        /// <summary>
        /// Null while the session is not secure. The returned delegate stays bound to the manager
        /// that was current when the property was read, even after a later session replaces it.
        /// </summary>
        public Func<byte[], byte[]> FrameEncryptor => (_secureSession?.IsSecure ?? false) ? (Func<byte[], byte[]>)_secureSession.EncryptFrame : null;
        public Func<byte[], byte[]> FrameDecryptor => (_secureSession?.IsSecure ?? false) ? (Func<byte[], byte[]>)_secureSession.DecryptFrame : null;

        /// <summary>
        /// Loads or creates the device identity through WindowsDeviceIdentityStore and builds the
        /// controller trust store. Both use the same serviceOwnedIdentity flag with their own
        /// optional paths.
        /// </summary>
        public SignalRService(string serverUrl, bool allowSelfSigned = false, bool serviceOwnedIdentity = false, bool requireAuthenticatedKeyExchange = true, string identityPath = null, string controllerTrustPath = null)
            : this(serverUrl, new WindowsDeviceIdentityStore(serviceOwnedIdentity, identityPath).LoadOrCreate(), allowSelfSigned, requireAuthenticatedKeyExchange, new TrustedControllerIdentityStore(serviceOwnedIdentity, controllerTrustPath)) { }

        /// <summary>
        /// Lets callers inject the identity and the trust store. A null trust store is replaced
        /// with a default, non-service-owned store with no path.
        /// </summary>
        internal SignalRService(string serverUrl, DeviceIdentity deviceIdentity, bool allowSelfSigned = false, bool requireAuthenticatedKeyExchange = true, TrustedControllerIdentityStore trustedControllerIdentityStore = null)
        {
            _serverUrl = serverUrl;
            _allowSelfSigned = allowSelfSigned;
            _requireAuthenticatedKeyExchange = requireAuthenticatedKeyExchange;
            // The identity is required because every secure session is built from it, and
            // DisposeAsync disposes it.
            _deviceIdentity = deviceIdentity ?? throw new ArgumentNullException(nameof(deviceIdentity));
            _trustedControllerIdentityStore = trustedControllerIdentityStore ?? new TrustedControllerIdentityStore(false, null);
        }

        // [<summary>Connect to server and register agent</summary>]
        public async Task ConnectAsync(AgentInfo agentInfo, CancellationToken cancellationToken = default)
        {
            // The wait sits before the try block, so a wait cancelled by cancellationToken throws
            // without reaching the finally block and never releases a permit it did not take.
            await _connectionLifecycleLock.WaitAsync(cancellationToken);
            try
            {
                // Stored before connecting so ForceReconnectAsync can retry with this info even if
                // the attempt below fails.
                _lastAgentInfo = agentInfo;
                // Stops and disposes any previous connection and clears encryption state, so at
                // most one connection ever holds handlers.
                await DisconnectCoreAsync(cancellationToken);

                // The automatic reconnect retries immediately, then after 2, 5 and 10 seconds.
                // Once those four attempts fail, the client stops and raises Closed. MessagePack
                // is set to UntrustedData so incoming payloads are deserialised with its hardening
                // for untrusted input.
                _connection = new HubConnectionBuilder()
                .WithUrl(_serverUrl + "/remotedesktop", options =>
                {
                    // Applies to transports built on HttpClientHandler. Any other handler type is
                    // returned unchanged and keeps default certificate validation.
                    options.HttpMessageHandlerFactory = (handler) =>
                    {
                        if (handler is HttpClientHandler clientHandler)
                        {
                            // Accepts a certificate with no policy errors. When _allowSelfSigned
                            // is set, it also accepts one whose only flag is
                            // RemoteCertificateChainErrors. Because the test uses ==, a chain
                            // error combined with RemoteCertificateNameMismatch makes a different
                            // flags value and is rejected.
                            clientHandler.ServerCertificateCustomValidationCallback =
                                (message, cert, chain, errors) =>
                                {
                            // Accept if no errors
                            if (errors == SslPolicyErrors.None)
                                return true;

                            // Accept chain errors only when AllowSelfSigned is enabled
                            if (_allowSelfSigned && errors == SslPolicyErrors.RemoteCertificateChainErrors)
                            {
                                Console.WriteLine($"[SignalR] Accepting self-signed certificate (AllowSelfSigned=true): {cert?.Thumbprint}");
                                return true;
                            }

                            Console.WriteLine($"[SignalR] Certificate validation failed: {errors}, Thumbprint: {cert?.Thumbprint}");
                            return false;
                        };
                        }
                        return handler;
                    };

                    // Also configure WebSocket client
                    options.WebSocketConfiguration = (socket) =>
                    {
                        // The WebSocket transport does not go through the HTTP handler above, so
                        // the same acceptance rule is repeated here: no errors, or only chain
                        // errors when self-signed certificates are allowed.
                        socket.RemoteCertificateValidationCallback =
                            (sender, cert, chain, errors) =>
                            {
                                if (errors == SslPolicyErrors.None)
                                    return true;

                                // Accept chain errors only when AllowSelfSigned is enabled
                                if (_allowSelfSigned && errors == SslPolicyErrors.RemoteCertificateChainErrors)
                                {
                                    Console.WriteLine($"[SignalR-WS] Accepting self-signed certificate (AllowSelfSigned=true): {(cert as X509Certificate2)?.Thumbprint}");
                                    return true;
                                }

                                Console.WriteLine($"[SignalR-WS] Certificate validation failed: {errors}, Thumbprint: {(cert as X509Certificate2)?.Thumbprint}");
                                return false;
                            };
                    };
                })
                .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)])
                .AddMessagePackProtocol(options =>
                {
                    // DoS protection: treat incoming MessagePack data as untrusted.
                    options.SerializerOptions = options.SerializerOptions.WithSecurity(MessagePackSecurity.UntrustedData);
                })
                .Build();

                // Receive StartStreaming from server
                _connection.On<string, string, SessionPolicy>("StartStreaming", async (sessionId, clientId, policy) =>
                {
                    // When no subscriber exists, the request is only logged.
                    Console.WriteLine($"StartStreaming requested: Session={sessionId}");
                    if (OnStartStreaming != null)
                    {
                        await OnStartStreaming(sessionId, clientId, policy);
                    }
                });

                // Receive video statistics from server (for capacity management)
                _connection.On<VideoStatsSummary>("ReceiveVideoStats", summary =>
                {
                    try
                    {
                        // Exceptions from subscribers are logged here instead of reaching the hub
                        // receive callback.
                        OnVideoStatsReceived?.Invoke(summary);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"OnVideoStatsReceived dispatch error: {ex.Message}");
                    }
                });

                // Receive StopStreaming from server
                _connection.On<string>("StopStreaming", async (sessionId) =>
                {
                    Console.WriteLine($"StopStreaming requested: Session={sessionId}");
                    // Clears encryption only when sessionId matches the active session, so a stop
                    // for some other session leaves the current keys and buffers intact.
                    CleanupEncryption(sessionId);
                    if (OnStopStreaming != null)
                    {
                        await OnStopStreaming(sessionId);
                    }
                });

                _connection.On<ConnectionApprovalRequest>("ReceiveConnectionRequest", request =>
                {
                    // Snapshotting the delegate avoids a race with a subscriber removing itself
                    // between the null check and the dispatch.
                    var handler = OnConnectionApprovalRequested;
                    if (handler == null)
                    {
                        return;
                    }

                    // Runs without awaiting, so a pending user approval does not hold the hub
                    // receive callback. Each handler's failure is caught inside the dispatcher.
                    _ = DispatchConnectionApprovalRequestAsync(request, handler);
                });

                // Receive plaintext input from server (active session only, no downgrade after encryption)
                _connection.On<string, InputCommand>("ReceiveInput", (sessionId, command) =>
                {
                    // The session check and the dispatch run under one lock, so ActivateSession or
                    // a cleanup cannot switch sessions between them.
                    lock (_encryptionLock)
                    {
                        if (_currentSessionId != sessionId)
                        {
                            Console.WriteLine("ReceiveInput rejected: inactive session " + sessionId);
                            return;
                        }

                        // The decision is delegated to PlaintextDowngradePolicy with
                        // RequireEncryption and EverSecure, and EverSecure turns true once the
                        // session is established.
                        if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(RequireEncryption, EverSecure))
                        {
                            Console.WriteLine("ReceiveInput rejected: encrypted session cannot downgrade to plaintext");
                            return;
                        }

                        OnInputReceived?.Invoke(sessionId, command);
                    }
                });

                // Receive SessionEnded from server (viewer disconnected) — clean up encryption
                _connection.On<string, string>("SessionEnded", async (sessionId, reason) =>
                {
                    Console.WriteLine($"Session ended: {sessionId} - {reason}");
                    // Like StopStreaming, this clears encryption only for the matching session
                    // before notifying subscribers.
                    CleanupEncryption(sessionId);
                    if (OnSessionEnded != null)
                    {
                        await OnSessionEnded(sessionId, reason);
                    }
                });

                // Receive key exchange request from viewer (agent side)
                _connection.On<string, KeyExchangeRequest>("ReceiveKeyExchangeRequest", async (sessionId, request) =>
                {
                    // Either processes the request for the active session or parks it until
                    // ActivateSession runs.
                    await HandleKeyExchangeRequest(sessionId, request);
                });

                _connection.On<string, KeyExchangeResponse>("ReceiveKeyExchangeResponse", async (sessionId, response) =>
                {
                    await HandleKeyExchangeResponse(sessionId, response);
                });
                // Keeping this synchronous processes the confirmation on the receive callback
                // itself, before later messages from the same connection are handled.
                _connection.On<string, KeyExchangeConfirm>("ReceiveKeyExchangeConfirm", (sessionId, confirm) =>
                {
                    // Synchronous on the receive loop: do not await or Task.Run.
                    HandleKeyExchangeConfirm(sessionId, confirm);
                });

                // Receive encrypted input from server (when E2E active, decrypted on receive loop)
                _connection.On<EncryptedMessage>("ReceiveEncryptedInput", (encryptedCommand) =>
                {
                    // Dispatches directly when the session is secure, buffers while the key
                    // exchange is still running, and drops the message when no session is active.
                    HandleEncryptedInput(encryptedCommand);
                });

                // Receive monitor switch request from viewer
                _connection.On<string, int>("SwitchMonitor", async (sessionId, monitorIndex) =>
                {
                    Console.WriteLine($"Monitor switch requested: Session={sessionId}, Monitor={monitorIndex}");
                    if (OnMonitorSwitchRequested != null)
                    {
                        await OnMonitorSwitchRequested(sessionId, monitorIndex);
                    }
                });

                // Receive quality preset change from viewer
                _connection.On<string>("SwitchVideoQualityPreset", (qualityPreset) =>
                {
                    Console.WriteLine($"Quality preset change requested: {qualityPreset}");
                    OnQualityPresetChanged?.Invoke(qualityPreset);
                });

                // Receive screen blanking toggle from viewer
                _connection.On<bool>("SetScreenBlanking", (enabled) =>
                {
                    Console.WriteLine($"Screen blanking toggle requested: {enabled}");
                    OnScreenBlankingChanged?.Invoke(enabled);
                });

                // Receive bandwidth cap change from viewer
                _connection.On<int>("SetVideoBandwidthCap", (capBps) =>
                {
                    Console.WriteLine($"Video bandwidth cap set: {capBps} bps");
                    OnBandwidthCapChanged?.Invoke(capBps);
                });

                // File transfer handlers
                _connection.On<string, FileTransferRequest>("ReceiveFileTransferRequest", async (sessionId, request) =>
                {
                    Console.WriteLine($"File transfer request: {request.TransferId} - {request.FileName}");
                    if (OnFileTransferRequest != null)
                    {
                        await OnFileTransferRequest(sessionId, request);
                    }
                });

                _connection.On<string, FileChunk>("ReceiveFileChunk", (sessionId, chunk) =>
                {
                    lock (_encryptionLock)
                    {
                        // Same gate as plaintext input: the chunk must carry the active session
                        // id, and plaintext must still be acceptable after any established
                        // encryption.
                        if (_currentSessionId != sessionId ||
                            !PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(RequireEncryption, EverSecure))
                        {
                            Console.WriteLine("ReceiveFileChunk rejected: inactive or encrypted session");
                            return;
                        }
                        OnFileChunkReceived?.Invoke(chunk);
                    }
                });

                // Handle file transfer resume request from viewer
                _connection.On<string, string, int>("ReceiveFileTransferResume", async (sessionId, transferId, fromChunkIndex) =>
                {
                    Console.WriteLine($"File transfer resume: {transferId} from chunk={fromChunkIndex}");
                    if (OnFileTransferResume != null)
                    {
                        await OnFileTransferResume(sessionId, transferId, fromChunkIndex);
                    }
                });

                // Receive encrypted file chunks when E2E is active
                _connection.On<EncryptedMessage>("ReceiveEncryptedFileChunk", (encrypted) =>
                {
                    lock (_encryptionLock)
                    {
                        // With no active session, the chunk is dropped. With a session that is not
                        // yet secure, it waits in the shared pending queue.
                        if (_secureSession == null || _currentSessionId == null) return;
                        if (!_secureSession.IsSecure) { EnqueuePendingEncrypted(encrypted, "fileChunk"); return; }
                        DecryptAndDispatchFileChunk(encrypted);
                    }
                });

                // Browse directory request handler
                _connection.On<string, BrowseDirectoryRequest>("ReceiveBrowseDirectoryRequest", async (sessionId, request) =>
                {
                    Console.WriteLine($"Browse directory request: {request.Path ?? "(root)"}");
                    if (OnBrowseDirectoryRequest != null)
                    {
                        await OnBrowseDirectoryRequest(sessionId, request);
                    }
                });

                // Audio handlers
                _connection.On<string>("ReceiveAudioDeviceRequest", async (sessionId) =>
                {
                    Console.WriteLine($"Audio device request: Session={sessionId}");
                    if (OnAudioDeviceRequest != null)
                    {
                        await OnAudioDeviceRequest(sessionId);
                    }
                });

                _connection.On<AudioStreamSettings>("ReceiveAudioSettings", (settings) =>
                {
                    Console.WriteLine($"Audio settings received: Enabled={settings.Enabled}, Muted={settings.IsMuted}");
                    OnAudioSettingsReceived?.Invoke(settings);
                });

                // Clipboard handlers
                _connection.On<ClipboardData>("ReceiveClipboardData", (data) =>
                {
                    lock (_encryptionLock)
                    {
                        // The session id comes from the payload's own SessionId field, because
                        // this hub message carries no separate session argument.
                        if (_currentSessionId != data.SessionId ||
                            !PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(RequireEncryption, EverSecure))
                        {
                            Console.WriteLine("ReceiveClipboardData rejected: inactive or encrypted session");
                            return;
                        }
                        Console.WriteLine($"Clipboard data received: Type={data.ContentType}");
                        OnClipboardDataReceived?.Invoke(data);
                    }
                });
                // Receive clipboard data when E2E is active (dispatch policy mirrors ReceiveEncryptedInput).
                _connection.On<EncryptedMessage>("ReceiveEncryptedClipboardData", (encrypted) =>
                {
                    lock (_encryptionLock)
                    {
                        if (_secureSession == null || _currentSessionId == null) return;
                        // Follows the same three-way rule as encrypted input: drop, buffer or
                        // decrypt.
                        if (!_secureSession.IsSecure) { EnqueuePendingEncrypted(encrypted, "clipboard"); return; }
                        DecryptAndDispatchClipboard(encrypted);
                    }
                });
                _connection.On<ClipboardSyncSettings>("ReceiveClipboardSettings", (settings) =>
                {
                    // Enabled is derived, not sent: it is true for any Direction other than
                    // Disabled.
                    Console.WriteLine($"Clipboard settings received: Enabled={settings.Direction != ClipboardSyncDirection.Disabled}, Direction={settings.Direction}");
                    OnClipboardSettingsReceived?.Invoke(settings);
                });

                // Chat handlers
                _connection.On<ChatMessage>("ReceiveChatMessage", (message) =>
                {
                    Console.WriteLine($"Chat message received from {message.Sender}: {message.Content?.Length ?? 0} chars");
                    OnChatMessageReceived?.Invoke(message);
                });

                // Receive password rotation notification from server
                _connection.On<string>("NotifyPasswordRotated", (newPassword) =>
                {
                    // The new password is passed to subscribers but never written to the log.
                    Console.WriteLine($"Password rotation notification received from server");
                    OnPasswordRotated?.Invoke(newPassword);
                });

                // Receive frame acknowledgement from client (adaptive bitrate feedback)
                _connection.On<int, long>("ReceiveFrameAck", (frameNumber, clientReceiveTimestampMs) =>
                {
                    OnFrameAckReceived?.Invoke(frameNumber, clientReceiveTimestampMs);
                });

                // Receive KeyFrame request from client (freeze recovery)
                _connection.On("ReceiveKeyFrameRequest", () =>
                {
                    Console.WriteLine("[SignalR] KeyFrame requested by client");
                    OnKeyFrameRequested?.Invoke();
                });

                // Receive codec change request from client
                _connection.On<string, int, string>("ReceiveCodecChangeRequest", (sessionId, codec, reason) =>
                {
                    Console.WriteLine($"[SignalR] CodecChange requested by client: codec={codec} reason={reason}");
                    OnCodecChangeRequested?.Invoke(sessionId, codec, reason);
                });

                // Receive Secure Attention Sequence request (Ctrl+Alt+Del)
                _connection.On<string>("ReceiveSecureAttentionRequest", (sessionId) =>
                {
                    Console.WriteLine("[SignalR] Ctrl+Alt+Del requested by client");
                    OnSecureAttentionRequested?.Invoke(sessionId);
                });

                // Receive remote command from web console (relayed by server)
                _connection.On<string, string, string>("ExecuteRemoteCommand",
                    async (commandId, command, commandType) =>
                    {
                        // The log keeps at most the first 80 characters of the command. A
                        // 200-character command logs 80, and a 30-character one is logged whole.
                        Console.WriteLine($"[SignalR] Remote command received: {commandId} type={commandType} cmd={command.Substring(0, Math.Min(command.Length, 80))}");
                        if (OnRemoteCommandRequested != null)
                            await OnRemoteCommandRequested(commandId, command, commandType);
                    });

                // A local copy lets the lifecycle callbacks compare by reference with _connection
                // and ignore events raised by a connection that a later ConnectAsync has replaced.
                var connectionForCallbacks = this._connection;
                connectionForCallbacks.Reconnecting += (error) =>
                {
                    // While reconnecting, the agent counts as unregistered. The active session's
                    // keys, buffers and held clipboard are dropped, so a new ActivateSession is
                    // needed after the transport returns.
                    Volatile.Write(ref _registrationState, RegistrationStateNone);
                    CleanupEncryption();
                    Console.WriteLine($"Connection lost, reconnecting... {error?.Message}");
                    OnConnectionStateChanged?.Invoke("Reconnecting...");
                    return Task.CompletedTask;
                };

                connectionForCallbacks.Reconnected += async (connectionId) =>
                {
                    // Ignores reconnects of a connection that has already been replaced or
                    // disconnected.
                    if (!ReferenceEquals(_connection, connectionForCallbacks)) return;
                    Volatile.Write(ref _registrationState, RegistrationStateRegistering);
                    Console.WriteLine($"Reconnected with ID: {connectionId}");
                    try
                    {
                        // Prefers _lastAgentInfo so an ID regenerated after a collision is reused.
                        // It falls back to the info given to this ConnectAsync call.
                        // CancellationToken.None keeps re-registration from being tied to any
                        // caller's token.
                        await RegisterAgentAsync(connectionForCallbacks, _lastAgentInfo ?? agentInfo, CancellationToken.None);
                        OnConnectionStateChanged?.Invoke("Connected");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Re-registration failed; closing transport: {ex.Message}");
                        // A transport that cannot re-register is closed. DisconnectIfCurrentAsync
                        // takes the lifecycle lock and only tears down if this connection is still
                        // the current one.
                        await DisconnectIfCurrentAsync(connectionForCallbacks);
                    }
                };

                connectionForCallbacks.Closed += (error) =>
                {
                    var currentConnection = _connection;
                    // Skipped when another connection has replaced this one. When _connection is
                    // already null, for example after DisconnectCoreAsync, cleanup still runs and
                    // Disconnected is still reported.
                    if (currentConnection != null && !ReferenceEquals(currentConnection, connectionForCallbacks)) return Task.CompletedTask;
                    Volatile.Write(ref _registrationState, RegistrationStateNone);
                    CleanupEncryption();
                    Console.WriteLine($"Connection closed: {error?.Message}");
                    OnConnectionStateChanged?.Invoke("Disconnected");
                    return Task.CompletedTask;
                };

                Console.WriteLine($"Connecting to {_serverUrl}...");
                // Starts the transport. Handlers are all registered above, so no early hub message
                // finds a missing handler.
                await connectionForCallbacks.StartAsync(cancellationToken);
                Console.WriteLine($"Connected with ID: {connectionForCallbacks.ConnectionId}");

                // Registration must complete before any outbound frame send.
                await RegisterAgentAsync(connectionForCallbacks, agentInfo, cancellationToken);
            }
            catch
            {
                // Any failure, including cancellation, a failed start or a rejected registration,
                // tears the new connection down so no half-open connection stays in _connection,
                // then rethrows to the caller.
                await DisconnectCoreAsync(CancellationToken.None);
                throw;
            }
            finally
            {
                // Released only on the path where WaitAsync succeeded, matching the single
                // acquire.
                _connectionLifecycleLock.Release();
            }
        }

        /// <summary>
        /// Fires when server detects agent ID collision. Returns new AgentInfo
        /// with regenerated ID, or null to abort registration.
        /// </summary>
        public event Func<AgentInfo, AgentInfo> OnAgentIdConflict;

        /// <summary>
        /// Optional predicate checked by RegisterAgentAsync before invoking the
        /// RegisterAgentSecure Hub method. When it returns false, registration
        /// fails. Null means no gate.
        /// </summary>
        public Func<CancellationToken, Task<bool>> RegistrationReadinessCheck { get; set; }

        /// <summary>
        /// Values of _registrationState: 0 none, 1 registering, 2 registered.
        /// </summary>
        private const int RegistrationStateNone = 0;
        private const int RegistrationStateRegistering = 1;
        private const int RegistrationStateRegistered = 2;
        /// <summary>
        /// The total number of RegisterAgentSecure calls per registration. If all three attempts
        /// report a collision and the handler supplies new info each time, the loop ends and throws
        /// the identity-collision error.
        /// </summary>
        private const int MaxIdCollisionRetries = 3;
        private readonly bool _allowSelfSigned;
        /// <summary>
        /// Sent with every RegisterAgentSecure call. It is replaced when the server returns a new
        /// one and cleared when the agent ID is regenerated.
        /// </summary>
        private string _agentSecret; // Per-agent secret for agent authentication

        // [<summary>Set secret for agent authentication</summary>]
        // [<param name="agentSecret">Per-agent secret</param>]
        public void SetAgentSecret(string agentSecret)
        {
            // Takes effect on the next registration, including re-registration after a reconnect.
            _agentSecret = agentSecret;
        }

        private async Task RegisterAgentAsync(
            HubConnection connection,
            AgentInfo agentInfo,
            CancellationToken cancellationToken = default)
        {
            // Set before the checks, so the catch below resets it to none if a check throws.
            Volatile.Write(ref _registrationState, RegistrationStateRegistering);
            // Registering a connection other than the current one, or one that is not connected,
            // fails immediately.
            if (!ReferenceEquals(_connection, connection) ||
                connection.State != HubConnectionState.Connected)
            {
                throw new InvalidOperationException("Cannot register a stale or disconnected transport.");
            }

            // An optional caller-supplied gate. A false result fails registration before any hub
            // call is made.
            if (RegistrationReadinessCheck != null && !await RegistrationReadinessCheck(cancellationToken))
            {
                throw new InvalidOperationException("Agent registration readiness validation failed.");
            }
            var currentAgentInfo = agentInfo; // Capture for potential ID regeneration

            try
            {
                for (int attempt = 0; attempt < MaxIdCollisionRetries; attempt++)
                {
                    // The hub returns a result object instead of throwing, so the branches below
                    // decide between success, ID collision and rejection.
                    var result = await connection.InvokeCoreAsync<AgentRegistrationResult>(
                        "RegisterAgentSecure", new object[] { currentAgentInfo, _agentSecret }, cancellationToken);

                    if (result.Success)
                    {
                        Console.WriteLine(result.IsUpdateOnly
                            ? $"Agent authenticated in update-only mode: {currentAgentInfo.MachineName}"
                            : $"Agent registered securely: {currentAgentInfo.MachineName}");

                        // Log renewal info if available
                        if (!string.IsNullOrEmpty(result.AgentSecret))
                        {
                            // The renewed secret replaces the cached one and is used from the next
                            // registration on.
                            _agentSecret = result.AgentSecret; // Update local cached secret
                            Console.WriteLine($"New agent secret received from server");
                        }

                        if (!string.IsNullOrEmpty(result.TemporaryPassword))
                            Console.WriteLine("Temporary password received (value redacted)");

                        // The await above may let a concurrent connect or disconnect replace
                        // _connection. Success on an old transport is then treated as failure.
                        if (!ReferenceEquals(_connection, connection))
                        {
                            throw new InvalidOperationException("Agent registration completed on a stale transport.");
                        }
                        _lastAgentInfo = currentAgentInfo;
                        Volatile.Write(ref _registrationState, RegistrationStateRegistered);
                        // Raised only after the state is Registered.
                        OnSecureRegistrationComplete?.Invoke(result);
                        return;
                    }

                    if (result.RequiresNewAgentId)
                    {
                        // Collision detected - regenerate ID and retry
                        Console.WriteLine($"Agent ID collision for {currentAgentInfo.PersistentAgentId}, regenerating (attempt {attempt + 1}/{MaxIdCollisionRetries})");
                        // With several subscribers, only the last subscriber's result is used. A
                        // null result stops the retries.
                        var newInfo = OnAgentIdConflict?.Invoke(currentAgentInfo);
                        if (newInfo != null)
                        {
                            currentAgentInfo = newInfo;
                            // The old secret belongs to the old ID, so the next attempt registers
                            // without one.
                            _agentSecret = null; // Clear old secret for new ID
                            Console.WriteLine($"Agent secret cleared for new ID: {newInfo.PersistentAgentId}");
                            continue;
                        }
                        Console.WriteLine("No conflict handler registered, cannot regenerate ID");
                        // Leaving the loop reaches the throw after it, so a collision without a
                        // replacement ID fails registration.
                        break; // No handler, fall through to error
                    }

                    // Non-retryable error
                    Console.WriteLine($"Secure registration failed: {result.Error}");
                    if (result.IsLockedOut)
                    {
                        Console.WriteLine($"Device locked out until: {result.LockedUntil}");
                    }
                    // Rejections other than ID collisions are never retried. Lockout details are
                    // logged before the throw.
                    throw new InvalidOperationException(
                        $"Secure agent registration was rejected ({result.ErrorCode}): " +
                        $"{result.Error ?? "unspecified error"}");
                } // end for loop
                throw new InvalidOperationException(
                    $"Secure agent registration failed after {MaxIdCollisionRetries} identity-collision attempts.");
            }
            catch (Exception ex)
            {
                // A Registered state is kept. That happens when a subscriber of
                // OnSecureRegistrationComplete throws after the state was set: the state stays
                // Registered while the exception still reaches the caller.
                if (Volatile.Read(ref _registrationState) != RegistrationStateRegistered)
                {
                    Volatile.Write(ref _registrationState, RegistrationStateNone);
                }
                Console.WriteLine($"RegisterAgentSecure failed closed: {ex.Message}");
                throw;
            }
        }

        // [<summary>Invoke each connection approval handler, isolating handler failures</summary>]
        // [<param name="request">The connection approval request</param>]
        // [<param name="handlers">The list of handler delegates to invoke</param>]
        private static async Task DispatchConnectionApprovalRequestAsync(ConnectionApprovalRequest request, Func<ConnectionApprovalRequest, Task> handlers)
        {
            // GetInvocationList splits the multicast delegate, so each handler runs in turn and is
            // awaited on its own. A throwing handler is logged and the next one still runs.
            foreach (var handler in handlers.GetInvocationList().Cast<Func<ConnectionApprovalRequest, Task>>())
            {
                try
                {
                    await handler(request);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[ERROR] Connection approval handler failed for {request.RequestId}: {ex.Message}");
                }
            }
        }

        // [<summary>Send frame to server</summary>]
        public async Task SendFrameAsync(string sessionId, byte[] frameData, int width, int height)
        {
            // The short overload sends every frame as a JPEG keyframe.
            await SendFrameAsync(sessionId, frameData, width, height, VideoCodec.Jpeg, isKeyFrame: true);
        }

        // [<summary>Send frame to server with codec metadata</summary>]
        public async Task SendFrameAsync(string sessionId, byte[] frameData, int width, int height, VideoCodec codec, bool isKeyFrame)
        {
            var connection = _connection;
            // Frames for a missing connection or an inactive session are dropped without logging.
            if (connection == null || connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }
            // Null data counts as zero bytes in the log. The allowed size is decided by
            // RelayFramePolicy.
            if (frameData == null || !RelayFramePolicy.IsPayloadSizeAllowed(frameData.Length))
            {
                Console.WriteLine($"Dropped invalid relay frame ({frameData?.Length ?? 0} bytes; maximum 3670016)");
                return;
            }

            try
            {
                // SendFrameEx carries codec and keyframe metadata. On any failure, the plain
                // SendFrame call without that metadata is tried next. Only if both fail is the
                // first error logged.
                await connection.InvokeAsync("SendFrameEx", sessionId, frameData, width, height, (int)codec, isKeyFrame);
            }
            catch (Exception sendFrameExError)
            {
                try
                {
                    await connection.InvokeAsync("SendFrame", sessionId, frameData, width, height);
                }
                catch
                {
                    Console.WriteLine($"Error sending frame: {sendFrameExError.Message}");
                }
            }
        }

        // [<summary>Send a partial frame containing only a dirty region with position metadata</summary>]
        public async Task SendPartialFrameAsync(string sessionId, byte[] frameData,
            int fullWidth, int fullHeight,
            int regionX, int regionY, int regionWidth, int regionHeight,
            VideoCodec codec, bool isKeyFrame)
        {
            var connection = _connection;
            if (connection == null || connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }
            if (frameData == null || !RelayFramePolicy.IsPayloadSizeAllowed(frameData.Length))
            {
                Console.WriteLine($"Dropped invalid partial relay frame ({frameData?.Length ?? 0} bytes; maximum 3670016)");
                return;
            }

            try
            {
                // Unlike full frames, a partial frame has no fallback hub method. Errors are only
                // logged.
                await connection.InvokeAsync("SendPartialFrame", sessionId, frameData,
                    fullWidth, fullHeight, regionX, regionY, regionWidth, regionHeight,
                    (int)codec, isKeyFrame);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending partial frame: {ex.Message}");
            }
        }

        // [<summary>Enable the strict E2E relay policy for one authenticated viewer session.</summary>]
        public void ActivateSession(string sessionId, bool requireEncryption, bool strictNoPlaintextFallback)
        {
            // Sets the encryption policy for the controller session and makes it the active one.
            // Starting a new session discards the previous session's keys and buffers, and replays
            // an early key exchange sent for this session.
            if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("Session ID is required.", nameof(sessionId));
            PendingKeyExchange pending = null;
            lock (_encryptionLock)
            {
                RequireEncryption = requireEncryption;
                StrictNoPlaintextFallback = strictNoPlaintextFallback;
                // A repeated controller activation must preserve an already-authenticated
                // session. Recreating it after a confirmation can erase state that arrived
                // in the unavoidable confirm/registration race.
                if (_currentSessionId == sessionId && _secureSession != null) return;
                // The parked request must be read before CleanupEncryptionUnderLock below, because
                // that cleanup clears _pendingKeyExchange.
                pending = _pendingKeyExchange;
                // Replayed only if it targets this session and is fresh. A request parked 16
                // seconds before activation, or one for another session id, is dropped.
                if (pending == null || pending.SessionId != sessionId || DateTime.UtcNow - pending.ReceivedAtUtc > PendingKeyExchangeTtl)
                {
                    pending = null;
                }
                _pendingKeyExchange = null; // Consume or discard an exchange addressed to a different session.
                CleanupEncryptionUnderLock();
                // The new session starts with no established history, so plaintext is accepted
                // again until it becomes secure.
                EverSecure = false;
                _currentSessionId = sessionId;
                _secureSession = CreateSecureSessionManager();
                _secureSession.Initialize(sessionId);

                // Two subscriptions are made: this one forwards every state change to
                // OnEncryptionStateChanged, and the next one drains buffered messages once the
                // session is established.
                _secureSession.OnStateChanged += (state) =>
                {
                    Console.WriteLine($"Encryption state changed: {state}");
                    OnEncryptionStateChanged?.Invoke(state);
                };
                // Capturing the instance lets the callbacks refer to this manager even after
                // _secureSession moves on. The drain and verification paths compare this reference
                // with the current field.
                var initializedSession = _secureSession;
                initializedSession.OnStateChanged += state =>
                    OnSecureSessionStateChanged(sessionId, initializedSession, state);
                // Verification runs without awaiting, so the session manager's event does not wait
                // on a local prompt.
                initializedSession.OnPeerVerificationRequired += request =>
                    _ = ResolvePeerVerificationAsync(initializedSession, sessionId, request);
            }
            // The replay runs outside the lock, because HandleKeyExchangeRequest takes the lock
            // itself and awaits a hub call, which cannot happen inside a lock block.
            if (pending != null) _ = ReplayPendingKeyExchangeAsync(pending);
        }

        // [<summary>Handle viewer key exchange request (agent side)</summary>]
        private async Task HandleKeyExchangeRequest(string sessionId, KeyExchangeRequest request)
        {
            SecureSessionManager secureSession;
            lock (_encryptionLock)
            {
                if (_secureSession == null || _currentSessionId != sessionId)
                {
                    // A request is parked only when no session exists at all. This covers a
                    // viewer's request arriving before the controller calls ActivateSession. A
                    // request for a different session while one is active is ignored.
                    if (_secureSession == null && _currentSessionId == null)
                    {
                        _pendingKeyExchange = new PendingKeyExchange(sessionId, request, DateTime.UtcNow);
                        Console.WriteLine("Queued early key exchange for session: " + sessionId);
                        return;
                    }
                    Console.WriteLine($"Ignoring key exchange for inactive session: {sessionId} " +
                                     $"(expected: {_currentSessionId ?? "none"})");
                    return;
                }
                secureSession = _secureSession;
            }

            Console.WriteLine("Processing key exchange request for session: " + sessionId);

            try
            {
                KeyExchangeResponse response;
                lock (_encryptionLock)
                {
                    // The lock was released between the two blocks, so the session is checked
                    // again before the request is handed to the manager.
                    if (_currentSessionId != sessionId || _secureSession != secureSession)
                    {
                        return;
                    }
                    // Processing happens under the lock, so cleanup cannot dispose the manager
                    // during the call.
                    response = secureSession.ProcessKeyExchangeRequest(request);
                }

                // If the connection dropped, the computed response is discarded without a log.
                if (_connection?.State == HubConnectionState.Connected)
                {
                    await _connection.InvokeAsync("SendKeyExchangeResponse", sessionId, response);

                    // Only accepted responses with Version 2 or higher produce the message that a
                    // confirmation is awaited. Every other response is logged with its
                    // ErrorMessage.
                    if (response.Accepted && response.Version >= 2)
                    {
                        Console.WriteLine("Authenticated key exchange response sent; awaiting initiator confirmation.");
                    }
                    else
                    {
                        Console.WriteLine("Key exchange rejected: " + response.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error processing key exchange: " + ex.Message);
            }
        }

        // [<summary>Handle key exchange response and send the confirmation</summary>]
        private async Task HandleKeyExchangeResponse(string sessionId, KeyExchangeResponse response)
        {
            SecureSessionManager secureSession;
            KeyExchangeConfirm confirm;
            bool accepted;
            lock (_encryptionLock)
            {
                if (_secureSession == null || _currentSessionId != sessionId)
                {
                    return;
                }

                secureSession = _secureSession;
                // The out parameter carries the confirmation to send when the response is
                // accepted.
                accepted = secureSession.ProcessKeyExchangeResponse(response, out confirm);
            }

            if (!accepted)
            {
                Console.WriteLine("Key exchange failed: " + response.ErrorMessage);
                return;
            }
            // No confirmation yet because the peer awaits local approval.
            // ResolvePeerVerificationAsync later obtains it from ApprovePeerIdentity and sends it.
            if (confirm == null && secureSession.IsBlockedPendingPeerApproval)
            {
                Console.WriteLine("Authenticated peer is awaiting explicit local approval.");
                return;
            }
            // An accepted response without a confirmation and without pending approval ends the
            // session's encryption instead of continuing without confirmation.
            if (confirm == null)
            {
                Console.WriteLine("Authenticated key exchange produced no confirmation; refusing session.");
                CleanupEncryption(sessionId);
                return;
            }

            // Without a connection, the confirmation cannot reach the peer, so the session's
            // encryption is cleared.
            if (_connection?.State != HubConnectionState.Connected)
            {
                Console.WriteLine("Cannot send authenticated key-exchange confirmation: disconnected.");
                CleanupEncryption(sessionId);
                return;
            }

            // The session is checked again before sending, so a confirmation is not sent for a
            // session that was replaced while the lock was released.
            lock (_encryptionLock)
            {
                if (_currentSessionId != sessionId || _secureSession != secureSession)
                    return;
            }

            await _connection.InvokeAsync("ConfirmKeyExchange", sessionId, confirm);
            Console.WriteLine("Authenticated key exchange confirmed and established.");
        }

        private async Task ReplayPendingKeyExchangeAsync(PendingKeyExchange pending)
        {
            try
            {
                // Runs as a detached task from ActivateSession, so failures are caught and logged
                // here instead of going unobserved.
                await HandleKeyExchangeRequest(pending.SessionId, pending.Request);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ERROR] Failed to replay early key exchange for {pending.SessionId}: {ex.Message}");
            }
        }

        // [<summary>Drop the encryption state of a session that ended locally.</summary>]
        public void DeactivateSession(string sessionId)
        {
            // A blank id is ignored instead of throwing, so a caller cannot clear every session by
            // accident: a null id reaching CleanupEncryption would clear unconditionally.
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            CleanupEncryption(sessionId);
        }

        // [<summary>Handle the initiator's key-exchange confirmation.</summary>]
        private void HandleKeyExchangeConfirm(string sessionId, KeyExchangeConfirm confirm)
        {
            bool accepted;
            lock (_encryptionLock)
            {
                if (_secureSession == null || _currentSessionId != sessionId)
                {
                    Console.WriteLine("Ignoring key-exchange confirmation for an inactive session.");
                    return;
                }
                // Verified under the lock, so the session cannot be disposed or swapped while it
                // is being checked.
                accepted = _secureSession.ProcessKeyExchangeConfirm(confirm);
            }

            if (!accepted)
            {
                Console.WriteLine("Authenticated key-exchange confirmation rejected.");
                // A rejected confirmation ends encryption for that session only.
                CleanupEncryption(sessionId);
                return;
            }

            // Reports whether the confirmed controller still needs local approval or whether the
            // session is fully established.
            Console.WriteLine((_secureSession?.IsBlockedPendingPeerApproval ?? false)
                ? "Authenticated controller is awaiting explicit local approval."
                : "Authenticated key exchange established after peer confirmation.");
        }

        private async Task ResolvePeerVerificationAsync(SecureSessionManager secureSession, string sessionId, PeerVerificationRequest request)
        {
            // The defaults mean a handler answering false ends with approved false and reason
            // UserRejected when the finally block runs.
            var approved = false;
            var rejectionReason = PeerIdentityRejectionReason.UserRejected;
            try
            {
                try
                {
                    // Snapshots the subscribers. An empty list throws, and the generic catch below
                    // maps that to PromptFailed.
                    var handlers = OnPeerVerificationRequired?.GetInvocationList().Cast<Func<PeerVerificationRequest, Task<bool>>>().ToArray();
                    if (handlers == null || handlers.Length == 0)
                    {
                        throw new InvalidOperationException("No local controller-verification UI is available.");
                    }
                    // All prompts share one two-minute deadline. When it expires, WaitAsync throws
                    // OperationCanceledException, which is mapped to TimedOut.
                    using var promptDeadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    // Starts as approved and stops at the first refusal. With three handlers where
                    // the second returns false, the third is never asked.
                    approved = true;
                    foreach (var handler in handlers)
                    {
                        // After the shared deadline, WaitAsync throws OperationCanceledException.
                        // The handler's own task keeps running, but its answer is ignored.
                        if (!await handler(request).WaitAsync(promptDeadline.Token).ConfigureAwait(false))
                        {
                            approved = false;
                            break;
                        }
                    }

                    if (!approved)
                    {
                        return;
                    }
                    // The controller key is enrolled in the trust store at this point, before the
                    // session re-check below. A failed enrollment counts as PromptFailed.
                    if (!_trustedControllerIdentityStore.Trust(request.IdentityPublicKey))
                    {
                        throw new InvalidOperationException("The controller identity could not be enrolled safely.");
                    }
                    lock (_encryptionLock)
                    {
                        // If the session changed while the prompt was open, the approval applies
                        // to a challenge that is no longer current, and it is reported as
                        // SessionEnded.
                        if (_currentSessionId != sessionId || _secureSession != secureSession)
                        {
                            rejectionReason = PeerIdentityRejectionReason.SessionEnded;
                            approved = false;
                            return;
                        }
                    }
                    // The manager can refuse approval. The verification then ends like a session
                    // that is no longer current.
                    if (!secureSession.ApprovePeerIdentity(out var confirm))
                    {
                        rejectionReason = PeerIdentityRejectionReason.SessionEnded;
                        approved = false;
                        return;
                    }
                    // A confirmation produced by approval is sent to the hub. A disconnected
                    // transport throws, which maps to PromptFailed.
                    if (confirm is not null)
                    {
                        if (_connection?.State != HubConnectionState.Connected)
                        {
                            throw new InvalidOperationException("The signaling connection ended during identity approval.");
                        }
                        await _connection.InvokeAsync("ConfirmKeyExchange", sessionId, confirm).ConfigureAwait(false);
                    }
                    Console.WriteLine($"Controller identity approved: {request.Fingerprint}; SAS={request.Sas}");
                }
                catch (OperationCanceledException)
                {
                    // Reached when the two-minute prompt deadline expires.
                    rejectionReason = PeerIdentityRejectionReason.TimedOut;
                    approved = false;
                }
                catch (Exception exception)
                {
                    rejectionReason = PeerIdentityRejectionReason.PromptFailed;
                    approved = false;
                    Console.Error.WriteLine($"Controller identity verification failed: {exception.Message}");
                }
            }
            finally
            {
                // Every outcome other than approval rejects the peer in the manager with the
                // recorded reason and asks the hub to end the session. A failure to end it is only
                // logged.
                if (!approved)
                {
                    secureSession.RejectPeerIdentity(rejectionReason);
                    try
                    {
                        if (_connection?.State == HubConnectionState.Connected)
                        {
                            // EndSession is the authoritative terminal lifecycle
                            // transition and owns membership cleanup; no shadow local
                            // removal is safe or useful.
                            await _connection.InvokeAsync("EndSession", sessionId).ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine($"Failed to close rejected controller session: {exception.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Every session gets the device identity, the key-exchange requirement, and a trust
        /// predicate that asks the controller trust store whether a key was enrolled.
        /// </summary>
        private SecureSessionManager CreateSecureSessionManager()
            => new(_deviceIdentity, _requireAuthenticatedKeyExchange, null,
                key => _trustedControllerIdentityStore.IsTrusted(key), true);

        // [<summary>
        // End-to-end encrypted input (ReceiveEncryptedInput). Dispatch happens inside
        // _encryptionLock so the session is non-null and secure while decrypting;
        // messages that arrive before the key exchange are buffered.
        // Synchronous on the receive loop.
        // </summary>]
        private void HandleEncryptedInput(EncryptedMessage encryptedCommand)
        {
            lock (_encryptionLock)
            {
                if (_secureSession == null || _currentSessionId == null) return; // handler already detached
                if (!_secureSession.IsSecure)
                {
                    // EnqueuePendingEncrypted takes the same lock again. Monitor locks are
                    // reentrant, so calling it while holding the lock is allowed.
                    EnqueuePendingEncrypted(encryptedCommand, "input");
                    return;
                }
                DecryptAndDispatchInput(encryptedCommand);
            }
        }

        // [<summary>Buffer an encrypted message until the secure session is established;
        // drops it when the buffer is full.</summary>]
        private void EnqueuePendingEncrypted(EncryptedMessage encrypted, string typeLabel)
        {
            lock (_encryptionLock)
            {
                // Rechecks under the lock that a session exists and is still not secure. A message
                // arriving after the session became secure is not queued here, because the caller
                // decrypts it directly.
                if (_secureSession == null || _currentSessionId == null || _secureSession.IsSecure) return;
            }
            // Count and Enqueue are separate calls. Callers in this class hold _encryptionLock
            // here, which keeps concurrent enqueues from exceeding the limit.
            if (_pendingEncryptedMessages.Count < MaxPendingPerQueue)
            {
                _pendingEncryptedMessages.Enqueue(encrypted);
                return;
            }

            int dropped = Interlocked.Increment(ref _encryptedDropCount);
            // Throttled to once/sec.
            long now = Environment.TickCount64;
            long prev = Interlocked.Read(ref _lastEncryptedDropLogTickMs);
            // Only one thread logs per interval. The CompareExchange succeeds only for the thread
            // that saw prev unchanged. With prev 5000 and now 5600 no warning is printed, and at
            // now 6000 the winning thread prints one.
            if (now - prev >= EncryptedDropLogMinIntervalMs &&
                Interlocked.CompareExchange(ref _lastEncryptedDropLogTickMs, now, prev) == prev)
            {
                Console.Error.WriteLine($"[WARN] [SignalR] Encrypted {typeLabel} buffer full (cap={MaxPendingPerQueue}); " +
                                        $"dropped (total={dropped}). Increase capacity or check why drain is stalled.");
            }
        }

        // [<summary>End-to-end encrypted input: atomic current-session + session + decrypt.</summary>]
        private void DecryptAndDispatchInput(EncryptedMessage encryptedCommand,
            SecureSessionManager sourceSession = null, string expectedSessionId = null)
        {
            try
            {
                lock (_encryptionLock)
                {
                    // The && binds tighter than ||. Dispatch stops when no session is active, or
                    // when a drain caller's expected session id or manager instance is no longer
                    // current. Direct callers pass null and skip the second test.
                    if (_currentSessionId == null ||
                        expectedSessionId != null && (_currentSessionId != expectedSessionId ||
                                                      !ReferenceEquals(_secureSession, sourceSession)))
                    {
                        return; // session handler already detached
                    }
                    // Drained messages decrypt with the manager that buffered them. A null result
                    // is dropped, and decryption exceptions are caught and logged below.
                    var inputCommand = (sourceSession ?? _secureSession)?.DecryptMessage<InputCommand>(encryptedCommand);
                    if (inputCommand != null)
                    {
                        OnInputReceived?.Invoke(_currentSessionId, inputCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error decrypting input: " + ex.Message);
            }
        }

        // [<summary>End-to-end encrypted clipboard: atomic current-session + session + decrypt.</summary>]
        private void DecryptAndDispatchClipboard(EncryptedMessage encrypted,
            SecureSessionManager sourceSession = null, string expectedSessionId = null)
        {
            try
            {
                lock (_encryptionLock)
                {
                    // Same gate as input: no active session, or a drain whose expected session or
                    // manager no longer matches, drops the message.
                    if (_currentSessionId == null ||
                        expectedSessionId != null && (_currentSessionId != expectedSessionId ||
                                                      !ReferenceEquals(_secureSession, sourceSession)))
                    {
                        return;
                    }
                    var data = (sourceSession ?? _secureSession)?.DecryptMessage<ClipboardData>(encrypted);
                    if (data != null)
                    {
                        OnClipboardDataReceived?.Invoke(data);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error decrypting clipboard data: " + ex.Message);
            }
        }

        // [<summary>End-to-end encrypted file chunk: atomic current-session + session + decrypt.</summary>]
        private void DecryptAndDispatchFileChunk(EncryptedMessage encrypted,
            SecureSessionManager sourceSession = null, string expectedSessionId = null)
        {
            try
            {
                lock (_encryptionLock)
                {
                    // Same gate as input and clipboard. The decrypted chunk goes to
                    // OnFileChunkReceived without a session id.
                    if (_currentSessionId == null ||
                        expectedSessionId != null && (_currentSessionId != expectedSessionId ||
                                                      !ReferenceEquals(_secureSession, sourceSession)))
                    {
                        return;
                    }
                    var chunk = (sourceSession ?? _secureSession)?.DecryptMessage<FileChunk>(encrypted);
                    if (chunk != null)
                    {
                        OnFileChunkReceived?.Invoke(chunk);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error decrypting file chunk: " + ex.Message);
            }
        }

        // [<summary>
        // SecureSessionManager.OnStateChanged — the drain point for encrypted messages
        // that arrived before the key exchange. The lock guards against a concurrent
        // cleanup clearing the queue and nulling _secureSession while draining.
        // </summary>]
        private void OnSecureSessionStateChanged(string sessionId, SecureSessionManager sourceSession, EncryptionState state)
        {
            // Only the transition to Established drains buffers. Other states are ignored.
            if (state != EncryptionState.Established) return;
            List<EncryptedMessage> drain = new();
            ClipboardData heldClipboard = null;
            lock (_encryptionLock)
            {
                // A state change from a manager that is no longer current is ignored, so stale
                // buffers are never decrypted with a newer session.
                if (!ReferenceEquals(_secureSession, sourceSession) ||
                    _currentSessionId != sessionId) return;
                EverSecure = true;
                // The queue and the held clipboard are taken under the lock, then dispatched
                // outside it. Each dispatch takes the lock again and checks the session once more.
                while (_pendingEncryptedMessages.TryDequeue(out var encrypted))
                    drain.Add(encrypted);
                heldClipboard = _clipboardHold.Take();
            }
            foreach (var encrypted in drain)
            {
                // The Type string selects the payload type for decryption. A buffered message
                // whose Type is, for example, "AudioFrame" falls to the default branch and is
                // dropped.
                switch (encrypted.Type)
                {
                    case "ClipboardData":
                        DecryptAndDispatchClipboard(encrypted, sourceSession, sessionId);
                        break;
                    case "InputCommand":
                        DecryptAndDispatchInput(encrypted, sourceSession, sessionId);
                        break;
                    case "FileChunk":
                        DecryptAndDispatchFileChunk(encrypted, sourceSession, sessionId);
                        break;
                    default:
                        // Unknown type — drop.
                        Console.WriteLine("[SignalR] Pending encrypted message with unknown type " + encrypted.Type + "; dropping");
                        break;
                }
            }
            // The newest held clipboard item is sent now that encryption is available, without
            // awaiting it.
            if (heldClipboard is not null)
                _ = SendClipboardEncryptedAsync(sessionId, heldClipboard);
        }

        // [<summary>Send encrypted frame to server (when E2E is active)</summary>]
        public async Task<bool> SendEncryptedFrameAsync(string sessionId, byte[] frameData,
            int width, int height, VideoCodec codec, bool isKeyFrame, long frameNumber = 0)
        {
            // Returns false whenever nothing was handed to the hub: no connection, inactive
            // session, rejected size, plaintext disallowed, or a send error.
            var connection = _connection;
            if (connection is null || connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return false;
            }
            if (frameData is null || !RelayFramePolicy.IsPayloadSizeAllowed(frameData.Length))
            {
                Console.WriteLine($"Dropped invalid encrypted relay frame ({frameData?.Length ?? 0} bytes; maximum 3670016)");
                return false;
            }
            EncryptedFrame encrypted = null;
            bool isPlaintext;
            lock (_encryptionLock)
            {
                // Match the ActivateSession lifecycle lock so a session swap
                // cannot encrypt with one controller's key and route it to
                // another actor after the outer connection check above.
                if (_currentSessionId != sessionId || _secureSession is null)
                    return false;
                // Without a secure session, the frame goes out as plaintext unless
                // RequireEncryption forbids it, in which case it is dropped.
                isPlaintext = !_secureSession.IsSecure;
                if (isPlaintext && RequireEncryption)
                    return false;
                if (!isPlaintext)
                    encrypted = _secureSession.CreateEncryptedFrame(
                        frameData, width, height, (int)codec, isKeyFrame, frameNumber);
            }
            try
            {
                if (isPlaintext)
                {
                    // SendFrameAsync rechecks the connection and session, applies the SendFrameEx
                    // fallback and handles its own send errors, so this path returns true once
                    // that call completes.
                    await SendFrameAsync(sessionId, frameData, width, height, codec, isKeyFrame);
                }
                else
                {
                    await _connection.InvokeAsync("SendEncryptedFrame", sessionId, encrypted);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending encrypted frame: {ex.Message}");
                return false;
            }
        }

        // [<summary>Send cursor position to server</summary>]
        public async Task SendCursorPositionAsync(string sessionId, int x, int y, int hotspotX, int hotspotY, long shapeHash, bool visible)
        {
            // Cursor updates use SendAsync, which does not wait for a hub result. Send errors are
            // discarded.
            if (_connection == null || _connection.State != HubConnectionState.Connected || !IsCurrentSession(sessionId))
                return;

            try
            {
                await _connection.SendAsync("SendCursorPosition", sessionId, x, y, hotspotX, hotspotY, shapeHash, visible);
            }
            catch { }
        }

        // [<summary>Send cursor shape to server</summary>]
        public async Task SendCursorShapeAsync(string sessionId, long shapeHash, int width, int height, byte[] bgraData)
        {
            // A null or empty shape buffer is not sent.
            if (_connection == null || _connection.State != HubConnectionState.Connected || !IsCurrentSession(sessionId) || bgraData == null || bgraData.Length == 0)
                return;

            try
            {
                await _connection.SendAsync("SendCursorShape", sessionId, shapeHash, width, height, bgraData);
            }
            catch { }
        }

        // [<summary>Clean up encryption state, optionally only for the given session</summary>]
        private void CleanupEncryption(string expectedSessionId = null)
        {
            lock (_encryptionLock)
            {
                // A null id clears unconditionally. A given id clears only when it matches the
                // active session.
                if (expectedSessionId != null && _currentSessionId != expectedSessionId) return;
                CleanupEncryptionUnderLock();
            }
        }
        private bool IsCurrentSession(string sessionId)
        {
            // Outbound senders use this to skip anything addressed to a session other than the
            // active one.
            lock (_encryptionLock) return _currentSessionId == sessionId;
        }
        // Caller MUST hold _encryptionLock. Dispose/clear only locally owned state.
        private void CleanupEncryptionUnderLock()
        {
            // Disposes the manager. Its subscriptions made in ActivateSession are not removed
            // here, but they compare against the now-null fields and do nothing.
            _secureSession?.Dispose();
            _secureSession = null;
            _currentSessionId = null;
            // The queue is emptied so messages encrypted for the old session are never decrypted
            // with a later one.
            while (_pendingEncryptedMessages.TryDequeue(out _)) { }
            _pendingKeyExchange = null;
            _clipboardHold.Clear();
            EverSecure = false;
        }

        // [<summary>Notify server that the display monitor changed</summary>]
        public async Task NotifyMonitorChangedAsync(string sessionId, int monitorIndex, int width, int height)
        {
            // Like most senders here, it skips when disconnected or for an inactive session and
            // logs send errors instead of throwing.
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("NotifyMonitorChanged", sessionId, monitorIndex, width, height);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error notifying monitor change: {ex.Message}");
            }
        }

        // [<summary>Send system state (monitors, CPU, GPU, memory) to server</summary>]
        public async Task SendSystemStateAsync(string sessionId, SystemState state)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendSystemState", sessionId, state);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SignalR] Failed to send system state: {ex.Message}");
            }
        }

        // [<summary>Send file transfer response to server</summary>]
        public async Task SendFileTransferResponseAsync(string sessionId, FileTransferResponse response)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendFileTransferResponse", sessionId, response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending file transfer response: {ex.Message}");
            }
        }

        // [<summary>Send file chunk to server (encrypted when E2E active)</summary>]
        public async Task SendFileChunkAsync(string sessionId, FileChunk chunk, bool encryptedOnly = false)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            // Snapshot under the lock, then transmit without holding it.
            EncryptedMessage encrypted = null;
            bool plaintext;
            lock (_encryptionLock)
            {
                // Rechecks under the lock, since the session may have changed after the unlocked
                // IsCurrentSession test above.
                if (_currentSessionId != sessionId) return;
                // Plaintext is chosen when there is no session manager or it is not secure.
                plaintext = _secureSession?.IsSecure != true;
                // This throw sits outside the try block, so it reaches the caller. It is the only
                // sender here that raises an error when encryption is missing.
                if (encryptedOnly && plaintext) throw new InvalidOperationException(
                    $"File chunk {chunk.ChunkIndex} blocked: E2E required but secure session not established (mid-transfer loss)");
                if (!plaintext)
                {
                    // FileChunkAadGate chooses between the dedicated file-chunk encryption and the
                    // generic message encryption labelled "FileChunk".
                    encrypted = FileChunkAadGate.IsEnabled
                        ? _secureSession.EncryptFileChunkMessage(chunk)
                        : _secureSession.EncryptMessage("FileChunk", chunk);
                }
            }

            try
            {
                if (plaintext)
                    await _connection.InvokeAsync("SendFileChunk", sessionId, chunk);
                else
                    await _connection.InvokeAsync("SendEncryptedFileChunk", sessionId, encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending file chunk: {ex.Message}");
            }
        }

        // [<summary>Send file transfer progress to server</summary>]
        public async Task SendFileTransferProgressAsync(string sessionId, FileTransferProgress progress)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendFileTransferProgress", sessionId, progress);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending file transfer progress: {ex.Message}");
            }
        }

        // [<summary>Send file transfer complete to server</summary>]
        public async Task SendFileTransferCompleteAsync(string sessionId, FileTransferComplete complete)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendFileTransferComplete", sessionId, complete);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending file transfer complete: {ex.Message}");
            }
        }

        // [<summary>Send browse directory response to server</summary>]
        public async Task SendBrowseDirectoryResponseAsync(string sessionId, BrowseDirectoryResponse response)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendBrowseDirectoryResponse", sessionId, response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending browse directory response: {ex.Message}");
            }
        }

        // [<summary>Send audio frame to server (encrypted when E2E active)</summary>]
        public async Task SendAudioFrameAsync(string sessionId, AudioFrame frame, bool encryptedOnly = false)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            EncryptedMessage encrypted = null;
            bool plaintext = false;
            lock (_encryptionLock)
            {
                if (_currentSessionId != sessionId) return;
                // An explicit encryptedOnly request counts like RequireEncryption. A Hold decision
                // drops this frame, because audio has no hold buffer.
                var mode = E2ESendPolicy.DecideAudio(
                    RequireEncryption || encryptedOnly,
                    _secureSession?.IsSecure ?? false,
                    _secureSession?.IsBlockedPendingPeerApproval ?? false);
                if (mode == E2ESendMode.Hold) return;
                // The caller's frame object is stamped with the session id before it is sent or
                // encrypted.
                frame.SessionId = sessionId;
                plaintext = mode == E2ESendMode.Plaintext;
                if (!plaintext)
                    encrypted = _secureSession.EncryptMessage("AudioFrame", frame);
            }

            try
            {
                if (plaintext)
                    await _connection.InvokeAsync("SendAudioFrame", sessionId, frame);
                else
                    await _connection.InvokeAsync("SendEncryptedAudioFrame", sessionId, encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending audio frame: {ex.Message}");
            }
        }

        // [<summary>Send audio device list to server</summary>]
        public async Task SendAudioDeviceListAsync(string sessionId, AudioDeviceListResponse response)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendAudioDeviceList", sessionId, response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending audio device list: {ex.Message}");
            }
        }

        // [<summary>Send clipboard data to server</summary>]
        public async Task SendClipboardDataAsync(string sessionId, ClipboardData data, long elapsedSinceStreamStartMs = 0)
        {
            // No IsCurrentSession check here: the session test happens under the lock below so it
            // can log the ignored id.
            if (_connection == null || _connection.State != HubConnectionState.Connected)
            {
                return;
            }

            EncryptedMessage encrypted = null;
            E2ESendMode mode;
            lock (_encryptionLock)
            {
                if (_currentSessionId != sessionId) { Console.WriteLine("Ignoring clipboard data for inactive session " + sessionId); return; }
                // E2ESendPolicy.Decide chooses plaintext, encrypted or hold from the encryption
                // requirement, session security, time since the stream started, the strict
                // fallback flag and the pending-approval flag.
                mode = E2ESendPolicy.Decide(RequireEncryption, _secureSession?.IsSecure ?? false, elapsedSinceStreamStartMs, 5000, StrictNoPlaintextFallback, _secureSession?.IsBlockedPendingPeerApproval ?? false);
                // A held item replaces any earlier one. It is sent encrypted once the session
                // becomes established.
                if (mode == E2ESendMode.Hold) { _clipboardHold.Hold(data); return; }
                if (mode == E2ESendMode.Encrypted)
                    encrypted = _secureSession.EncryptMessage("ClipboardData", data);
                else
                    _clipboardHold.Clear();    // plaintext for THIS item supersedes any older held one
            }

            try
            {
                if (mode == E2ESendMode.Encrypted)
                    await _connection.InvokeAsync("SendEncryptedClipboardData", sessionId, encrypted);
                else
                    await _connection.InvokeAsync("SendClipboardData", sessionId, data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending clipboard data: {ex.Message}");
            }
        }
        // [<summary>Send pending clipboard data as encrypted after E2E is activated</summary>]
        private async Task SendClipboardEncryptedAsync(string sessionId, ClipboardData data)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected)
                return;

            try
            {
                EncryptedMessage encrypted;
                lock (_encryptionLock)
                {
                    // The held item is dropped if the session changed or lost security before this
                    // runs.
                    if (_currentSessionId != sessionId || _secureSession?.IsSecure != true) return;
                    encrypted = _secureSession.EncryptMessage("ClipboardData", data);
                }
                await _connection.InvokeAsync("SendEncryptedClipboardData", sessionId, encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending encrypted clipboard data: {ex.Message}");
            }
        }

        // [<summary>Send chat message to server</summary>]
        public async Task SendChatMessageAsync(string sessionId, ChatMessage message)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected ||
                !IsCurrentSession(sessionId))
            {
                return;
            }

            try
            {
                await _connection.InvokeAsync("SendChatMessage", sessionId, message);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending chat message: {ex.Message}");
            }
        }

        // [<summary>Send remote command result back to server</summary>]
        public async Task SendCommandResultAsync(string commandId, string stdout, string stderr, int exitCode, int durationMs)
        {
            // Command results are not tied to a session, so only the connection state is checked.
            if (_connection == null || _connection.State != HubConnectionState.Connected)
                return;

            try
            {
                await _connection.InvokeAsync("ReceiveCommandResult", commandId, stdout, stderr, exitCode, durationMs);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending command result for {commandId}: {ex.Message}");
            }
        }

        // [<summary>Force a reconnection by disposing and reconnecting (for registration error recovery)</summary>]
        public async Task ForceReconnectAsync()
        {
            // Does nothing until ConnectAsync has run at least once. Otherwise it runs a full
            // ConnectAsync with the last known agent info.
            var agentInfo = _lastAgentInfo;
            if (agentInfo == null)
            {
                return;
            }

            await ConnectAsync(agentInfo);
        }

        public async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            // Same lock discipline as ConnectAsync, with the wait placed before the try block.
            await _connectionLifecycleLock.WaitAsync(cancellationToken);
            try
            {
                await DisconnectCoreAsync(cancellationToken);
            }
            finally
            {
                _connectionLifecycleLock.Release();
            }
        }

        private async Task DisconnectIfCurrentAsync(HubConnection expectedConnection)
        {
            // No cancellation token is used, so teardown after a failed re-registration cannot be
            // cancelled halfway.
            await _connectionLifecycleLock.WaitAsync();
            try
            {
                // The connection may have been replaced while this call waited for the lock. In
                // that case the newer connection is left alone.
                if (ReferenceEquals(_connection, expectedConnection))
                {
                    await DisconnectCoreAsync(CancellationToken.None);
                }
            }
            finally
            {
                _connectionLifecycleLock.Release();
            }
        }

        private async Task DisconnectCoreAsync(CancellationToken cancellationToken)
        {
            // Registration and encryption state are cleared first, then the connection is detached
            // atomically so concurrent senders see null. Stop and dispose errors are swallowed, so
            // teardown always completes.
            Volatile.Write(ref _registrationState, RegistrationStateNone);
            CleanupEncryption();
            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection == null) return;
            try { await connection.StopAsync(cancellationToken); } catch { }
            try { await connection.DisposeAsync(); } catch { }
        }

        /// <summary>
        /// Clears encryption, disconnects under the lifecycle lock, then disposes the device
        /// identity and the semaphore. After this, any connect or disconnect call fails because the
        /// semaphore is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            CleanupEncryption();
            await DisconnectAsync();
            _deviceIdentity.Dispose();
            _connectionLifecycleLock.Dispose();
        }
    }
}
