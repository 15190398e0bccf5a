using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Shared.Services.Unified;

/// <summary>
/// Unified SignalR service that handles both Agent and Client functionality.
/// An application can act as both an agent (receiving connections) and a client (initiating connections).
/// </summary>
public partial class UnifiedSignalRService : IAsyncDisposable
{
    private static readonly object _logLock = new();

    private sealed class AgentRegistrationRejectedException : InvalidOperationException
    {
        public AgentRegistrationRejectedException(
            AgentRegistrationErrorCode errorCode,
            string message,
            DateTime? retryAfterUtc = null)
            : base(message)
        {
            ErrorCode = errorCode;
            RetryAfterUtc = retryAfterUtc;
        }

        public AgentRegistrationErrorCode ErrorCode { get; }
        public DateTime? RetryAfterUtc { get; }
        public bool IsTerminal => IsTerminalAgentRegistrationError(ErrorCode);
    }

    /// <summary>
    /// Decrypts a relayed file chunk with whichever secure session matches it. While neither side
    /// is secure the chunk is queued; a successfully decrypted chunk raises OnFileChunkReceived
    /// exactly once.
    /// </summary>
    private void HandleEncryptedFileChunk(EncryptedMessage encrypted)
    {
        FileChunk? chunk = null;

        // Both flags are read once, so the choice of keys stays fixed for this chunk even if a
        // session changes state during decryption.
        bool agentSecure = _agentSecureSession?.IsSecure == true;
        bool clientSecure = _clientSecureSession?.IsSecure == true;

        if (!agentSecure && !clientSecure)
        {
            // Not yet secure on either side - queue for after key exchange.
            EnqueuePendingEncrypted(encrypted, "fileChunk");
            return;
        }

        if (agentSecure)
        {
            try
            {
                // The agent key is tried first. A failure here is swallowed on purpose so the
                // viewer key still gets a try.
                chunk = _agentSecureSession!.DecryptMessage<FileChunk>(encrypted);
            }
            catch
            {
                // A peer can legitimately be a viewer while this same device is
                // also acting as an agent. Chunks sent AFTER that viewer becomes
                // secure arrive on both encrypted routes; the viewer key owns
                // this one. Decrypt failure falls through to the viewer session
                // instead of discarding an allowed transfer.
            }
        }

        if (chunk == null && clientSecure)
        {
            try
            {
                chunk = _clientSecureSession!.DecryptMessage<FileChunk>(encrypted);
            }
            catch (Exception ex)
            {
                Log($"[BOTH] Error decrypting file chunk: {ex.Message}"); return;
            }
        }

        if (chunk == null)
        {
            // WHICH keys failed to match the ciphertext (agent side, client
            // side, or neither). Buffering here is the wrong answer when BOTH
            // sessions are up: a chunk sent after the operator's viewer link
            // went secure is addressed to the CLIENT key, but an unclassifying
            // message gets the agent's PEER VERIFICATION and files it on the
            // agent key — where it fails to match, settles "empty queue", and
            // strands the still-open upload waiting for a DataChannel chunk
            // it will never receive. Dropping instead lets ONLY that
            // transfer's upload time out.
            if (agentSecure && clientSecure)
            {
                Log("[BOTH] Drop: tried both keys, neither matched the file-chunk ciphertext");
                return;
            }
            // Only one side is secure and its key did not match. The chunk is queued so it can be
            // retried once the other side finishes key exchange.
            EnqueuePendingEncrypted(encrypted, "fileChunk");
            return;
        }

        OnFileChunkReceived?.Invoke(chunk);
    }

    /// <summary>
    /// Clears the CLIENT/viewer encryption state so a NEW viewer connection can
    /// re-initiate key exchange with a fresh session.
    ///
    /// Without this, HandleViewerResponse's single-viewer guard treated every later
    /// viewer connection as a duplicate ("viewer send blocked until peer ready") and
    /// dropped it, even after the earlier one ended or was declined — so a second
    /// viewer could never connect and keyboard input stayed blocked.
    /// </summary>
    private void CleanupClientEncryption()
    {
        // The id is captured before the field is nulled, so Deactivate targets the generation
        // being torn down and not a newer one.
        var priorClientSessionId = _clientSessionId;
        _clientSecureSession?.Dispose();
        _clientSecureSession = null;
        _clientSessionId = null;
        // A still-in-flight receive-only task that captured the LIVE secure
        // reference must not feed another DataChannel after this teardown
        // dequeues its eight-frame bound. Invalidate first, then clear under
        // the same generation guard so newer-session state cannot be removed.
        _clientAudioReceiveSequence.Deactivate(priorClientSessionId);
        _clientEverSecure = false;
        // Drop encrypted messages held for the old peer: none are decryptable
        // under the new session's keys (plaintext is never held — the
        // one-sided path never forwarded it).
        while (_pendingClientEncryptedMessages.TryDequeue(out _)) { }
        _clientClipboardHold.Clear();
    }

