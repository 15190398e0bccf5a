#pragma warning disable CA1031, CA1416, CA1873 // Unified desktop signaling runs behind user controls; supported-Windows guarded; avoid hot-path parsing/logging costs.
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Services.Unified;

public partial class UnifiedSignalRService
{
    /// <summary>
    /// Requests a key frame to reset decoder state - used when client experiences stalls.
    /// </summary>
    public async Task RequestKeyFrameAsync(string sessionId)
    {
        // Fire-and-forget: SendAsync waits for no hub result, and failures are only logged.
        if (_connection == null || _connection.State != HubConnectionState.Connected)
            return;

        try
        {
            await _connection.SendAsync("RequestKeyFrame", sessionId);
        }
        catch (Exception ex)
        {
            Log($"RequestKeyFrame failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Requests a session with an agent as a client.
    /// </summary>
    public async Task<SessionInfo?> RequestSessionAsync(string agentId, string? persistentAgentId = null)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
            return null;

        var session = await _connection.InvokeAsync<SessionInfo?>("RequestSession", agentId);
        if (session != null)
        {
            // The server picks the host from agentId; if its identity is not the persistent ID the
            // user selected, the session is ended right away and never marked active.
            if (!SessionHostMatchesSelection(session, persistentAgentId))
            {
                await _connection.InvokeAsync("EndSession", session.SessionId);
                ReportError("The server returned a different host identity than the selected device.");
                return null;
            }

            // Client session state is set before the key exchange so that incoming encryption
            // messages for this session are accepted.
            _clientSessionId = session.SessionId;
            _clientAudioReceiveSequence.Activate(session.SessionId);
            IsClientSessionActive = true; // Track session state for client
            // Established authenticated sessions get encrypted automatically.
            // Accept/connect is the explicit approval gesture. No plaintext UI prompt.
            SendAckTrustMarker();

            // Initiate E2E encryption key exchange
            await InitiateClientKeyExchangeAsync(session.SessionId, persistentAgentId);

            // Auto-initiate WebRTC P2P connection if enabled
            if (_enableP2P && WebRTC != null)
            {
                // Fire and forget - don't block session start
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs off the caller's path; a failure leaves the session on the server
                        // relay.
                        await WebRTC.InitializeClientAsync(session.SessionId);
                    }
                    catch (Exception ex)
                    {
                        Log($"[CLIENT] WebRTC init failed (relay continues): {ex.Message}");
                    }
                });
            }
        }

