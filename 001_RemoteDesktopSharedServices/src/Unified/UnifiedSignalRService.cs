using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Utils;
using RemoteDesktop.Shared.Video;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace RemoteDesktop.Shared.Services.Unified
{
    /// <summary>
    /// Unified SignalR service that handles both Agent (hosting) and Client (viewing) modes.
    /// Connects to a single hub/session for both functions simultaneously.
    /// Supports End-to-End Encryption (E2EE).
    /// </summary>
    public partial class UnifiedSignalRService : IAsyncDisposable
    {
        // HubConnection is non-readonly and nulled on explicit DisconnectAsync() so
        // that IsConnected returns false and StartRetryReconnectLoop can restart cleanly.
        private HubConnection? _connection;
        private readonly string _serverUrl;
        private readonly bool _allowSelfSigned;
        private readonly bool _enableP2P;
        
        /// <summary>
        /// Returns true only when the agent's active session has renewed authorization from the controller.
        /// Agent inputs and media streams fail closed unless this session grant is present and unexpired.
        /// </summary>
        private bool AgentPolicyAllows(SessionCapability capability)
        {
            // Reads the field once so every check below applies to the same policy instance, even
            // if another thread replaces it.
            var policy = _agentSessionPolicy;
            // Every condition must hold: the policy must belong to the current agent session, be
            // version 1, carry a positive lease generation, be unexpired in UTC, have a valid
            // digest and grant this capability. A missing policy denies.
            return policy != null
                && policy.SessionId == _agentSessionId
                && policy.Version == SessionPolicy.CurrentVersion
                && policy.AgentLeaseGeneration > 0
                && policy.ExpiresAtUtc > DateTime.UtcNow
                && policy.HasValidDigest()
                && policy.Allows(capability);
        }

        /// <summary>
        /// Whether this service is operating in Agent mode (this machine can share its screen).
        /// </summary>
        public bool IsAgentEnabled { get; private set; }
        
        /// <summary>
        /// Whether this service is operating in Client mode (viewing a remote agent).
        /// </summary>
        public bool IsClientSessionActive { get; private set; }
        /// <summary>
        /// Returns the current agent session id (for hub filtering by the worker).
        /// </summary>
        public string? ActiveAgentSessionId => _agentSessionId;
        /// <summary>
        /// Returns the current client session id (for hub filtering by the controller UI).
        /// </summary>
        public string? ActiveClientSessionId => _clientSessionId;

        // Agent-side callbacks
        public event Func<string, string, SessionPolicy, Task>? OnStartStreamingRequested;
        public event Func<string, Task>? OnStopStreamingRequested;
        /// <summary>
        /// Mandatory, bounded on-console approval for a viewer request. The handler
        /// must resolve <see cref="ConnectionApprovalRequest.DecisionTask"/> with
        /// <see langword="true"/> only on an explicit native operator Accept. Timeout,
        /// host shutdown, or any exception denies before session identity is committed.
        /// </summary>
        public event Func<ConnectionApprovalRequest, Task>? OnConnectionApprovalRequested;
        public event Action<InputCommand>? OnInputReceived;
        public event Func<string, int, Task>? OnMonitorSwitchRequested;  // (sessionId, monitorIndex)
        public event Action<string>? OnQualityPresetChanged;  // quality preset name
        public event Action<bool>? OnScreenBlankingChanged;  // blanking enabled
        public event Action<int>? OnBandwidthCapChanged;  // max FPS cap
        public event Func<string, FileTransferRequest, Task>? OnFileTransferRequestReceived;  // File transfer request (agent side)
        public event Func<string, BrowseDirectoryRequest, Task>? OnBrowseDirectoryRequestReceived;  // Browse directory request (agent side)
        public event Func<string, Task>? OnAudioDeviceRequestReceived;  // Audio device list request (agent side)
        public event Action<AudioStreamSettings>? OnAudioSettingsReceived;  // Audio settings from client (agent side)
        
        // Clipboard events
        public event Action<ClipboardData>? OnClipboardDataReceivedAsAgent;  // Clipboard data (agent receives from client to paste)
        public event Action<ClipboardSyncSettings>? OnClipboardSettingsReceivedAsAgent;  // Clipboard settings from client

        // Client-side callbacks
        public event Action<List<AgentInfo>>? OnAgentListUpdated;
        public event Action<byte[], int, int>? OnFrameReceived;  // Legacy: data, width, height (assumes JPEG)
        public event Action<byte[], int, int, VideoCodec, bool>? OnFrameReceivedEx;  // Extended: data, width, height, codec, isKeyFrame
        public event Action<SessionInfo>? OnClientSessionStarted;
        public event Action<string, string>? OnSessionEnded;
        public event Action<string>? OnError;
        public event Action<string, int, int, int>? OnMonitorChanged;  // (sessionId, monitorIndex, width, height)
        public event Action<AudioFrame>? OnAudioFrameReceived;  // Audio data (client side)
        public event Action<AudioDeviceListResponse>? OnAudioDeviceListReceived;  // Audio devices list (client side)
        public event Action<ClipboardData>? OnClipboardDataReceivedAsClient;  // Clipboard data from agent
        public event Action<string, FileTransferResponse>? OnFileTransferResponse;  // (sessionId, response)
        public event Action<FileChunk>? OnFileChunkReceived;  // File chunk (for sending)
        public event Action<FileTransferProgress>? OnFileTransferProgress;  // Transfer progress
        public event Action<FileTransferComplete>? OnFileTransferComplete;  // Transfer complete
        public event Action<BrowseDirectoryResponse>? OnBrowseDirectoryResponse;  // Browse directory response
        public event Action<string, int>? OnSystemStateChanged;  // (state, seconds) - Windows power state
        public event Action<string>? OnConnectionStateChanged;
        /// <summary>
        /// Fires whenever the encryption state of the outbound (agent) channel changes.
        /// UI/auto-share logic must gate on <c>state == Secure</c> before treating a
        /// connection as protected. See <see cref="EncryptionState"/>.
        /// </summary>
        public event Action<EncryptionState>? OnAgentEncryptionStateChanged;
        /// <summary>
        /// Fires whenever the encryption state of the inbound (client) channel changes.
        /// </summary>
        public event Action<EncryptionState>? OnClientEncryptionStateChanged;

        /// <summary>
        /// External SAS verifier. Wire this from the host application's UI layer so an
        /// out-of-band confirmation step can run. If null AND
        /// <see cref="Security.SecurityPolicy.RequireUserConsentOnPeerVerification"/> is
        /// set, peer verification will demote the session to
        /// <see cref="EncryptionState.AuthenticationFailed"/>.
        /// </summary>
        public event Func<PeerVerificationRequest, Task<bool>>? OnPeerVerificationRequired;
        // ─── Events raised by the Security Baseline ────────────────

        /// <summary>
        /// Fires after the agent finishes credential registration. The callback
        /// receives the <see cref="AgentRegistrationResult"/> that was returned by
        /// the relay. UI uses this to update the "your agent ID / PIN" badge.
        /// </summary>
        public event Action<AgentRegistrationResult>? OnSecureRegistrationComplete;

        /// <summary>
        /// Fires after a successful <c>RotateCredentials</c> call. The supplied PIN is
        /// the *new* PIN; UI should replace any cached copy.
        /// </summary>
        public event Action<string>? OnPasswordRotated;
        /// <summary>
        /// A connection that was never built or has been cleared reports false, and so do the
        /// Reconnecting and Connecting states.
        /// </summary>
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;
        /// <summary>
        /// Whether this client currently holds a usable viewer warrant. Background
        /// auto-connect to a stored agent requires this and falls back to
        /// confirmation-required discovery when empty.
        /// </summary>
        public bool HasViewerToken => !string.IsNullOrEmpty(_accessToken);
        public string? ConnectionId => _connection?.ConnectionId;
        
        /// <summary>
        /// Returns true if the agent session is encrypted with E2EE.
        /// </summary>
        public bool IsAgentEncrypted => _agentSecureSession?.IsSecure ?? false;
        
        /// <summary>
        /// Returns true if the client session is encrypted with E2EE.
        /// </summary>
        public bool IsClientEncrypted => _clientSecureSession?.IsSecure ?? false;
        
        /// <summary>
        /// Returns the encryption state for the outbound (agent) channel including
        /// transitional states (KeyExchange in progress). UI/auto-share logic must
        /// gate on <see cref="EncryptionState.Secure"/> before treating a connection
        /// as protected.
        /// </summary>
        public EncryptionState AgentEncryptionState => _agentSecureSession?.State ?? EncryptionState.Uninitialized;

        /// <summary>
        /// Returns the encryption state for the inbound (client) channel.
        /// </summary>
        public EncryptionState ClientEncryptionState => _clientSecureSession?.State ?? EncryptionState.Uninitialized;
        
        /// <summary>
        /// Exposes the underlying HubConnection for Agent / Client toggling.
        /// </summary>
        public HubConnection? HubConnection => _connection;

        /// <summary>
        /// Removes one peer identity after an intentional out-of-band replacement and
        /// persists the trust map. Controllers are pruned according to their explicit identity policy.
        /// </summary>
        public bool ForgetTrustedAgentIdentity(string persistentAgentId)
        {
            // The trust map cannot change while a viewer session is live, so that session's peer
            // cannot be unpinned mid-session.
            if (!string.IsNullOrEmpty(_clientSessionId))
                throw new InvalidOperationException("End the active client session before changing trusted identities.");
            return _trustedPeerIdentityStore.Forget(persistentAgentId);
        }

        /// <summary>
        /// Last-resort replacement for a corrupted or incompatible trust map. Caller
        /// must obtain explicit user confirmation; automatic/background flows cannot call this.
        /// </summary>
        public bool ResetTrustedAgentIdentitiesAfterExplicitUserConfirmation()
        {
            return _trustedPeerIdentityStore.ResetStoreAfterExplicitUserConfirmation();
        }

        /// <summary>
        /// Native WebRTC service for direct P2P connections.
        /// </summary>
        public RemoteDesktop.Shared.Services.Unified.WebRTCUnifiedService WebRTC { get; private set; }
        private readonly SessionSequenceGuard _clientAudioReceiveSequence = new();
        private readonly object _encryptionLock = new();
        // Serializes retry-loop reads/writes of _retryCts and _retryTask so concurrent OnClosed firings
        // can't observe each other's mid-update state.
        private readonly object _retryLoopLock = new();
        // Serializes Dispose / DisconnectAsync / ConnectAsync-start sequences against a concurrent Dispose.
        private readonly SemaphoreSlim _connectionLifecycleGate = new(1, 1);
        private readonly object _agentRegistrationRecoveryLock = new();
        private readonly SemaphoreSlim _agentModeTransitionGate = new(1, 1);
        /// <summary>
        /// Non-recursive lifecycle mutex for every operation that can install or replace the
        /// session hub identity. Exactly one path may sign on and register at a time;
        /// initial registration, JWT renewal, reconnect and heartbeat recovery all wait here.
        /// </summary>
        private readonly SemaphoreSlim _agentRegistrationGate = new(1, 1);
        // Writer lock ensures a concurrent OnClosed StartRetryReconnectLoop can't read a half-assigned
        // _retryCts / _retryTask pair.
        private CancellationTokenSource? _retryCts;
        private Task? _retryTask;
        private Task? _agentRegistrationRecoveryTask;
        /// <summary>
        /// Per-mode CTS. Cancelled when the operator toggles agent mode OFF and when the
        /// service disconnects or is disposed. The agent's background loops observe this
        /// token and exit promptly on cancel, freeing the SignalR hub connection.
        /// </summary>
        private CancellationTokenSource? _agentModeCts;
        private bool _isDisposed;
        /// <summary>
        /// Deferred plaintext used when receive-before-send is permitted only while outbound
        /// cryptographic state is still Uninitialized. Once KeyExchange or Secure is reached,
        /// <see cref="EncryptedMessage"/> payloads are never interpreted as plaintext.
        /// </summary>
        private readonly ConcurrentQueue<EncryptedMessage> _pendingAgentEncryptedMessages = new();
        private readonly ConcurrentQueue<EncryptedMessage> _pendingClientEncryptedMessages = new();
        /// <summary>
        /// The encrypted queues above hold messages that arrive before the outbound state reaches
        /// KeyExchange; this lock keeps a drain from running twice at once.
        /// </summary>
        private readonly object _drainLock = new();

        /// <summary>Bound on the client pre-secure input queue.</summary>
        private const int MaxPendingPerQueue = 256;
        /// <summary>
        /// Maximum bounded attempts when the service creates its own initial client
        /// connection. Callers that already own a HubConnection (for example, the
        /// UI-built worker path) perform a single join because that owner is
        /// responsible for constructing the connection during startup.
        /// </summary>
        public const int MaxInitialConnectAttempts = 6;
        /// <summary>
        /// Number of complete new-credential generations to try after the relay
        /// rejects an agent ID as already-in-use. Fresh registration remains mandatory
        /// after each collision because the prior ID may have been claimed concurrently.
        /// </summary>
        private const int MaxIdCollisionRetries = 3;
        /// <summary>Upper bound for an advertised registration retry delay.</summary>
        private const int MaxRegistrationRetryAfterMs = 15 * 60 * 1000;
        // Pending input/clipboard holds.
        private readonly PendingInputQueue<InputCommand> _clientPendingInput = new(maxCount: MaxPendingPerQueue);
        private readonly LatestOnlyHold<ClipboardData> _agentClipboardHold = new();
        private readonly LatestOnlyHold<ClipboardData> _clientClipboardHold = new();
        
        // Secure session for E2EE (one per direction)
        private SecureSessionManager? _agentSecureSession;
        private SecureSessionManager? _clientSecureSession;
        /// <summary>
        /// Local Ed25519 account-recovery key. It survives agent and viewer restarts; the
        /// relay-assigned agent or client identifier remains ephemeral per server process.
        /// </summary>
        private readonly DeviceIdentity _deviceIdentity;
        private readonly WindowsTrustedPeerIdentityStore _trustedPeerIdentityStore;
        private readonly TrustedControllerIdentityStore _trustedControllerIdentityStore;
        private readonly bool _requireAuthenticatedKeyExchange;
        
        // Session tracking
        private string? _agentSessionId;
        private SessionPolicy? _agentSessionPolicy;
        private string? _clientSessionId;
        private PendingViewerApproval? _pendingViewerApproval;
        // Set true once we have ever observed agent OR client E2EE Secure on this
        // instance. We treat it as a connection watermark: any transient
        // disconnect demotes to KeyExchange instead of Uninitialized, preventing
        // UI flicker ("Secure" -> "Not Encrypted" blink).
        private bool _agentEverSecure;
        private bool _clientEverSecure;
        // Track actual agent info for re-registration after reconnect
        private AgentInfo? _registeredAgentInfo;
        
        // Agent Secret token for server validation (v1.2.9 security fix)
        private string? _agentSecret;
        
        // Logging for debug
        private static StreamWriter? _logWriter;

        // JWT access token for SignalR authentication (used for initial connect + reconnects/renewals)
        private string? _accessToken;

#pragma warning disable CS0169, CS0108, CS0067
        private long _clientStreamStartTicks;
        private long _agentStreamStartTicks;
#pragma warning restore CS0169, CS0108, CS0067
        
        /// <summary>
        /// Sets the agent secret token that will be sent with all registration requests.
        /// This must match the AgentSecret configured on the server.
        /// </summary>
        public void SetAgentSecret(string? secret)
        {
            _agentSecret = secret;
        }

        private static readonly object _logLock = new object();

        public UnifiedSignalRService(
            string serverUrl,
            bool allowSelfSigned = false,
            bool enableP2P = false,
            bool requireAuthenticatedKeyExchange = true)
        {
            _serverUrl = serverUrl;
            _enableP2P = enableP2P;
            _requireAuthenticatedKeyExchange = requireAuthenticatedKeyExchange;
            _deviceIdentity = new WindowsDeviceIdentityStore().LoadOrCreate();
            _trustedPeerIdentityStore = new WindowsTrustedPeerIdentityStore();
            // Authorization material is independent from E2EE key pinning and remains available in fail-closed mode.
            _trustedControllerIdentityStore = new TrustedControllerIdentityStore();
            // Per CLAUDE-SECURITY.md: allowSelfSigned is ignored in Release builds unless
            // QUATELOR_ALLOW_SELF_SIGNED=I_UNDERSTAND_THE_RISK is set. The constructor parameter
            // defaults to false; callers that pass true in Release are denied here.
            string? envFlag = Environment.GetEnvironmentVariable("QUATELOR_ALLOW_SELF_SIGNED");
            // isReleaseBuild is always passed as true, so the environment-variable override is
            // always needed for self-signed acceptance to take effect.
            _allowSelfSigned = SelfSignedPolicy.Resolve(requestedAllowSelfSigned: allowSelfSigned, isReleaseBuild: true, envFlagValue: envFlag);
            // Warns when the caller asked for self-signed acceptance but policy refused it, so the
            // silent downgrade to strict TLS is visible in the log.
            if (allowSelfSigned && !_allowSelfSigned)
            {
                Log("[SECURITY] AllowSelfSignedCertificates=true in settings was IGNORED — Release builds require QUATELOR_ALLOW_SELF_SIGNED=I_UNDERSTAND_THE_RISK env var. Strict TLS validation will be enforced.");
            }
            if (_allowSelfSigned)
            {
                Log("[SECURITY WARNING] Self-signed certificate acceptance is ENABLED. MITM resistance is collapsed for this connection — use only on trusted networks.");
            }
        }

        private static void Log(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [UnifiedSignalR] {message}";
            Console.WriteLine(line);
            // The writer is created lazily under a static lock; all instances share one log file
            // per process, named with the time of its first message.
            lock (_logLock)
            {
                if (_logWriter == null)
                {
                    // The log file is placed in the application base directory, so that directory
                    // must be writable or the first Log call throws.
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"unified_signalr_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                    _logWriter = new StreamWriter(logPath, append: true) { AutoFlush = true };
                    _logWriter.WriteLine($"=== Unified SignalR Log Started at {DateTime.Now} ===");
                }
                _logWriter.WriteLine(line);
            }
        }

        /// <summary>
        /// Builds a new HubConnection bound to the supplied JWT, wires callbacks, and starts
        /// the connection. Used both for first-time connect and for token-renewal restart.
        /// </summary>
        public async Task ConnectAsync(string? accessToken = null)
        {
            // Checked before _accessToken is overwritten, so a disposed instance keeps its
            // previous token.
            if (_isDisposed) throw new ObjectDisposedException(nameof(UnifiedSignalRService));

            // The token is stored before the join starts, so HasViewerToken reflects it even if
            // the join fails and throws.
            _accessToken = accessToken;

            var connection = BuildConnection(accessToken);
            WireConnectionEvents(connection);
            _ = await JoinConnectionWithBoundedRetriesAsync(connection,
                throwOnFailure: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Constructs a <see cref="WebRTCUnifiedService"/> for the viewer role and
        /// wires its P2P-frame path directly to <see cref="OnFrameReceivedEx"/>.
        /// </summary>
        private WebRTCUnifiedService CreateWebRtcService(HubConnection connection)
        {
            var rtc = new WebRTCUnifiedService(connection) { RequireEncryption = true };
            rtc.OnP2PFrameReceived += HandleP2PViewerFrame;
            return rtc;
        }

        /// <summary>Single forwarding pipe for any viewer-side frame regardless of transport.</summary>
        private void HandleP2PViewerFrame(byte[] data, int width, int height, VideoCodec codec, bool isKeyFrame, int frameNumber)
        {
            // Empty frames are dropped without an acknowledgement.
            if (data.Length == 0)
            {
                return;
            }
            // Frame numbers of zero or below are acknowledged as frame 0.
            int effectiveFrame = frameNumber > 0 ? frameNumber : 0;
            try
            {
                // The acknowledgement is in finally, so a throwing subscriber cannot stall frame
                // pacing on the sending side.
                OnFrameReceivedEx?.Invoke(data, width, height, codec, isKeyFrame);
            }
            finally
            {
                AckClientFrame(effectiveFrame);
            }
        }

        private HubConnection BuildConnection(string? accessToken)
        {
            var hubUrl = $"{_serverUrl}/remotedesktop";
            Log($"Connecting to {hubUrl}...");

            return new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // The token is captured at build time; renewing the token means building a
                        // new connection, as ConnectAsync does.
                        options.AccessTokenProvider = () => Task.FromResult(accessToken)!;
                    }
                    options.HttpMessageHandlerFactory = handler =>
                    {
                        if (handler is HttpClientHandler clientHandler)
                        {
                            clientHandler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                            {
                                // Only a fully clean chain is accepted by default; with
                                // self-signed allowed, only chain errors alone are excused, and a
                                // name mismatch or missing certificate is still rejected.
                                if (errors == System.Net.Security.SslPolicyErrors.None) return true;
                                if (_allowSelfSigned && errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                                {
                                    Log($"Accepting self-signed certificate (AllowSelfSigned=true): {cert?.Thumbprint}");
                                    return true;
                                }
                                Log($"Certificate validation failed: {errors}, Thumbprint: {cert?.Thumbprint}");
                                return false;
                            };
                        }
                        return handler;
                    };
                    // WebSocket transport validates separately from the HTTP handler, so it
                    // repeats the same rule; the two callbacks must be kept identical.
                    options.WebSocketConfiguration = socket =>
                    {
                        socket.RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                        {
                            if (errors == System.Net.Security.SslPolicyErrors.None) return true;
                            if (_allowSelfSigned && errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                            {
                                Log($"[WS] Accepting self-signed certificate (AllowSelfSigned=true): {(cert as X509Certificate2)?.Thumbprint}");
                                return true;
                            }
                            Log($"[WS] Certificate validation failed: {errors}, Thumbprint: {(cert as X509Certificate2)?.Thumbprint}");
                            return false;
                        };
                    };
                })
                .AddMessagePackProtocol(options =>
                {
                    // UntrustedData hardening of MessagePack limits the depth and hashing risks of
                    // payloads from the hub.
                    options.SerializerOptions = options.SerializerOptions.WithSecurity(MessagePack.MessagePackSecurity.UntrustedData);
                })
                .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) })
                .Build();
        }

        private void WireConnectionEvents(HubConnection connection)
        {
            // Wire up events via extracted module
            RegisterAllCallbacks(connection);

            // Handle connection state changes
            connection.Reconnecting += (error) =>
            {
                // Events from a connection that has since been replaced are ignored, so a stale
                // connection cannot end or re-register the current sessions.
                if (!ReferenceEquals(_connection, connection)) return Task.CompletedTask;
                Log($"Connection lost, reconnecting... {error?.Message}");
                // Sessions are invalidated as soon as reconnecting begins rather than on success,
                // because the relay assigns a new connection identity and old session state must
                // not carry over.
                InvalidateSessionsAfterTransportLoss();
                OnConnectionStateChanged?.Invoke("Reconnecting...");
                return Task.CompletedTask;
            };

            connection.Reconnected += (connectionId) =>
            {
                if (!ReferenceEquals(_connection, connection)) return Task.CompletedTask;
                Log($"Reconnected with ID: {connectionId}");
                OnConnectionStateChanged?.Invoke("Connected");
                
                // Re-register the agent after the transport recovers
                if (IsAgentEnabled && _registeredAgentInfo != null)
                {
                    // Recovery runs in the background so this handler returns at once and does not
                    // block SignalR's reconnect processing.
                    StartAgentRegistrationRecovery();
                }
                
                return Task.CompletedTask;
            };

            // HubConnection.Closed fires once when WithAutomaticReconnect has
            // exhausted its {0,2,5,10}-second retry schedule.
            connection.Closed += (error) =>
            {
                if (!ReferenceEquals(_connection, connection)) return Task.CompletedTask;
                Log($"Connection closed permanently (WithAutomaticReconnect exhausted): {error?.Message}");
                InvalidateSessionsAfterTransportLoss();
                OnConnectionStateChanged?.Invoke("Disconnected");
                
                // Extended retry: WithAutomaticReconnect exhausted after ~17s; keep
                // attempting reconnect in the background.
                if (!_isDisposed)
                {
                    // Disposal is checked here as well as inside the loop, so a close during
                    // Dispose does not arm another retry.
                    StartRetryReconnectLoop();
                }
                return Task.CompletedTask;
            };
        }
        /// <summary>
        /// Transport loss invalidates every live authorization even if SignalR
        /// automatic reconnect can recover a new connection identity later. Clearing the
        /// plaintext/encrypted gates prevents an attacker from replaying old session IDs
        /// or ciphertext inside that otherwise unauthenticated recovery window; both sides
        /// must perform fresh authenticated registration, join, policy and key exchange.
        /// </summary>
        private void InvalidateSessionsAfterTransportLoss()
        {
            // A pending viewer approval is cancelled even when no session exists, because approval
            // can still be waiting before a session id is committed.
            _pendingViewerApproval?.Cancel();
            string? agentSession = _agentSessionId;
            string? clientSession = _clientSessionId;
            // With no session on either side there is nothing to tear down or announce.
            if (agentSession is null && clientSession is null) return;
            // Encryption teardown and P2P cancellation are idempotent. Emit one disconnect
            // notification for the shared local/remote identifier when both sides observed it.
            CleanupAgentEncryption();
            CleanupClientEncryption();
            IsClientSessionActive = false;
            _ = WebRTC?.CleanupAgentP2PAsync();
            _ = WebRTC?.CleanupClientP2PAsync();
            NotifySessionEnded(agentSession, "Transport connection lost");
            // When agent and client share the same session id, the end notice is sent only once.
            if (!string.Equals(clientSession, agentSession, StringComparison.Ordinal))
                NotifySessionEnded(clientSession, "Transport connection lost");
        }

        /// <summary>
        /// Notifies every session-ended subscriber; a failing subscriber does not stop the others.
        /// </summary>
        private void NotifySessionEnded(string? sessionId, string reason)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            var handlers = OnSessionEnded;
            if (handlers == null) return;
            // Each subscriber is invoked separately so one throwing handler does not stop the
            // rest; this matters because cleanup listeners rely on this notice.
            foreach (Action<string, string> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(sessionId, reason);
                }
                catch (Exception ex)
                {
                    Log($"[SESSION] Session-ended subscriber failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Starts a background retry loop after SignalR's WithAutomaticReconnect has
        /// exhausted its schedule.
        /// Loop stops once the connection is re-established or the service is disposed.
        /// </summary>
        private void StartRetryReconnectLoop()
        {
            if (_isDisposed) return;
            CancellationToken ct;
            // Atomic swap of CTS + Task so a racing OnClosed firing can't observe a half-assigned pair.
            // Under the lock we confirm no live retry mission is in flight; only then arm a new one. Without
            // this guard, two consecutive WithAutomaticReconnect-exhausted firings would spawn two parallel
            // missions racing each other for `_connection.StartAsync` and `RegisterWithServerAsync`.
            lock (_retryLoopLock)
            {
                // A null or cancelled _retryCts means no retry mission is armed (disconnect or
                // disposal is underway), so no loop starts.
                if (_isDisposed || _retryCts == null || _retryCts.IsCancellationRequested) return;
                // At most one retry loop runs at a time; a second exhausted-reconnect firing
                // returns while the first is still running.
                if (_retryTask is { IsCompleted: false }) return;
                // The CTS can be disposed between the check and this read; ObjectDisposedException
                // is treated the same as a cancelled loop.
                try { ct = _retryCts.Token; }
                catch (ObjectDisposedException) { return; }
                _retryTask = Task.Run(() => RetryReconnectLoopAsync(ct));
            }
        }

        private async Task RetryReconnectLoopAsync(CancellationToken ct)
        {
            // The cap limits unattended retry to roughly the interval sum; 20 attempts with delays
            // near 30 seconds gives about 10 minutes.
            const int maxAttempts = 20; // ~10 minutes total with 30s intervals
            int attempts = 0;
            try
            {
                // The loop ends on cancellation, disposal, reaching the attempt cap, or success.
                while (!ct.IsCancellationRequested && !_isDisposed && attempts < maxAttempts)
                {
                    // Delay comes from the shared register-retry table plus a fixed 10 seconds;
                    // once attempts passes the table's end, its last entry is reused, so later
                    // waits stay flat instead of growing.
                    var delay = SignalRTimeoutPolicy.RegisterRetry[Math.Min(attempts, SignalRTimeoutPolicy.RegisterRetry.Length - 1)] + TimeSpan.FromSeconds(10);
                    attempts++;
                    Log($"[RETRY] Waiting {delay.TotalSeconds:F0}s before reconnect attempt {attempts}/{maxAttempts}...");
                    await Task.Delay(delay, ct).ConfigureAwait(false);

                    if (ct.IsCancellationRequested || _isDisposed) break;
                    // Quits when the connection was cleared by an explicit disconnect, or when
                    // something else has already reconnected it.
                    if (_connection == null || IsConnected) break;

                    Log($"[RETRY] Attempting reconnect #{attempts}...");
                    try
                    {
                        // SignalR's own WithAutomaticReconnect peer-level wait is {0,2,5,10}
                        // seconds. Adding a response timeout makes two bounded
                        // layers add up to exactly 300 seconds: a total budget.
                        var connectTask = _connection.StartAsync(ct);
                        // Races StartAsync against a per-attempt budget, so a handshake that never
                        // completes cannot stall the loop; the delay shares the loop token, so
                        // cancellation ends both waits.
                        var completed = await Task.WhenAny(connectTask, Task.Delay(SignalRTimeoutPolicy.RegisteredAttemptBudget, ct)).ConfigureAwait(false);

                        // On timeout the connection is stopped before the next attempt, because a
                        // fresh StartAsync is only valid once the previous start has been torn
                        // down.
                        if (completed != connectTask)
                        {
                            Log($"[RETRY] Attempt {attempts}: Total timed out after {SignalRTimeoutPolicy.RegisteredAttemptBudget.TotalSeconds:F0}s (transport timeout was {SignalRTimeoutPolicy.TransportResponse.TotalSeconds:F0}s)");
                            try { await _connection.StopAsync(ct).ConfigureAwait(false); } catch { }
                            continue;
                        }

                        // Observe connectTask's exception (if any) after WhenAny confirms it has
                        // completed — never call StartAsync a second time on the same connection.
                        await connectTask.ConfigureAwait(false);

                        // Re-checks cancellation, disposal and state after the await, because
                        // Dispose or DisconnectAsync may have run while StartAsync was pending and
                        // a late success must not re-register.
                        if (!ct.IsCancellationRequested && !_isDisposed && _connection != null && _connection.State == HubConnectionState.Connected)
                        {
                            Log("[RETRY] Reconnected from retry loop!");
                            OnConnectionStateChanged?.Invoke("Connected");

                            // Re-register with the server if we were a client
                            if (_registeredAgentInfo != null && !IsAgentEnabled)
                            {
                                Log($"Re-registering (as client) after retry reconnect...");
                                var agentInfoForClient = await RegisterWithServerAsync(_registeredAgentInfo).ConfigureAwait(false);
                                if (!ct.IsCancellationRequested && !_isDisposed && agentInfoForClient != null)
                                {
                                    await JoinClientSessionAsync(agentInfoForClient.Id, agentInfoForClient.Password).ConfigureAwait(false);
                                    Log($"[RETRY] Re-registered as client: {agentInfoForClient.Id}");
                                }
                            }
                            // Re-register as agent-only (heartbeat already running — it will retry on its own)
                            else if (_registeredAgentInfo != null && IsAgentEnabled)
                            {
                                Log($"Re-registering (as agent) after retry reconnect...");
                                var registeredInfo = await RegisterWithServerAsync(_registeredAgentInfo).ConfigureAwait(false);
                                // Agent mode may have been disabled while relay registration waited.
                                // Re-check before WebRTC setup, otherwise this path would call
                                // AgentGetOrCreateVideoCallbacks after AgentCleanupCallbacks and
                                // re-install the shared WebRTC handlers.
                                if (!ct.IsCancellationRequested && !_isDisposed && IsAgentEnabled && registeredInfo != null)
                                {
                                    // Only after the inbound path is fully restored do we re-arm the outbound
                                    // WebRTC path. Jumping into registration right after a completed reconnect
                                    // can race against the server-side route refresh and hang in SDK quiescence
                                    // or heartbeat retries even though UpdateHeartbeat already succeeded.
                                    WebRTC = new WebRTCUnifiedService(_connection!, null) { RequireEncryption = true };
                                    WebRTCUnifiedService.AgentGetOrCreateVideoCallbacks(_connection!, this.WebRTC);
                                    if (_enableP2P)
                                    {
                                        await this.WebRTC.StartAgentP2PWithTimeoutAsync();
                                        WebRTCUnifiedService.AgentRearmEnabledP2PState(this.WebRTC);
                                    }
                                    Log($"[RETRY] Re-registered as agent: {_registeredAgentInfo.Id}");
                                }
                            }
                            // Leaves the loop after any connected outcome, even if re-registration
                            // returned null; agent heartbeat or later recovery handles that case.
                            break; // Success! Exit retry loop
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception retryEx)
                    {
                        Log($"[RETRY] Attempt {attempts} failed: {retryEx.Message}");
                        // Stop the HubConnection before the next StartAsync so the same handshake
                        // future-wait+dispose path runs deterministically each iteration.
                        try { var hc = _connection; if (hc != null) await hc.StopAsync().ConfigureAwait(false); } catch { }
                    }
                }

                // After 20 attempts the loop stops and nothing restarts it here; only a new Closed
                // event, a manual reconnect or a restart resumes reconnecting.
                if (attempts >= maxAttempts)
                {
                    Log($"[RETRY] Exhausted {maxAttempts} attempts. Giving up until app restart or manual reconnect.");
                }
            }
            catch (Exception ex) { Log($"Retry reconnect loop error: {ex.Message}"); }
        }

        private void ReportError(string message)
        {
            var handlers = OnError;
            if (handlers == null) return;
            // Error subscribers are isolated in the same way, so a faulty UI handler cannot break
            // the path that reports the error.
            foreach (Action<string> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(message);
                }
                catch (Exception ex)
                {
                    Log($"[ERROR] Error subscriber failed: {ex.Message}");
                }
            }
        }
    }
}