    private async Task HandleKeyExchangeRequest(string sessionId, KeyExchangeRequest request)
    {
        try
        {
            Log($"[ENCRYPTION] Key exchange request received for session: {sessionId}");

            if (_agentSecureSession == null)
            {
                Log("[ENCRYPTION] Not in agent mode, ignoring key exchange");
                return;
            }

            // The session id is recorded before the handshake starts. That way the catch below can
            // tell whether a failure belongs to this session.
            _agentSessionId = sessionId;
            _agentSecureSession.BeginHandshakeWithPersistentIdentity(
                sessionId,
                "agent",
                out var response);

            Log($"[ENCRYPTION] Sending key exchange response for {sessionId}");
            await _connection!.InvokeAsync("KeyExchange", sessionId, response);
            Log($"[ENCRYPTION] Key exchange response sent for {sessionId}");
        }
        catch (Exception ex)
        {
            Log($"[ENCRYPTION] Error handling key exchange request: {ex.Message}");
            // Cleanup runs only if no newer key-exchange request has replaced the agent session
            // id, so a later handshake is left intact.
            if (_agentSessionId == sessionId) CleanupAgentEncryption();
        }
    }

    private async Task HandleKeyExchangeResponse(string sessionId, KeyExchangeResponse response)
    {
        try
        {
            Log($"[ENCRYPTION] Key exchange response received for session: {sessionId}");
            var sessionKind = ResolveSessionKind(sessionId);
            if (sessionKind == SessionKind.Unknown)
            {
                Log($"[ENCRYPTION] Key response for unknown session {sessionId}, ignoring");
                return;
            }

            // This value is only written to the failure log. It is a fixed label and is not read
            // from the session.
            var state = SecureSessionManager.State.InitiatorAwaitingResponse;
            var secure = sessionKind == SessionKind.Client
                ? _clientSecureSession
                : _agentSecureSession;
            // A new manager is created when none exists for this role. It is stored in the field
            // only after the response processes successfully, so a failed response leaves the
            // field null.
            var created = secure == null;
            secure ??= new SecureSessionManager();

            if (!secure.ProcessKeyExchangeResponse(
                    response,
                    out var confirm,
                    out var peerFingerprint,
                    out var keysDerived)
                || confirm == null)
            {
                Log($"[ENCRYPTION] Key exchange failed for {sessionId}: " +
                    $"state={state}, initiator={keysDerived}");
                if (created) secure.Dispose();
                return;
            }

            if (created)
            {
                if (sessionKind == SessionKind.Client)
                {
                    _clientSecureSession = secure;
                    // Reset the receive-side sequence tracker to match this
                    // encryption session. This prevents stale sequence state from
                    // a previous encryption session from rejecting the first
                    // decrypted message as a replay when the peer's
                    // _sendSequence resets to 0.
                    // Reset sequence tracking for this new encryption session.
                    // Activate with a per-session GENERATION: a still-running
                    // auto-start task whose CompareExchange-claimed session has
                    // been torn down cannot reactivate this clean state — stale
                    // receivers are refused instead of feeding replays.
                    _clientAudioReceiveSequence.Activate(sessionId);
                }
                else
                {
                    _agentSecureSession = secure;
                }
            }

            // Peer verification, which may prompt the user, runs only when the exchange produced a
            // peer fingerprint.
            var fingerprintSet = !string.IsNullOrEmpty(peerFingerprint);
            if (fingerprintSet)
            {
                ResolvePeerVerification(secure, sessionId, persistentAgentId: null,
                    isAgentRole: sessionKind == SessionKind.Agent);
            }

            Log($"[ENCRYPTION] Sending key exchange confirmation for {sessionId}");
            // The confirmation is sent even while peer approval is still pending. Approval
            // outcomes are reported separately once the user answers.
            await _connection!.InvokeAsync("KeyExchangeConfirm", sessionId, confirm);

            var peerId = secure.PeerDeviceId ?? "(unknown peer)";
            var protection = secure.PeerProtection.ToString();
            var tofu = secure.PeerTrust == DeviceTrustLevel.TrustOnFirstUse
                ? " via trust-on-first-use (first pairing with this peer)" : "";

            // A blocked session reports an encryption error to the UI. The handshake itself has
            // still completed.
            if (secure.IsBlockedPendingPeerApproval)
            {
                OnEncryptionError?.Invoke($"Peer identity not approved: {secure.PeerApprovalDeniedReason}");
                Log("[ENCRYPTION] Controller identity awaiting explicit approval: " +
                    $"{sessionId} from {peerId} ({secure.PeerDisplayName ?? "unnamed"}, " +
                    $"protection={protection}{tofu}, code={secure.VerificationCode})");
            }
            else
            {
                Log($"[ENCRYPTION] Authenticated session established for {sessionId} " +
                    $"with {peerId} (protection={protection}{tofu}, " +
                    $"code={secure.VerificationCode ?? "(none)"})");
            }
        }
        catch (Exception ex)
        {
            Log($"[ENCRYPTION] Error handling key exchange response: {ex.Message}");
            if (_agentSessionId == sessionId) CleanupAgentEncryption();
            if (_clientSessionId == sessionId) CleanupClientEncryption();
        }
    }