        return session;
    }

    /// <summary>
    /// Requests a viewer session that may remain pending until a human host approves it.
    /// This is intended for U2A connections where the bootstrap code is only a locator.
    /// </summary>
    public async Task<SessionInfo?> RequestSessionWithApprovalAsync(string agentId, string? persistentAgentId = null, CancellationToken cancellationToken = default)
    {
        // The current connection is captured so a reconnect during the wait can be detected by
        // reference and connection ID.
        var generation = _connection;
        if (generation == null || generation.State != HubConnectionState.Connected || IsClientSessionActive ||
            string.IsNullOrWhiteSpace(agentId) || string.IsNullOrWhiteSpace(persistentAgentId))
            return null;

        var pending = new PendingViewerApproval(persistentAgentId);
        // Only one approval can be pending; the compare-exchange claims the slot atomically, and a
        // second caller gets an exception.
        if (Interlocked.CompareExchange(ref _pendingViewerApproval, pending, null) != null)
            throw new InvalidOperationException("A viewer approval request is already pending.");

        string? connectionIdAtRequest = generation.ConnectionId;
        SessionInfo? approvedSession = null;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Two minutes caps the wait for a human to approve, whatever the caller's token allows.
        cts.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            var request = new ConnectionApprovalRequest
            {
                RequestedPermission = ConnectionPermissionLevel.ViewOnly
            };
            var serverView = await generation.InvokeAsync<ConnectionApprovalRequest>(
                "RequestSessionWithApproval", agentId, request, cts.Token);
            pending.BindRequest(serverView);
            DateTime? expiry = serverView?.ExpiresAt;
            TimeSpan? remaining = expiry.HasValue ? expiry.Value - DateTime.UtcNow : null;
            // Tightens the timeout to the server's expiry when that is sooner, e.g. ExpiresAt 45 s
            // from now cancels after 45 s, not 2 min. An expiry already past or beyond 2 min keeps
            // the 2 min cap.
            if (remaining is { } remainingTime &&
                remainingTime > TimeSpan.Zero &&
                remainingTime < TimeSpan.FromMinutes(2))
                cts.CancelAfter(remainingTime);

            // Completed by the approval handler elsewhere; a null result means denied.
            var session = await pending.Completion.WaitAsync(cts.Token);
            // Reject stale terminal results from a synchronous dispatch ack or
            // from a generation that disconnected while we were waiting.
            if (session == null ||
                !ReferenceEquals(generation, _connection) ||
                generation.ConnectionId != connectionIdAtRequest ||
                generation.State != HubConnectionState.Connected ||
                _isDisposed)
                return null;

            cts.Token.ThrowIfCancellationRequested();
            _clientSessionId = session.SessionId;
            _clientAudioReceiveSequence.Activate(session.SessionId);
            IsClientSessionActive = true;
            SendAckTrustMarker();
            await InitiateClientKeyExchangeAsync(session.SessionId, persistentAgentId);
            // The key exchange awaits, so the session may have been ended or replaced meanwhile;
            // then it is not reported as started.
            if (_clientSessionId != session.SessionId || !IsClientSessionActive)
                return null;
            if (_enableP2P && WebRTC != null)
            {
                // Awaited here, unlike in RequestSessionAsync, so the session counts as approved
                // only after the P2P attempt has finished; a failure still leaves the relay in
                // use.
                try { await WebRTC.InitializeClientAsync(session.SessionId); }
                catch (Exception ex) { Log($"[CLIENT] WebRTC init failed (relay continues): {ex.Message}"); }
            }
            // Setting this stops the finally block from cancelling the request and ending the
            // session just handed to the caller.
            approvedSession = session;
            OnClientSessionStarted?.Invoke(session);
            return session;
        }
        catch (OperationCanceledException)
        {
            // The normal timeout/cancellation path directly owns its wire cleanup.
            ReportError("Viewer approval cancelled or expired.");
            return null;
        }
        finally
        {
            // No await before these synchronous shutdown operations: cancel the
            // pending request locally before any disconnect event can race it.
            pending.Cancel();
            // Clears the slot only if it still holds this request, so a later request's state is
            // never wiped.
            Interlocked.CompareExchange(ref _pendingViewerApproval, null, pending);

            // Only send the cancellation while that exact SignalR generation
            // remains connected.
            if (approvedSession == null)
            {
                var cancellationRequestId = pending.RequestId;
                // Without a server request ID there is nothing to cancel; the 5 s timeout keeps
                // cleanup from hanging on a stalled connection.
                if (cancellationRequestId != null && generation.State == HubConnectionState.Connected)
                {
                    try
                    {
                        using var requestCancellationTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        await generation.InvokeAsync(
                            "CancelConnectionRequest", cancellationRequestId, requestCancellationTimeout.Token);
                    }
                    catch { /* connection/timeout cleanup is best-effort */ }
                }

                // Close every session observed for this request.
                foreach (var observedSessionId in pending.ObservedSessionIds)
                    await EndRemoteViewerSessionAsync(generation, observedSessionId);

                // Local encryption and P2P state are torn down only when the active client session
                // is one this request produced.
                if (pending.ObservedSessionIds.Contains(_clientSessionId))
                {
                    CleanupClientEncryption();
                    IsClientSessionActive = false;
                    if (WebRTC != null)
                        await WebRTC.CleanupClientP2PAsync();
                }
            }
        }
    }
}
