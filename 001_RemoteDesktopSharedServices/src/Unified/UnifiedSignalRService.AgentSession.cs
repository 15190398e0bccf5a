/*
 * Runs the hub calls for both ends of a remote-desktop session over one shared SignalR connection.
 * A controller requests a session by device ID and password, rejects any session whose host
 * differs from the one it selected, and then starts key exchange and, optionally, WebRTC
 * negotiation. Peer identity verification asks every local approver in turn, enrolls the approved
 * key, and confirms only if the secure session is still current; otherwise it closes the session.
 * The reconnect loop rebuilds the connection and its WebRTC service under
 * `_connectionLifecycleGate`, then re-registers the agent outside that gate.
 */
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;
using System.Linq;
using System.Text.Json;

namespace RemoteDesktop.Shared.Services.Unified;

public partial class UnifiedSignalRService
{
    // ==================== CONTROLLER METHODS ====================

    public async Task<SessionInfo?> RequestSessionWithCredentialsAsync(
        string agentId,
        string password)
    {
        // Returns null without calling the hub when the connection is missing or not yet
        // connected.
        if (_connection?.State != HubConnectionState.Connected)
            return null;

        try
        {
            // Strips dashes and spaces so a displayed ID such as "123-456 789" is sent as
            // "123456789". The same value is used for the host check and the key exchange.
            var normalizedAgentId = agentId.Replace("-", "").Replace(" ", "");
            var session = await _connection.InvokeAsync<SessionInfo>(
                "RequestSessionWithCredentials", normalizedAgentId, password);

            if (session != null)
            {
                // The hub may return a session for a different host. Such a session is ended on
                // the hub, and the caller gets null, as if no session had been granted.
                if (!SessionHostMatchesSelection(session, normalizedAgentId))
                {
                    await _connection.InvokeAsync("EndSession", session.SessionId);
                    return null;
                }

                // The session ID and active flag are set before key exchange starts, so the
                // identity check in `VerifyPeerIdentityAsync` can compare against
                // `_clientSessionId`.
                _clientSessionId = session.SessionId;
                _clientAudioReceiveSequence.Activate(session.SessionId);
                IsClientSessionActive = true;
                SendAckTrustMarker();

                await InitiateClientKeyExchangeAsync(session.SessionId, normalizedAgentId);
                // Negotiation is not awaited. The session is returned while WebRTC setup runs on
                // the thread pool, tied to the connection lifecycle token.
                if (_enableP2P && WebRTC is not null)
                    _ = Task.Run(() => StartWebRtcNegotiationAsync(
                        session, _connectionLifecycleCancellation.Token));
            }

            return session;
        }
        catch (Exception ex)
        {
            Log($"[CLIENT] Error requesting session with credentials: {ex.Message}");
            return null;
        }
    }
    /// <summary>
    /// Approves or rejects the remote peer's identity key for the given secure session. Every exit
    /// that leaves `approved` false, including exceptions and timeouts, reaches the finally block,
    /// which rejects the identity and ends the hub session.
    /// </summary>
    private async Task VerifyPeerIdentityAsync(
        SecureSessionManager secureSession,
        PeerVerificationRequest request,
        string sessionId,
        bool isAgentRole,
        string persistentAgentId)
    {
        bool approved = false;
        PeerIdentityRejectionReason reason = default;
        try
        {
            try
            {
                // The controller side pins the key to the agent ID, so it needs a non-blank
                // `persistentAgentId`. The agent side trusts the controller key without an ID.
                if (!isAgentRole && string.IsNullOrWhiteSpace(persistentAgentId))
                    throw new InvalidOperationException("A stable, locally selected device ID is required for enrollment.");
                var handler = OnPeerVerificationRequired;
                var approvers = handler?.GetInvocationList()
                    .Cast<Func<PeerVerificationRequest, Task<bool>>>().ToArray();
                // The pattern is true both when no handler is subscribed and when the invocation
                // list is empty.
                if (approvers is not { Length: > 0 })
                    throw new InvalidOperationException("No local peer-verification UI is available.");
                // One two-minute budget covers all approvers together, not each one. If it runs
                // out, `WaitAsync` throws `OperationCanceledException`, which is recorded as
                // `TimedOut`.
                using var approvalTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                foreach (var approver in approvers)
                {
                    approved = await approver(request).WaitAsync(approvalTimeout.Token).ConfigureAwait(false);
                    // Approvers are asked one at a time, and the first refusal stops the loop. For
                    // example, with three approvers where the second returns false, the third is
                    // never asked.
                    if (!approved) break;
                }
                // A plain refusal exits here with `reason` still at its default value, which the
                // finally block passes to `RejectPeerIdentity`.
                if (!approved)
                    return;
                if (!(isAgentRole
                    ? _trustedControllerIdentityStore.Trust(request.IdentityPublicKey)
                    : _trustedPeerIdentityStore.TrustOrVerify(
                        persistentAgentId, request.IdentityPublicKey)))
                    throw new InvalidOperationException(
                        "The approved identity conflicts with an existing enrollment.");
                // The approval may have taken minutes, so under `_encryptionLock` the code checks
                // that both the session object and its ID are still the active ones for this role.
                // A replaced session is reported as `SessionChanged`.
                lock (_encryptionLock)
                {
                    var activeSession = isAgentRole ? _agentSecureSession : _clientSecureSession;
                    var activeSessionId = isAgentRole ? _agentSessionId : _clientSessionId;
                    if (!ReferenceEquals(activeSession, secureSession) ||
                        activeSessionId != sessionId)
                    {
                        reason = PeerIdentityRejectionReason.SessionChanged;
                        approved = false;
                        return;
                    }
                }
                if (!secureSession.ApprovePeerIdentity(out var confirm))
                {
                    reason = PeerIdentityRejectionReason.SessionChanged;
                    approved = false;
                    return;
                }
                // A non-null confirm payload must still be sent to the hub. If the connection
                // dropped meanwhile, the resulting exception becomes `VerificationFailed`.
                if (confirm != null)
                {
                    if (_connection?.State != HubConnectionState.Connected)
                        throw new InvalidOperationException(
                            "The signaling connection ended during identity approval.");
                    await _connection.InvokeAsync("ConfirmKeyExchange", sessionId, confirm)
                        .ConfigureAwait(false);
                }
                Log($"[ENCRYPTION] Peer identity approved: {request.Fingerprint}; SAS={request.Sas}");
            }
            catch (OperationCanceledException)
            {
                reason = PeerIdentityRejectionReason.TimedOut;
                approved = false;
            }
            catch (Exception ex)
            {
                reason = PeerIdentityRejectionReason.VerificationFailed;
                approved = false;
                Log($"[ENCRYPTION] Peer identity verification failed: {ex.Message}");
            }
        }
        finally
        {
            if (!approved)
            {
                secureSession.RejectPeerIdentity(reason);
                ReportError("Peer identity was not approved; the session was closed before desktop data was exchanged.");
                try
                {
                    // Closing the session is best effort: it is skipped when disconnected, and
                    // failures are only logged.
                    if (_connection?.State == HubConnectionState.Connected)
                        await _connection.InvokeAsync("EndSession", sessionId)
                            .ConfigureAwait(false);
                }
                catch (Exception ex) { Log($"[ENCRYPTION] Failed to close rejected peer session: {ex.Message}"); }
            }
        }
    }
    /// <summary>
    /// Retries until one attempt succeeds, the token is cancelled or the service is disposed. Each
    /// attempt waits first, so the first rebuild happens after 1000 ms. After each failure the
    /// delay is replaced by `ReconnectBackoff.Next`.
    /// </summary>
    private async Task RetryReconnectLoopAsync(CancellationToken ct)
    {
        var delayMs = 1000;
        var attempt = 0;

        while (!ct.IsCancellationRequested && !_isDisposed)
        {
            attempt++;
            try
            {
                await Task.Delay(delayMs, ct);
                if (ct.IsCancellationRequested || _isDisposed)
                    return;

                Log($"[RETRY] Attempt #{attempt} after {delayMs}ms — rebuilding connection...");
                OnConnectionStateChanged?.Invoke("Reconnecting...");

                await _connectionLifecycleGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // If another path has already reconnected, nothing is rebuilt, but the attempt
                    // still counts as a success and the agent is re-registered.
                    if (_connection?.State != HubConnectionState.Connected)
                    {
                        if (_connection != null)
                        {
                            try { await _connection.DisposeAsync().ConfigureAwait(false); }
                            catch { }
                        }

                        var connection = BuildConnection(_accessToken);
                        _connection = connection;
                        // Events are wired before `StartAsync`, so handlers are in place before
                        // the connection starts receiving.
                        WireConnectionEvents(connection);
                        await connection.StartAsync(ct).ConfigureAwait(false);

                        if (WebRTC != null)
                        {
                            try { await WebRTC.DisposeAsync().ConfigureAwait(false); }
                            catch { }
                        }
                        // The WebRTC service is bound to a connection, so the old one is disposed
                        // and a new one is created for the rebuilt connection.
                        WebRTC = CreateWebRtcService(connection);
                    }

                    Log($"[RETRY] Reconnected on attempt #{attempt} with ID: {_connection?.ConnectionId}");
                    OnConnectionStateChanged?.Invoke("Connected");
                }
                finally
                {
                    _connectionLifecycleGate.Release();
                }

                if (IsAgentEnabled && _registeredAgentInfo != null)
                {
                    Log("[RETRY] Re-registering agent after reconnect...");
                    // `_agentModeCts` can be swapped or cleared by other threads, hence the
                    // volatile read. A null value means agent mode stopped and there is nothing to
                    // re-register.
                    var agentModeCts = Volatile.Read(ref _agentModeCts);
                    if (agentModeCts == null)
                        return;

                    CancellationToken agentToken;
                    try
                    {
                        // Reading `Token` from a disposed source throws `ObjectDisposedException`,
                        // which is treated the same as agent mode having ended.
                        agentToken = agentModeCts.Token;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }

                    try
                    {
                        await RegisterAsAgentInternalAsync(_registeredAgentInfo, agentToken);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsAgentEnabled || _isDisposed)
                    {
                        return;
                    }
                    catch (AgentRegistrationRejectedException ex) when (ex.IsTerminal)
                    {
                        Log($"[AGENT] Registration recovery stopped after terminal rejection: {ex.Message}");
                        ReportError(ex.Message);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log($"[AGENT] Registration after reconnect failed: {ex.Message}; starting registration recovery");
                        ReportError("Connection was restored, but host registration is still retrying.");
                        StartAgentRegistrationRecovery();
                        return;
                    }
                }

                // Reaching this point ends the loop. Registration failures are handed to the
                // recovery path instead of being retried here.
                return;
            }
            catch (OperationCanceledException)
            {
                Log("[RETRY] Cancelled — exiting loop.");
                return;
            }
            catch (Exception ex)
            {
                // Only failures of the connection rebuild itself reach this catch and lengthen the
                // delay.
                var nextDelay = ReconnectBackoff.Next(delayMs);
                Log($"[RETRY] Attempt #{attempt} failed: {ex.Message}. Next delay: {nextDelay}ms");
                delayMs = nextDelay;
            }
        }
    }
    public async Task SendMonitorSelectionAsync(string sessionId, int monitorIndex)
    {
        // When not connected, the selection is dropped silently; hub exceptions propagate to the
        // caller.
        if (_connection?.State != HubConnectionState.Connected)
            return;

        await _connection.InvokeAsync("SelectMonitor", sessionId, monitorIndex);
    }

    // ==================== AGENT METHODS ====================

    /// <summary>
    /// Send audio device list to controller
    /// </summary>
    public async Task SendAudioDeviceListAsync(string sessionId, AudioDeviceListResponse response)
    {
        if (_connection?.State != HubConnectionState.Connected)
            return;

        // Unlike the monitor selection, hub errors here are logged and swallowed, so callers never
        // see a failure.
        try
        {
            await _connection.InvokeAsync("SendAudioDeviceList", sessionId, response);
        }
        catch (Exception ex)
        {
            Log($"[AGENT] Error sending audio device list: {ex.Message}");
        }
    }
}