    /// <summary>
    /// Validates a decrypted audio frame against the live viewer session and its replay window
    /// before handing it to playback.
    /// </summary>
    private void ValidateAndDispatchClientAudio(AudioFrame frame)
    {
        // Capture the live client-session snapshot once. Relay alone only
        // knows the caller-supplied session id; after one-sided client escrow
        // it is encrypted, opaque residue and therefore cannot authorize
        // playback. Never substitute an "every encrypted session" success —
        // parallel or historical locally-valid ciphertexts would make active
        // audio non-deterministic. If one bounded live client session also
        // verifies another endpoint's latched key, the viewer still must fail
        // closed rather than guessing.
        var expectedSessionId = _clientSessionId;
        var rejectionReason = "no_active_session";
        // With no live viewer session, TryValidate is never called and the frame is rejected with
        // the default reason.
        if (expectedSessionId == null ||
            !AudioFramePolicy.TryValidate(
                frame,
                expectedSessionId,
                DateTimeOffset.UtcNow,
                out rejectionReason))
        {
            Log($"[CLIENT] Rejected invalid audio frame: {rejectionReason}");
            return;
        }
        // Accept replay state only for the EXACT live client key/session. A
        // decrypt success on a stale, superseded, or reconnect/escrow session
        // must not consume its sequence before the current receive/playback
        // gate can reject the frame — otherwise a restored session would have
        // to exceed the prior session high-water before its first live audio.
        if (!_clientAudioReceiveSequence.TryAccept(
                frame.SessionId,
                frame.SequenceNumber))
        {
            Log(
                "[CLIENT] Rejected replayed or out-of-order audio " +
                $"frame: sequence={frame.SequenceNumber}");
            return;
        }
        OnAudioFrameReceived?.Invoke(frame);
    }

    /// <summary>
    /// Completes the agent-side handshake. Confirmations are expected only when this device is the
    /// responder.
    /// </summary>
    private void HandleKeyExchangeConfirm(string sessionId, KeyExchangeConfirm confirm)
    {
        // The viewer is always the initiator here, so a confirmation arriving for the viewer
        // session is never valid.
        if (sessionId == _clientSessionId)
        {
            Log($"[ENCRYPTION] Ignoring unexpected confirmation on viewer initiator: {sessionId}");
            return;
        }

        // Only the current agent session id resolves to a session. Confirmations for older or
        // unknown ids fall into the rejection branch.
        var secure = sessionId == _agentSessionId ? _agentSecureSession : null;
        try
        {
            if (secure == null || !secure.ProcessKeyExchangeConfirm(confirm))
            {
                Log($"[ENCRYPTION] Authenticated key-exchange confirmation rejected for: {sessionId}");
                return;
            }

            Log(secure.IsBlockedPendingPeerApproval
                ? $"[ENCRYPTION] Controller identity awaiting explicit approval: {sessionId}"
                : $"[ENCRYPTION] Authenticated key exchange established for: {sessionId}");
        }
        catch (Exception ex)
        {
            Log($"[ENCRYPTION] Invalid key-exchange confirmation for {sessionId}: {ex.Message}");
            if (sessionId == _agentSessionId) CleanupAgentEncryption();
        }
    }

