/*
 * Connects every server-to-client hub method to this service for both roles it can play at once:
 * the Agent that shares its screen and the Client that views one. It then runs the Agent
 * registration lifecycle. Most handlers check the session ID, the session policy or the
 * plaintext-downgrade rule before raising one of the service's events, and encrypted variants are
 * passed to the matching Handle* method. RegisterAsAgentAsync publishes a fresh mode token source
 * under _agentModeTransitionGate. Registration attempts and the background
 * RecoverAgentRegistrationAsync loop take turns through _agentRegistrationGate. Wherever both
 * gates are involved, the transition gate is taken first and the registration gate second, never
 * the reverse.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Shared.Services.Unified;

/// <summary>
/// 통합 SignalR 서비스 (Agent + Viewer 동시 지원)
/// </summary>
public partial class UnifiedSignalRService : IAsyncDisposable
{
    /// <summary>
    /// Binds each hub method name to a handler with the argument types the hub sends. The handlers
    /// read shared fields such as _agentSessionId, _clientSessionId and the ever-secure flags, so
    /// routing depends on whatever session state is current when a call arrives.
    /// </summary>
    private void RegisterAllCallbacks(HubConnection connection)
    {
        // === Agent Callbacks ===
        connection.On<ConnectionApprovalRequest>("ReceiveConnectionRequest", request =>
        {
            // The pattern match copies the delegate into a local, so an unsubscribe that runs
            // between the check and the call cannot turn it into null.
            if (OnConnectionApprovalRequested is { } approvalHandlers)
            {
                // Fire-and-forget, so the receive callback does not wait for the approval
                // handlers. Each handler's exception is caught and logged inside
                // DispatchConnectionApprovalRequestAsync rather than being lost on the discarded
                // task.
                _ = DispatchConnectionApprovalRequestAsync(request, approvalHandlers);
            }
        });

        connection.On<string, string, SessionPolicy>("StartStreaming", async (sessionId, clientId, policy) =>
        {
            Log($"[AGENT] StartStreaming requested: Session={sessionId}, ClientId={clientId}");
            // The check comes before any state is touched, so a disabled Agent keeps its previous
            // session and policy.
            if (!IsAgentEnabled)
            {
                Log($"[AGENT] StartStreaming rejected for {sessionId}: Agent mode is disabled");
                return;
            }

            // Normalizes the registered ID by removing dashes and spaces and upper-casing it. For
            // example, "ab-cd 12" becomes "ABCD12", so format differences don't cause a mismatch.
            // If no agent info or ID is registered, this is null and the host-ID check below is
            // skipped.
            var expectedHostId = _registeredAgentInfo?.PersistentAgentId?
                .Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            // Accepts the policy only if every condition holds: same session ID, current version,
            // positive lease generation, not yet expired, valid digest, CanView granted and, when
            // a host ID is known, a matching normalized host ID. A policy with a null host ID
            // fails that last test, because null never equals a non-empty expectedHostId.
            if (policy.SessionId != sessionId
                || policy.Version != SessionPolicy.CurrentVersion
                || policy.AgentLeaseGeneration <= 0
                || policy.ExpiresAtUtc <= DateTime.UtcNow
                || !policy.HasValidDigest()
                || !policy.CanView
                || (!string.IsNullOrEmpty(expectedHostId)
                    && policy.HostPersistentAgentId?
                        .Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant() != expectedHostId))
            {
                Log($"[AGENT] StartStreaming rejected for {sessionId}: invalid or mismatched policy");
                return;
            }

            // Session and policy are stored before encryption is set up, so ReceiveInput and
            // AgentPolicyAllows check against this session from this point on.
            _agentSessionId = sessionId;
            _agentSessionPolicy = policy;

            InitializeAgentEncryption(sessionId);

            // ★ E2E v8.0: WebRTC P2P 초기화 (실패 시 기존 Relay 유지 - Fallback 보장)
            if (_enableP2P && WebRTC is not null)
            {
                try
                {
                    // A failure here is only logged. The relay path and the
                    // OnStartStreamingRequested call below still run.
                    await WebRTC.InitializeAgentAsync(sessionId);
                }
                catch (Exception ex)
                {
                    Log($"[AGENT] WebRTC init failed (relay continues): {ex.Message}");
                }
            }

            if (OnStartStreamingRequested != null)
            {
                // Awaited after the policy is stored and encryption is initialized, so subscribers
                // start streaming with the session already active.
                await OnStartStreamingRequested.Invoke(sessionId, clientId, policy);
            }
        });

        connection.On<string>("StopStreaming", async (sessionId) =>
        {
            // Forwards the session ID as received; no session or policy check is made in this
            // handler, so the subscriber decides what to stop.
            Log($"[AGENT] StopStreaming requested: Session={sessionId}");

            if (OnStopStreamingRequested != null)
            {
                await OnStopStreamingRequested.Invoke(sessionId);
            }
        });

        connection.On<string, InputCommand>("ReceiveInput", (sessionId, command) =>
        {
            // The checks run under _encryptionLock so the session ID, policy and ever-secure flag
            // are read as one consistent state alongside encryption setup and teardown. The event
            // is raised after the lock is released, so subscribers never run while it is held.
            bool shouldDispatch = false;
            lock (_encryptionLock)
            {
                // Ordinal comparison. Input tagged with any session other than the one
                // StartStreaming accepted is dropped, including input for a session that has
                // already ended.
                if (!string.Equals(_agentSessionId, sessionId, StringComparison.Ordinal))
                {
                    Log($"[AGENT] Input rejected for inactive session {sessionId}");
                    return;
                }

                if (!AgentPolicyAllows(SessionCapability.Input))
                {
                    Log("[AGENT] Input rejected by session policy");
                    return;
                }

                // The choice is made by PlaintextDowngradePolicy from two values: whether
                // authenticated key exchange is required, and whether the Agent side has ever been
                // secure. This is what blocks plaintext input from slipping in once encryption has
                // been in use.
                if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(_requireAuthenticatedKeyExchange, _agentEverSecure))
                {
                    Log("[AGENT] Plaintext input rejected after E2E establishment");
                    return;
                }

                shouldDispatch = true;
            }

            if (shouldDispatch)
                OnInputReceived?.Invoke(command);
        });

        connection.On<EncryptedMessage>("ReceiveEncryptedInput", encryptedCommand =>
        {
            // Session, policy and decryption checks for encrypted input happen inside
            // HandleEncryptedInputAsAgent.
            HandleEncryptedInputAsAgent(encryptedCommand);
        });

        connection.On<string, int>("SwitchMonitor", async (sessionId, monitorIndex) =>
        {
            Log($"[AGENT] Monitor switch requested: Session={sessionId}, Monitor={monitorIndex}");

            if (OnMonitorSwitchRequested != null)
            {
                // Awaited, so the next hub call on this handler path follows the subscriber's
                // completion.
                await OnMonitorSwitchRequested.Invoke(sessionId, monitorIndex);
            }
        });

        connection.On<string>("SwitchVideoQualityPreset", (qualityPreset) =>
        {
            Log($"[AGENT] Quality preset change requested: {qualityPreset}");
            // The preset string is passed through unchanged, with no session or policy check here.
            OnQualityPresetChanged?.Invoke(qualityPreset);
        });

        // ★ 비밀 모드: Viewer 요청으로 Agent 측 화면 가림 토글
        connection.On<bool>("SetScreenBlanking", (enabled) =>
        {
            Log($"[AGENT] Screen blanking toggle requested: {enabled}");
            OnScreenBlankingChanged?.Invoke(enabled);
        });

        connection.On<int>("SetVideoBandwidthCap", (capBps) =>
        {
            Log($"[AGENT] Bandwidth cap set: {capBps} bps");
            // The cap is in bits per second and is forwarded as is, with no range check here.
            OnBandwidthCapChanged?.Invoke(capBps);
        });

        // 파일 전송 콜백
        connection.On<string, FileTransferRequest>("ReceiveFileTransferRequest", async (sessionId, request) =>
        {
            // Both the transfer ID and the file name are logged before the subscriber is invoked.
            Log($"[AGENT] File transfer request: {request.TransferId} - {request.FileName}");

            if (OnFileTransferRequestReceived != null)
            {
                await OnFileTransferRequestReceived.Invoke(sessionId, request);
            }
        });

        // 양방향 파일 전송 지원
        connection.On<string, BrowseDirectoryRequest>("ReceiveBrowseDirectoryRequest", async (sessionId, request) =>
        {
            // A null path is logged as "(root)" but passed to the subscriber as null.
            Log($"[AGENT] Browse directory request: {request.Path ?? "(root)"}");
            if (OnBrowseDirectoryRequestReceived != null)
            {
                await OnBrowseDirectoryRequestReceived.Invoke(sessionId, request);
            }
        });

        // 오디오 디바이스 요청 핸들러 (Agent에서 수신)
        connection.On<string>("ReceiveAudioDeviceRequest", async (sessionId) =>
        {
            Log($"[AGENT] Audio device request: Session={sessionId}");
            if (OnAudioDeviceRequestReceived != null)
            {
                await OnAudioDeviceRequestReceived.Invoke(sessionId);
            }
        });

        // 오디오 설정 변경 핸들러 (Agent에서 수신)
        connection.On<AudioStreamSettings>("ReceiveAudioSettings", (settings) =>
        {
            Log($"[AGENT] Audio settings received: Enabled={settings.Enabled}, Muted={settings.IsMuted}");
            OnAudioSettingsReceived?.Invoke(settings);
        });

        // 클립보드 동기화 콜백 (Agent & Client)
        connection.On<ClipboardData>("ReceiveClipboardData", (data) =>
        {
            // Routes by the session ID carried inside the data. If it matches the Agent session,
            // the Agent event is raised, because isForAgent is checked first. If it matches the
            // Client session, the Client event is raised. Otherwise the data is ignored.
            var isForAgent = data.SessionId == _agentSessionId;
            var isForClient = data.SessionId == _clientSessionId;
            if (!isForAgent && !isForClient) return;

            // Uses the ever-secure flag of whichever role the data was routed to, so each role's
            // downgrade protection is judged independently.
            var localEverSecure = isForAgent ? _agentEverSecure : _clientEverSecure;
            if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(_requireAuthenticatedKeyExchange, localEverSecure))
            {
                Log("[BOTH] Plaintext clipboard rejected after E2E establishment");
                return;
            }

            Log($"[BOTH] Clipboard data received: Type={data.ContentType}");

            // Agent에서 수신
            if (isForAgent)
            {
                OnClipboardDataReceivedAsAgent?.Invoke(data);
            }
            // Client에서 수신
            else
            {
                OnClipboardDataReceivedAsClient?.Invoke(data);
            }
        });

        connection.On<EncryptedMessage>("ReceiveEncryptedClipboardData", encrypted =>
        {
            // Routing, decryption and the choice of role for encrypted clipboard data happen in
            // HandleEncryptedClipboardData.
            HandleEncryptedClipboardData(encrypted);
        });

        connection.On<ClipboardSyncSettings>("ReceiveClipboardSettings", (settings) =>
        {
            Log($"[AGENT] Clipboard settings received: Enabled={settings.Enabled}");
            OnClipboardSettingsReceivedAsAgent?.Invoke(settings);
        });

        // 자동 비밀번호 교체 알림
        connection.On<string>("NotifyPasswordRotated", (password) =>
        {
            Log($"[AGENT] Password rotation notification received from server");
            // The rotated password is passed to the subscriber; only the fact that it arrived is
            // logged.
            OnPasswordRotated?.Invoke(password);
        });

        // === Client Callbacks ===
        connection.On<List<AgentInfo>>("AgentListUpdated", (agents) =>
        {
            // A null list would throw on Count before subscribers are reached.
            Log($"[CLIENT] Agent list updated: {agents.Count} agents");
            OnAgentListUpdated?.Invoke(agents);
        });

        connection.On<byte[], int, int>("ReceiveFrame", (data, width, height) =>
        {
            // The plaintext check comes before the empty-data check, so a rejected frame is never
            // acknowledged.
            if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(_requireAuthenticatedKeyExchange, _clientEverSecure))
            {
                Log($"[CLIENT] Plaintext frame rejected after E2E establishment");
                return;
            }
            // ★ v2.0: 빈 바이트 배열 방어
            if (data == null || data.Length == 0) return;
            // AckClientFrame runs only after a non-empty frame has been handed to subscribers.
            // Dropped or empty frames are not acknowledged.
            OnFrameReceived?.Invoke(data, width, height);

            AckClientFrame(0, null);
        });

        // 확장 버전 (코덱 + isKeyFrame 포함)
        connection.On<byte[], int, int, int, bool>("ReceiveFrameEx", (data, width, height, codec, isKeyFrame) =>
        {
            if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(_requireAuthenticatedKeyExchange, _clientEverSecure))
            {
                Log($"[CLIENT] Plaintext extended frame rejected after E2E establishment");
                return;
            }
            // ★ v2.0: 빈 바이트 배열 방어
            if (data == null || data.Length == 0) return;
            // The codec arrives as an int and is cast to VideoCodec without a range check.
            OnFrameReceivedEx?.Invoke(data, width, height, (VideoCodec)codec, isKeyFrame);

            AckClientFrame(0, null);
        });

        // E2E 암호화된 프레임 수신
        connection.On<EncryptedFrame>("ReceiveEncryptedFrame", (frame) =>
        {
            // Decryption, ordering and acknowledgement of encrypted frames are handled in
            // HandleEncryptedFrameAsClient.
            HandleEncryptedFrameAsClient(frame);
        });

        connection.On<SessionInfo>("SessionStarted", (session) =>
        {
            Log($"[CLIENT] Session started: {session.SessionId}");
            // The pending approval, if any, receives every started session whatever its ID. The
            // public event below fires only for the current client session.
            _pendingViewerApproval?.ReceiveSession(session);
            if (session.SessionId == _clientSessionId)
            {
                OnClientSessionStarted?.Invoke(session);
            }
        });

        connection.On<ConnectionApprovalResponse>("ReceiveApprovalResponse", response =>
        {
            // When a pending viewer approval claims the response, handling stops here.
            if (_pendingViewerApproval?.ReceiveResponse(response) == true)
                return;

            // An approved response that no pending approval claimed, and that names a session
            // other than the current client session, describes a session this viewer will not use.
            // It is ended in the background. For example, an approval arriving after the local
            // wait gave up: "s2" when _clientSessionId is "s1".
            if (response.IsApproved &&
                !string.IsNullOrWhiteSpace(response.SessionId) &&
                response.SessionId != _clientSessionId)
            {
                _ = EndRemoteViewerSessionAsync(connection, response.SessionId);
            }
        });

        connection.On<string>("ApprovalRequestTimedOut", requestId =>
        {
            // A timeout becomes a response carrying only RequestId, so the pending approval
            // resolves through the same ReceiveResponse path as a real answer.
            _pendingViewerApproval?.ReceiveResponse(new ConnectionApprovalResponse
            {
                RequestId = requestId
            });
        });

        connection.On<string>("ApprovalRequestCancelled", requestId =>
        {
            // A cancellation is fed through the same path as a timeout, with only RequestId set.
            _pendingViewerApproval?.ReceiveResponse(new ConnectionApprovalResponse
            {
                RequestId = requestId
            });
        });

        connection.On<string, string>("SessionEnded", (sessionId, reason) =>
        {
            Log($"[BOTH] Session ended: {sessionId} - {reason}");

            // The Agent session is checked first. Only the role whose session ID matches has its
            // encryption and P2P state cleaned up. P2P cleanup runs in the background.
            if (string.Equals(sessionId, _agentSessionId, StringComparison.Ordinal))
            {
                // ★ E2E v8.0: 세션 종료 시 암호화 정리 + P2P 정리
                CleanupAgentEncryption();
                _ = WebRTC?.CleanupAgentP2PAsync();
            }
            else if (string.Equals(sessionId, _clientSessionId, StringComparison.Ordinal))
            {
                // ★ E2E v8.0: 세션 종료 시 암호화 정리 + P2P 정리
                CleanupClientEncryption();
                _ = WebRTC?.CleanupClientP2PAsync();
                // Marks the viewer inactive after its keys are cleared, so later client sends see
                // no active session.
                IsClientSessionActive = false;
            }

            // Raised for every SessionEnded call, including IDs that match neither role.
            OnSessionEnded?.Invoke(sessionId, reason);
        });

        connection.On<string>("Error", (message) =>
        {
            Log($"[ERROR] {message}");
            // Besides logging, the message goes to ReportError so subscribers can react to server
            // errors.
            ReportError(message);
        });

        connection.On<string, int, int, int>("MonitorChanged", (sessionId, monitorIndex, width, height) =>
        {
            Log($"[CLIENT] Monitor changed: Session={sessionId}, Index={monitorIndex}, {width}x{height}");
            // Forwards the new monitor index and its resolution as received, without checking the
            // session ID.
            OnMonitorChanged?.Invoke(sessionId, monitorIndex, width, height);
        });

        // 오디오 스트리밍 수신 핸들러
        connection.On<AudioFrame>("ReceiveAudioFrame", (frame) =>
        {
            if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(_requireAuthenticatedKeyExchange, _clientEverSecure))
            {
                Log($"[CLIENT] Plaintext audio rejected after E2E establishment");
                return;
            }
            // Applies the downgrade rule first, then the remaining checks and the event in
            // ValidateAndDispatchClientAudio.
            ValidateAndDispatchClientAudio(frame);
        });

        connection.On<EncryptedMessage>("ReceiveEncryptedAudioFrame", encrypted =>
        {
            HandleEncryptedAudioFrame(encrypted);
        });

        // 오디오 디바이스 목록 수신 핸들러 (Client)
        connection.On<AudioDeviceListResponse>("ReceiveAudioDeviceList", (response) =>
        {
            // A null device list is logged as 0 devices and still forwarded.
            Log($"[CLIENT] Audio device list received: {response.Devices?.Count ?? 0} devices");
            OnAudioDeviceListReceived?.Invoke(response);
        });

        // 파일 전송 콜백 (Client)
        connection.On<string, FileTransferResponse>("ReceiveFileTransferResponse", (sessionId, response) =>
        {
            Log($"[CLIENT] File transfer response: {response.TransferId} - Accepted={response.Accepted}");
            OnFileTransferResponse?.Invoke(sessionId, response);
        });

        connection.On<string, FileChunk>("ReceiveFileChunk", (sessionId, chunk) =>
        {
            // Routed by session ID like clipboard data, but both roles raise the same
            // OnFileChunkReceived event. The role only decides which ever-secure flag the
            // downgrade check uses.
            var isForAgent = sessionId == _agentSessionId;
            var isForClient = sessionId == _clientSessionId;
            if (!isForAgent && !isForClient) return;

            var localEverSecure = isForAgent ? _agentEverSecure : _clientEverSecure;
            if (!PlaintextDowngradePolicy.ShouldAcceptIncomingPlaintext(_requireAuthenticatedKeyExchange, localEverSecure))
            {
                Log("[BOTH] Plaintext file chunk rejected after E2E establishment");
                return;
            }

            OnFileChunkReceived?.Invoke(chunk);
        });

        connection.On<EncryptedMessage>("ReceiveEncryptedFileChunk", encrypted =>
        {
            HandleEncryptedFileChunk(encrypted);
        });

        connection.On<FileTransferProgress>("ReceiveFileTransferProgress", (progress) =>
        {
            // Progress updates are forwarded without logging, which keeps frequent updates out of
            // the log.
            OnFileTransferProgress?.Invoke(progress);
        });

        connection.On<FileTransferComplete>("ReceiveFileTransferComplete", (complete) =>
        {
            Log($"[CLIENT] File transfer complete: {complete.TransferId} - Success={complete.Success}");
            OnFileTransferComplete?.Invoke(complete);
        });

        connection.On<BrowseDirectoryResponse>("ReceiveBrowseDirectoryResponse", (response) =>
        {
            Log($"[CLIENT] Browse directory response: {response.CurrentPath}");
            OnBrowseDirectoryResponse?.Invoke(response);
        });

        // 시스템 상태 변경 수신 (UAC, 잠금화면, 로그인 등)
        connection.On<string, int>("ReceiveSystemState", (sessionId, state) =>
        {
            Log($"[CLIENT] System state changed: Session={sessionId}, State={state}");
            // The state is forwarded as a raw int with no validation.
            OnSystemStateChanged?.Invoke(sessionId, state);
        });

        // ★ E2E Encryption Callbacks (v8.0: x25519-chacha20-poly1305)
        connection.On<string, KeyExchangeRequest>("ReceiveKeyExchangeRequest", async (sessionId, request) =>
        {
            Log($"[ENCRYPTION] Key exchange request received for session: {sessionId}");
            // Awaited, so the request is processed completely before this handler returns.
            await HandleKeyExchangeRequest(sessionId, request);
        });

        connection.On<string, KeyExchangeResponse>("ReceiveKeyExchangeResponse", async (sessionId, response) =>
        {
            Log($"[ENCRYPTION] Key exchange response received for session: {sessionId}");
            await HandleKeyExchangeResponse(sessionId, response);
        });

        connection.On<string, KeyExchangeConfirm>("ReceiveKeyExchangeConfirm", (sessionId, confirm) =>
        {
            // Handled synchronously. The confirm step completes the exchange begun by the request
            // and response handlers above.
            HandleKeyExchangeConfirm(sessionId, confirm);
        });
    }

    /// <summary>
    /// Walks the invocation list and awaits each subscriber in turn. Invoking the multicast
    /// delegate directly would return only the last subscriber's task. An exception from one
    /// handler is logged, and the remaining handlers still run.
    /// </summary>
    private static async Task DispatchConnectionApprovalRequestAsync(
        ConnectionApprovalRequest request,
        Func<ConnectionApprovalRequest, Task> handlers)
    {
        foreach (var handlerDelegate in handlers.GetInvocationList())
        {
            try
            {
                var handler = (Func<ConnectionApprovalRequest, Task>)handlerDelegate;
                await handler(request);
            }
            catch (Exception ex)
            {
                Log($"[AGENT] Approval handler failed for {request.RequestId}: {ex.Message}");
            }
        }
    }
    // ===========================================
    // Agent API
    // ===========================================

    public async Task RegisterAsAgentAsync(AgentInfo agentInfo)
    {
        // Created before the gate is taken. If the service turns out to be disposed, it is
        // disposed on the spot, so it never escapes.
        var modeCts = new CancellationTokenSource();
        await _agentModeTransitionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_isDisposed)
            {
                modeCts.Dispose();
                throw new ObjectDisposedException(nameof(UnifiedSignalRService));
            }

            // Preempt a stale recovery owner as soon as the new mode is activated.
            var priorModeCts = Interlocked.Exchange(ref _agentModeCts, null);
            // A previous mode exists only if an earlier registration is still published.
            // Cancelling it makes its recovery loop and any pending registration wait exit.
            if (priorModeCts is not null)
            {
                // The ObjectDisposedException catch covers a token source that has already been
                // disposed.
                try { priorModeCts.Cancel(); } catch (ObjectDisposedException) { }

                // Wait under the transition gate for an already-running stale
                // recovery operation to observe its cancellation and exit.
                await AwaitAgentRegistrationRecoveryAsync().ConfigureAwait(false);
                // A short acquire/release of the registration gate lets any
                // in-flight registration turn finish before the prior token
                // source is disposed.
                await _agentRegistrationGate.WaitAsync().ConfigureAwait(false);
                _agentRegistrationGate.Release();
                priorModeCts.Dispose();
            }

            // Identity and the enabled flag are set before the new token source is published. The
            // recovery loop reads the token source under the same gate and also checks
            // IsAgentEnabled.
            _registeredAgentInfo = agentInfo;
            IsAgentEnabled = true;
            Volatile.Write(ref _agentModeCts, modeCts);
        }
        finally
        {
            _agentModeTransitionGate.Release();
        }

        try
        {
            // Runs outside the transition gate, so an UnregisterAsAgentAsync call can take that
            // gate and cancel this attempt while it is in progress.
            await RegisterAsAgentInternalAsync(agentInfo, modeCts.Token);
        }
        catch
        {
            // Only clear state if this attempt still owns the published mode;
            // a concurrent activation may already have replaced it.
            if (Interlocked.CompareExchange(ref _agentModeCts, null, modeCts) == modeCts)
            {
                // The enabled flag and identity are cleared before the token is cancelled, so
                // recovery checks see Agent mode as off.
                IsAgentEnabled = false;
                _registeredAgentInfo = null;

                try { modeCts.Cancel(); } catch (ObjectDisposedException) { }
                // The source is disposed only after any recovery that may hold its token has
                // finished.
                await AwaitAgentRegistrationRecoveryAsync().ConfigureAwait(false);

                modeCts.Dispose();
            }
            // Every failure, a retryable one included, is rethrown to the caller after local state
            // is rolled back.
            throw;
        }
    }

    /// <summary>
    /// Used only for the legacy duplicate-ID case. If several subscribers are attached, the value
    /// returned by the last one is used. Returning null skips the retry.
    /// </summary>
    public event Func<AgentInfo, AgentInfo>? OnAgentIdConflict;

    /// <summary>
    /// Every code except TransientServerError, RateLimited and IdentityReplacementRequired is
    /// terminal, None included. For example, RateLimited gives false and the caller retries.
    /// </summary>
    internal static bool IsTerminalAgentRegistrationError(AgentRegistrationErrorCode errorCode)
        => errorCode is not (
            AgentRegistrationErrorCode.TransientServerError or
            AgentRegistrationErrorCode.RateLimited or
            AgentRegistrationErrorCode.IdentityReplacementRequired);

    /// <summary>
    /// Turns the server's retry-after time into a delay. No time, or a time already passed, gives
    /// fallbackDelayMs. For example, a retry-after 2.5 s ahead gives 2500. Longer waits are capped
    /// at MaxRegistrationRetryAfterMs, and fractions of a millisecond are dropped by the int cast.
    /// </summary>
    internal static int GetRegistrationRetryDelayMs(
        DateTime? retryAfterUtc,
        DateTime utcNow,
        int fallbackDelayMs)
    {
        if (!retryAfterUtc.HasValue)
            return fallbackDelayMs;

        // A Utc value is used as is, a Local value is converted, and any
        // other Kind is treated as a UTC instant.
        DateTime retryAfterUtcValue = retryAfterUtc.Value.Kind switch
        {
            DateTimeKind.Utc => retryAfterUtc.Value,
            DateTimeKind.Local => retryAfterUtc.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(retryAfterUtc.Value, DateTimeKind.Utc)
        };

        var delayUntilRetry = retryAfterUtcValue - utcNow.ToUniversalTime();
        if (delayUntilRetry <= TimeSpan.Zero)
            return fallbackDelayMs;

        return (int)Math.Clamp(
            delayUntilRetry.TotalMilliseconds,
            0,
            MaxRegistrationRetryAfterMs);
    }

    /// <summary>
    /// Waits on the registration gate with the mode token, so cancelling the mode also abandons the
    /// wait.
    /// </summary>
    private async Task RegisterAsAgentInternalAsync(
        AgentInfo agentInfo,
        CancellationToken cancellationToken)
    {
        // Serializes registration with RecoverAgentRegistrationAsync.
        await _agentRegistrationGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the gate is acquired, because the mode may have been disabled
            // while this call waited. The disable then surfaces as OperationCanceledException.
            if (!IsAgentEnabled)
                throw new OperationCanceledException("Agent registration was cancelled because Agent mode is disabled.");
            await RegisterAsAgentCoreAsync(agentInfo, cancellationToken);
        }
        finally
        {
            _agentRegistrationGate.Release();
        }
    }

    /// <summary>
    /// Performs one registration exchange. It returns on acceptance or when admin approval is
    /// pending. It throws InvalidOperationException for terminal failures and
    /// RegistrationRetryableException for failures the recovery loop should retry.
    /// </summary>
    private async Task RegisterAsAgentCoreAsync(
        AgentInfo agentInfo,
        CancellationToken cancellationToken)
    {
        // Initial attempt includes one ID-only automatic recovery for
        // historical duplicate-ID records.
        var result = await _connection!.InvokeAsync<AgentRegistrationResult>(
            "RegisterAgent",
            agentInfo,
            "",
            cancellationToken);

        // Only a rejection flagged as a legacy duplicate-ID conflict, with no approval pending,
        // gets the one automatic retry with a subscriber-supplied identity.
        if (!result.RequiresAdminApproval
            && !result.Accepted
            && result.IsLegacyDuplicateIdConflict)
        {
            Log($"[AGENT] Registration error: {result.ErrorMessage}");

            // With no subscriber, or a null result, the first result goes on to the normal error
            // handling below.
            var adjustedInfo = OnAgentIdConflict?.Invoke(agentInfo);
            if (adjustedInfo != null)
            {
                Log($"[INFO] Auto-recovering from duplicate ID. Retrying with new ID: {adjustedInfo.PersistentAgentId}");
                // The retry result replaces the first result. If it fails as well, the error
                // handling below sees this second result, and its retry identity is still the
                // original agentInfo unless the server requires a replacement.
                result = await _connection.InvokeAsync<AgentRegistrationResult>(
                    "RegisterAgent",
                    adjustedInfo,
                    "",
                    cancellationToken);

                // After a successful retry, the adjusted identity is stored in _registeredAgentInfo
                // so later host-ID checks and recovery use it.
                if (result.RequiresAdminApproval || result.Accepted)
                {
                    // A cancelled mode may already have been replaced, so its identity is not
                    // written over the newer state.
                    if (!cancellationToken.IsCancellationRequested)
                        _registeredAgentInfo = adjustedInfo;
                    return;
                }
            }
        }

        if (result.RequiresAdminApproval)
        {
            Log($"[AGENT] Agent approval required before streams can start: {result.ApprovalId}");
            // Pending admin approval counts as success for callers: nothing is thrown and no retry
            // follows.
            return;
        }

        if (result.Accepted)
            return;

        // Prefixes the code when one is set, for example "RateLimited: too many requests", and
        // uses the bare message for None.
        var error = result.ErrorCode == AgentRegistrationErrorCode.None
            ? result.ErrorMessage
            : $"{result.ErrorCode}: {result.ErrorMessage}";
        Log($"[AGENT] Registration error: {error}");

        // A missing SuggestedAgentInfo makes even a retryable code terminal, because there would
        // be no identity to retry with.
        if (IsTerminalAgentRegistrationError(result.ErrorCode)
            || result.SuggestedAgentInfo is null)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "Failed to register agent"
                : result.ErrorMessage);
        }

        // Keep the current identity unless the server explicitly requires an
        // ID replacement.
        var retryInfo = result.ErrorCode == AgentRegistrationErrorCode.IdentityReplacementRequired
            ? result.SuggestedAgentInfo
            : agentInfo;
        Log($"[AGENT] Retryable registration failure; retrying same identity after " +
            $"{RegistrationMessageContract.RetryBackoffSeconds}s: {result.ErrorCode}");

        // The server's retry-after is preferred. The fallback is RetryBackoffSeconds converted to
        // milliseconds.
        int retryDelayMs = GetRegistrationRetryDelayMs(
            result.RetryAfterUtc,
            DateTime.UtcNow,
            RegistrationMessageContract.RetryBackoffSeconds * 1000);

        // Carries the identity and delay that RecoverAgentRegistrationAsync adopts for its next
        // attempt.
        throw new RegistrationRetryableException(
            string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "Failed to register agent"
                : result.ErrorMessage,
            retryInfo,
            retryDelayMs);
    }

    /// <summary>
    /// Keeps at most one recovery task running. A completed task is replaced, and a running one
    /// makes this call do nothing. The lock also guards the field read by
    /// AwaitAgentRegistrationRecoveryAsync.
    /// </summary>
    private void StartAgentRegistrationRecovery()
    {
        lock (_agentRegistrationRecoveryLock)
        {
            var existingRecovery = _agentRegistrationRecoveryTask;
            if (existingRecovery is not null && !existingRecovery.IsCompleted)
                return;

            _agentRegistrationRecoveryTask = Task.Run(RecoverAgentRegistrationAsync);
        }
    }

    /// <summary>
    /// Reads the current task under the lock and awaits it outside the lock. If no recovery has
    /// ever started, it returns at once, and the task's own exceptions are swallowed.
    /// </summary>
    private async Task AwaitAgentRegistrationRecoveryAsync()
    {
        Task? recovery;
        lock (_agentRegistrationRecoveryLock)
        {
            recovery = _agentRegistrationRecoveryTask;
        }

        if (recovery is null)
            return;
        try
        {
            await recovery.ConfigureAwait(false);
        }
        catch
        {
            // The owner logs its own failures. Waiters only need the
            // operation to have finished.
        }
    }

    /// <summary>
    /// Keeps retrying registration until it succeeds, the server refuses it for good, Agent mode is
    /// disabled, or the mode token source it captured is replaced or cancelled.
    /// </summary>
    private async Task RecoverAgentRegistrationAsync()
    {
        // Starting delay. It is changed by retryable and transport failures and stays as it is
        // after other outcomes.
        int delayMs = RegistrationMessageContract.RetryBackoffSeconds * 1000;

        while (IsAgentEnabled)
        {
            // Take the narrow mode transition gate first so a queued
            // registration cannot delay observing an already-published disable.
            await _agentModeTransitionGate.WaitAsync().ConfigureAwait(false);
            CancellationTokenSource? modeCts;
            try
            {
                // Reading under the transition gate ensures the loop sees a mode that
                // RegisterAsAgentAsync or UnregisterAsAgentAsync has fully published or withdrawn.
                modeCts = _agentModeCts;
            }
            finally
            {
                _agentModeTransitionGate.Release();
            }

            if (!IsAgentEnabled || modeCts is null)
                break;

            await _agentRegistrationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Rechecked after the registration gate is acquired. If a newer
                // RegisterAsAgentAsync replaced the token source or the mode was cancelled while
                // waiting, this loop exits and leaves the newer mode alone.
                if (!IsAgentEnabled
                    || !ReferenceEquals(_agentModeCts, modeCts)
                    || modeCts.IsCancellationRequested)
                    break;

                // This InvalidOperationException ends recovery when connected. When disconnected,
                // it falls to the general catch and is retried after the transient backoff.
                if (_registeredAgentInfo is not { } agentInfo)
                    throw new InvalidOperationException("Agent registration recovery has no registered identity.");

                // Uses the mode token, so disabling or replacing the mode cancels an in-flight
                // attempt through the OperationCanceledException catch.
                await RegisterAsAgentCoreAsync(agentInfo, modeCts.Token);
                Log("[AGENT] Recovery registration completed.");
                return;
            }
            catch (RegistrationRetryableException retryException)
            {
                if (!IsAgentEnabled
                    || !ReferenceEquals(_agentModeCts, modeCts)
                    || modeCts.IsCancellationRequested)
                    break;

                // Adopts the identity returned by the server for the next attempt, either the
                // original or the replacement it required.
                _registeredAgentInfo = retryException.RetryAgentInfo;
                Log($"[AGENT] Recovery registration will retry after {retryException.RetryDelayMs}ms.");
                // Enforces a floor of 1 s. For example, a computed delay of 0 ms, from a
                // retry-after under 1 ms away, becomes 1000 ms, which stops a tight retry loop.
                delayMs = Math.Max(1000, retryException.RetryDelayMs);
            }
            catch (OperationCanceledException) { break; }
            catch (InvalidOperationException ex) when (_connection?.State == HubConnectionState.Connected)
            {
                // A terminal registration failure ends recovery.
                Log($"[AGENT] Recovery registration stopped: {ex.Message}");
                break;
            }
            catch (Exception ex)
            {
                if (!IsAgentEnabled
                    || !ReferenceEquals(_agentModeCts, modeCts)
                    || modeCts.IsCancellationRequested)
                    break;
                // Network/transport failures use the transient retry backoff.
                delayMs = (int)RegistrationRetryPolicy.TransientRetryBackoffSeconds * 1000;
                // The next attempt waits TransientRetryBackoffSeconds, converted to milliseconds.
                Log($"[AGENT] Recovery registration still pending: {ex.Message}");
            }
            finally
            {
                // Released before the delay, so other registrations are not blocked during the
                // backoff.
                _agentRegistrationGate.Release();
            }

            try
            {
                // The delay uses the mode token, so a disable or a new mode wakes the loop at once
                // and ends it.
                await Task.Delay(delayMs, modeCts.Token);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Disables Agent mode under the transition gate, then waits for recovery and any in-flight
    /// registration to finish. It tells the server to terminate if any session or pending approval
    /// exists. Failures after the local disable are swallowed, so the Agent stays disabled locally
    /// either way.
    /// </summary>
    public async Task UnregisterAsAgentAsync()
    {
        CancellationTokenSource? modeCts = null;
        bool hasManageableSession;

        // Publish the termination decision under the same mode transition gate
        // used by RegisterAsAgentAsync.
        await _agentModeTransitionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The flag is cleared before cancelling, so recovery and registration checks see the
            // mode as off when they wake.
            IsAgentEnabled = false;
            _registeredAgentInfo = null;
            modeCts = Interlocked.Exchange(ref _agentModeCts, null);
            if (modeCts is not null)
            {
                try { modeCts.Cancel(); } catch (ObjectDisposedException) { }
            }

            lock (_encryptionLock)
            {
                // A client session or a pending viewer approval also counts, not just an Agent
                // session, so Terminate is sent in those cases too.
                hasManageableSession = _agentSessionId is not null
                    || _clientSessionId is not null
                    || _pendingViewerApproval is not null;
            }
        }
        finally
        {
            _agentModeTransitionGate.Release();
        }

        try
        {
            if (modeCts is not null)
            {
                await AwaitAgentRegistrationRecoveryAsync().ConfigureAwait(false);
                // A brief acquire and release lets any registration turn that still holds the old
                // token finish before that token source is disposed below.
                await _agentRegistrationGate.WaitAsync().ConfigureAwait(false);
                _agentRegistrationGate.Release();
            }

            if (hasManageableSession
                && _connection is not null
                && _connection.State == HubConnectionState.Connected)
            {
                // ★ Terminate any agent-side viewer session before the Agent
                // goes away.
                await _connection.SendAsync("Terminate");
            }
        }
        catch
        {
            // Fail closed locally even if the transition notification fails.
        }
        finally
        {
            // Disposed last, after every waiter that could touch the token has finished.
            modeCts?.Dispose();
        }
    }
    /// <summary>
    /// Returns the session created by the server. A response without a session becomes a generic
    /// Exception.
    /// </summary>
    public async Task<SessionInfo> ApproveConnectionRequestAsync(string requestId, ConnectionPermissionLevel grantedPermission)
    {
        var response = await _connection!.InvokeAsync<ConnectionApprovalResponse>(
            "ApproveConnectionRequest", requestId, grantedPermission);
        return response.Session ?? throw new Exception("Failed to create session");
    }

    /// <summary>
    /// The reason is optional and is passed on to the server as null when it is omitted.
    /// </summary>
    public async Task DenyConnectionRequestAsync(string requestId, string? reason = null)
    {
        await _connection!.InvokeAsync("DenyConnectionRequest", requestId, reason);
    }

}