    /// <summary>
    /// Waits for the user's decision, then records it on the session before raising any event.
    /// Handlers therefore always observe the applied approval state.
    /// </summary>
    private async Task ResolvePeerVerificationAsync(
        SecureSessionManager secureSession,
        string sessionId,
        string? persistentAgentId,
        bool isAgentRole,
        PeerVerificationRequest request)
    {
        var (approved, reason) = await RequestPeerApproval(request);
        secureSession.ApplyPeerApproval(approved, reason);

        if (isAgentRole)
        {
            if (approved)
            {
                OnEncryptionEstablished?.Invoke(sessionId);
            }
            else
            {
                OnEncryptionError?.Invoke($"Connection declined: {reason}");
                // A declined peer has its encryption state removed, so the next connection starts
                // a fresh key exchange.
                CleanupAgentEncryption();
            }
        }
        else
        {
            if (approved)
            {
                OnClientEncryptionEstablished?.Invoke(sessionId);
            }
            else
            {
                OnEncryptionError?.Invoke($"Connection declined: {reason}");
                CleanupClientEncryption();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The flags are set before waiting on the gate so other paths see disposal as early as
        // possible.
        _isDisposed = true;
        _pendingViewerApproval?.Cancel();
        IsAgentEnabled = false;
        _registeredAgentInfo = null;
        CancellationTokenSource? retryCts = null;
        CancellationTokenSource? agentModeCts = null;
        var registrationGateHeld = false;

        await _agentModeTransitionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The flags are set again under the gate. A mode transition that finished while this
            // call waited cannot leave agent mode enabled.
            IsAgentEnabled = false;
            _registeredAgentInfo = null;
            // Exchange takes sole ownership of the token source. It is disposed in the outer
            // finally, not here.
            agentModeCts = Interlocked.Exchange(ref _agentModeCts, null);
            if (agentModeCts != null)
            {
                // The source may already be disposed by another path, and that is harmless during
                // shutdown.
                try { agentModeCts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }
        finally
        {
            _agentModeTransitionGate.Release();
        }

        try
        {
            // Cancel the retry loop.
            // Snapshot the pair under the lock and CLEAR the fields, then cancel/
            // await the local task — never await task.Wait() inside the lock,
            // or DisposeAsync/StopAsync deadlock against a concurrent
            // EnableAgentModeAsync (same guard as in DisableAgentModeAsync).
            Task? task;
            lock (_retryLoopLock)
            {
                retryCts = _retryCts;
                _retryCts = null;
                task = _retryTask;
                _retryTask = null;
            }
            if (retryCts != null)
            {
                try { retryCts.Cancel(); } catch { }
            }
            if (task != null)
            {
                // Any exception from the retry loop, including cancellation, is ignored. Shutdown
                // only needs the loop to have finished.
                try { await task.ConfigureAwait(false); } catch { }
            }

            // Mode cancellation is genuine quiescence only if a prepared
            // registration it may have started has been atomically unregistered.
            await AwaitAgentRegistrationRecoveryAsync().ConfigureAwait(false);
            // The registration gate is held until the final block, so no registration can start
            // while encryption and the hub are torn down.
            await _agentRegistrationGate.WaitAsync().ConfigureAwait(false);
            registrationGateHeld = true;

            // Both encryption states are cleared before the hub is disposed, so no queued message
            // outlives its keys.
            CleanupAgentEncryption();
            CleanupClientEncryption();
            await _connectionLifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Stop WebRTC serving state (which also releases the main
                // hub's groups).
                if (WebRTC != null)
                {
                    await WebRTC.DisposeAsync().ConfigureAwait(false);
                    WebRTC = null;
                }
                var conn = _connection;
                // Null the hub before awaiting so a racing StartAsync recreates
                // it rather than reusing one we are mid-dispose of.
                _connection = null;
                if (conn != null)
                    await conn.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                _connectionLifecycleGate.Release();
            }
            // The device identity is disposed only after the hub is gone, so no further handshake
            // can use it.
            _deviceIdentity.Dispose();
            // The log lock is static, so writers from every instance are serialized against this
            // final write.
            lock (_logLock)
            {
                if (_logWriter != null)
                {
                    try
                    {
                        _logWriter.WriteLine($"=== Unified SignalR Log Ended at {DateTime.Now} ===");
                        _logWriter.Flush();
                        _logWriter.Dispose();
                    }
                    catch { }
                    // The writer is nulled even when writing or disposing it failed, so later log
                    // calls do not reuse it.
                    _logWriter = null;
                }
            }
        }
        finally
        {
            // Both resources are terminal. A caller that chooses not to await
            // the returned value still cannot leave a registration permit held
            // or a cancellation-token registration alive.
            retryCts?.Dispose();
            agentModeCts?.Dispose();
            if (registrationGateHeld)
            {
                _agentRegistrationGate.Release();
            }
        }
    }

    private async Task EnsureWebRTCInitializedAsync(SessionInfo session)
    {
        try
        {
            await WebRTC.InitializeClientAsync(session.SessionId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The relay path is operational without WebRTC, so this is non-fatal.
            Log($"[CLIENT] WebRTC init failed (relay continues): {ex.Message}");
        }
    }

    private async Task ApproveConnectionRequestCoreAsync(string requestId, ConnectionPermissionLevel grantedPermission)
    {
        // The arguments are validated before any hub call, so a bad request never reaches the hub.
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        if (!Enum.IsDefined(grantedPermission))
            throw new ArgumentOutOfRangeException(nameof(grantedPermission));
        var connection = _connection;
        // Approval requires a connected hub and an enabled agent. Unlike denial, it throws instead
        // of returning silently.
        if (connection?.State != HubConnectionState.Connected || !IsAgentEnabled)
            throw new InvalidOperationException("The local agent is not connected and registered.");
        var session = await connection.InvokeAsync<SessionInfo?>(
            "ApproveConnectionRequest",
            requestId,
            grantedPermission).ConfigureAwait(false);
        // A null result means the hub no longer holds this request, for example because it was
        // already handled or expired.
        if (session == null)
            throw new InvalidOperationException("The connection request was no longer available.");

        // Approval completes the bounded hub call, so this UI-thread-safe async
        // method matches the agent's explicit approve-then-start workflow.
        // Do NOT offload this subscription to Task.Run: ThreadPool work is
        // reused and can inherit the hub invocation's async-local session
        // identity. A later unrelated Task.Run can then fail as a foreign
        // peripheral command. Keep the subscription synchronous on caller
        // context instead of using state that crosses execution contexts.
        SubscribeToSession(session.SessionId);
    }

    private async Task<BrowseDirectoryResponse?> BrowseDirectoryAsync(string sessionId, string path)
    {
        // Browsing is best-effort. A disconnected hub and any hub error both yield null rather
        // than an exception.
        if (_connection?.State != HubConnectionState.Connected)
            return null;

        try
        {
            var request = new BrowseDirectoryRequest { SessionId = sessionId, Path = path };
            return await _connection.InvokeAsync<BrowseDirectoryResponse>("BrowseDirectory", sessionId, request);
        }
        catch (Exception ex)
        {
            Log($"[CLIENT] Error browsing directory: {ex.Message}");
            return null;
        }
    }

    private async Task DenyConnectionRequestCoreAsync(string requestId, string? reason)
    {
        if (string.IsNullOrWhiteSpace(requestId))
            throw new ArgumentException("Approval request ID is required.", nameof(requestId));
        // Denial is a silent no-op when the agent is offline or disabled.
        if (_connection?.State != HubConnectionState.Connected || !IsAgentEnabled)
            return;
        await _connection.InvokeAsync("DenyConnectionRequest", requestId, reason);
    }

    /// <summary>
    /// Best-effort session end used during teardown. Every failure is swallowed.
    /// </summary>
    private static async Task TryEndSessionAsync(HubConnection? connection, string sessionId)
    {
        if (connection?.State != HubConnectionState.Connected)
            return;

        try
        {
            // The hub call is bounded to five seconds, so teardown cannot hang on a stalled
            // connection.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await connection.InvokeAsync("EndSession", sessionId, cts.Token);
        }
        catch { }
    }

    private async Task EndClientSessionAsync(string sessionId)
    {
        // The hub call is made only when connected; the local cleanup below always runs.
        try
        {
            if (_connection?.State == HubConnectionState.Connected)
                await _connection.InvokeAsync("EndSession", sessionId);
        }
        finally
        {
            CleanupClientEncryption();
            if (WebRTC != null)
                await WebRTC.CleanupClientP2PAsync();
            IsClientSessionActive = false;
        }
    }
}
