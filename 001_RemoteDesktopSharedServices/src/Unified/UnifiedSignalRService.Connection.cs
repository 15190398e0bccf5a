/*
 * Hub calls for a SignalR service that works both as a client and as an agent. It lists agents and
 * audio devices, runs the key exchange for client and agent sessions, reports monitor changes, and
 * re-registers the agent after a reconnect. The key exchange goes request, then response, then
 * confirm. InitiateKeyExchangeAsync builds the client SecureSessionManager and sends a request.
 * HandleKeyExchangeRequestAsync answers it on the receiving side, and
 * HandleKeyExchangeResponseAsync processes the reply and sends the confirmation. Incoming messages
 * are routed by comparing their session id with _agentSessionId and _clientSessionId, so those
 * fields must be set before the messages arrive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Services;

namespace RemoteDesktop.Shared.Services.Unified;

public partial class UnifiedSignalRService : IAsyncDisposable
{
    /// <summary>
    /// Fetches the list of connected agents from the hub.
    /// Returns an empty list when not connected.
    /// </summary>
    public async Task<List<AgentInfo>> GetAvailableAgentsAsync()
    {
        // A null connection gives a null state, which is not Connected, so both cases return an
        // empty list. Unlike GetAudioDevicesAsync, exceptions from InvokeAsync reach the caller.
        if (_connection?.State != HubConnectionState.Connected)
            return new List<AgentInfo>();

        return await _connection.InvokeAsync<List<AgentInfo>>(
            "GetAvailableAgents", CancellationToken.None);
    }

    /// <summary>
    /// Gets the list of audio output devices from the remote agent.
    /// </summary>
    public async Task<AudioDeviceListResponse?> GetAudioDevicesAsync(string sessionId)
    {
        // Null means either "not connected" or "the call threw"; the caller cannot tell which.
        if (_connection?.State != HubConnectionState.Connected)
            return null;

        try
        {
            return await _connection.InvokeAsync<AudioDeviceListResponse>(
                "GetAudioDevices", sessionId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log($"[CLIENT] Error getting audio devices: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Initiates key exchange with the remote peer
    /// </summary>
    private async Task InitiateKeyExchangeAsync(string sessionId, string? persistentAgentId = null)
    {
        Log($"[CLIENT] Initiating key exchange for session: {sessionId}");
        
        // Reset stall-recovery state for a fresh session initiation.
        _clientStreamStartTicks = Environment.TickCount64;
        _clientEverSecure = false;

        // Dispose old client session before replacing it
        _clientSecureSession?.Dispose();
        
        // Load any previously trusted encryption key for this agent ID.
        byte[]? previouslyTrustedKey = null;
        // With a blank or null agent id no stored key is looked up, and the session starts with no
        // previously trusted key.
        if (!string.IsNullOrWhiteSpace(persistentAgentId))
        {
            previouslyTrustedKey = _trustedPeerIdentityStore.TryGet(persistentAgentId);
        }

        var clientSession = new SecureSessionManager(
            _deviceIdentity,
            _requireAuthenticatedKeyExchange,
            previouslyTrustedKey,
            peerIdentityPublicKeyTrusted: null,
            isInitiator: true);
        // The field is replaced before the connection check, so even after the early return below,
        // _clientSecureSession holds the new session with no exchange started.
        _clientSecureSession = clientSession;

        clientSession.Initialize(sessionId);
        // These handlers are attached after Initialize returns, so they see only state changes
        // raised after that point.
        _clientSecureSession.OnStateChanged += state => Log($"[CLIENT] Encryption state: {state}");
        _clientSecureSession.OnStateChanged += OnClientSecureSessionStateChanged;
        clientSession.OnPeerVerificationRequired += request => Log($"[CLIENT] Peer verification required for {request.EnrollmentBinding}");
        
        if (_connection?.State != HubConnectionState.Connected)
        {
            Log("[CLIENT] ERROR: Connection not connected, cannot initiate key exchange");
            return;
        }
        
        // If building or sending the request fails, the error is only logged; the caller gets a
        // completed task either way.
        try
        {
            var request = _clientSecureSession.CreateKeyExchangeRequest();
            await _connection.InvokeAsync("InitiateKeyExchange", sessionId, request);
            Log("[CLIENT] Key exchange request sent");
        }
        catch (Exception ex)
        {
            Log($"[CLIENT] ERROR initiating key exchange: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Handles key exchange request from peer
    /// </summary>
    private async Task HandleKeyExchangeRequestAsync(string sessionId, KeyExchangeRequest request)
    {
        SecureSessionManager? session = null;
        
        // The agent id is checked first, so if both ids were equal the agent session would be
        // chosen.
        if (sessionId == _agentSessionId)
        {
            // Lock to prevent race with concurrent InitiateAgentEncryptionWithClientIdAsync
            lock (_encryptionLock)
            {
                // Initialize agent encryption if needed (this might be the first time we hear about this session)
                if (_agentSecureSession == null)
                {
                    InitializeAgentEncryption(sessionId);
                }
                // Reading the session inside the lock means it sees either the session created
                // just above or the one made by the concurrent initiation path.
                session = _agentSecureSession;
            }
        }
        else if (sessionId == _clientSessionId)
        {
            // The client session is read without the lock and may be null; that case is logged
            // below.
            session = _clientSecureSession;
        }
        else
        {
            Log($"[ENCRYPTION] Unknown session for key exchange: {sessionId}");
            return;
        }
        
        if (session == null)
        {
            Log($"[ENCRYPTION] No secure session for key exchange: {sessionId}");
            return;
        }
        
        try
        {
            // The response is built even if the connection has dropped; if the state is not
            // Connected it is silently discarded.
            var response = session.ProcessKeyExchangeRequest(request);
            
            if (_connection?.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("SendKeyExchangeResponse", sessionId, response);
                // A rejected response is still sent, so the initiator receives its ErrorMessage.
                if (response.Accepted)
                {
                    Log($"[ENCRYPTION] Key exchange completed for session: {sessionId}");
                }
                else
                {
                    Log($"[ENCRYPTION] Key exchange rejected: {response.ErrorMessage}");
                }
            }
        }
        catch (Exception ex)
        {
            Log($"[ENCRYPTION] Error processing key exchange: {ex.Message}");
        }
    }
    
    private async Task HandleKeyExchangeResponseAsync(string sessionId, KeyExchangeResponse response)
    {
        SecureSessionManager? session = null;
        
        // Unknown session ids leave session null and are logged below as having no session.
        if (sessionId == _agentSessionId)
        {
            session = _agentSecureSession;
        }
        else if (sessionId == _clientSessionId)
        {
            session = _clientSecureSession;
        }
        
        if (session == null)
        {
            Log($"[ENCRYPTION] No session for key exchange response: {sessionId}");
            return;
        }

        // A true result with a confirm sends ConfirmKeyExchange. A true result with no confirm
        // waits if the session is blocked pending approval, and otherwise falls through to the
        // "missing confirmation" log. A false result is a failure.
        if (session.ProcessKeyExchangeResponse(response, out var confirm))
        {
            if (confirm == null
                && session.IsBlockedPendingPeerApproval)
            {
                Log($"[ENCRYPTION] Peer identity awaiting explicit approval: {sessionId}");
                return;
            }

            if (confirm != null && _connection?.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("ConfirmKeyExchange", sessionId, confirm);
                Log($"[ENCRYPTION] Authenticated key exchange confirmed for: {sessionId}");
            }
            else
            {
                Log($"[ENCRYPTION] Missing confirmation or connection for authenticated exchange: {sessionId}");
            }
        }
        else
        {
            Log($"[ENCRYPTION] Key exchange failed: {response.ErrorMessage}");
            
            // Only client-session failures are shown to the user; failures on the agent side are
            // just logged.
            if (sessionId == _clientSessionId)
            {
                ReportError("Authenticated encryption failed. The remote device identity may have changed; verify the device before explicitly re-enrolling it.");
            }
        }
    }

    /// <summary>
    /// Notifies the server that the captured monitor or its resolution changed.
    /// </summary>
    private async Task MonitorChangedAsync(string? sessionId, int monitorIndex, int width, int height)
    {
        // The call does nothing when disconnected; a null sessionId is passed to the hub
        // unchanged.
        if (_connection?.State != HubConnectionState.Connected) return;
        try
        {
            await _connection.InvokeAsync("NotifyMonitorChanged", 
                sessionId, 
                monitorIndex, 
                width, 
                height);
        }
        catch (Exception ex)
        {
            Log($"[AGENT] Error notifying monitor change: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-registers the agent after a SignalR reconnect, retrying with backoff
    /// until registration succeeds, is terminally rejected, or agent mode stops.
    /// </summary>
    private async Task RestoreAgentRegistrationAfterReconnectAsync()
    {
        // The first retry waits 1000 ms, and ReconnectBackoff.Next grows the delay after each
        // failed attempt.
        var retryDelayMs = 1000;

        var retryCts = Volatile.Read(ref _retryCts);
        CancellationToken retryToken;
        try
        {
            // CancellationTokenSource.Token throws ObjectDisposedException once the source is
            // disposed, so a source disposed concurrently is treated as shutdown. A null retry
            // source leaves only the agent-mode token able to cancel.
            retryToken = retryCts?.Token ?? CancellationToken.None;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        var agentModeCts = Volatile.Read(ref _agentModeCts);
        // If agent mode is not running, there is nothing to restore.
        if (agentModeCts == null)
            return;

        CancellationToken agentModeToken;
        try
        {
            agentModeToken = agentModeCts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // Linking the tokens lets either a retry cancellation or agent mode stopping end the
        // registration call, the delay and the loop.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(retryToken, agentModeToken);
        var token = linkedCts.Token;

        while (!token.IsCancellationRequested && !_isDisposed && IsAgentEnabled)
        {
            var delayMs = retryDelayMs;
            // The info is re-read on every pass, so clearing it stops further attempts.
            var agentInfo = _registeredAgentInfo;
            if (agentInfo == null)
                return;

            try
            {
                // If the connection is lost again, the method returns instead of waiting for it.
                if (_connection == null || _connection.State != HubConnectionState.Connected)
                    return;

                await RegisterAsAgentInternalAsync(agentInfo, token);
                Log("[AGENT] Registration restored after SignalR reconnect");
                return;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || !IsAgentEnabled || _isDisposed)
            {
                // Cancellations not caused by shutdown, disposal or agent mode being disabled fall
                // through to the general catch and are retried.
                return;
            }
            catch (AgentRegistrationRejectedException ex) when (ex.IsTerminal)
            {
                Log($"[AGENT] Registration recovery stopped after terminal rejection: {ex.Message}");
                ReportError(ex.Message);
                return;
            }
            catch (AgentRegistrationRejectedException ex)
            {
                // The wait comes from the rejection's RetryAfterUtc compared with the current UTC
                // time, with the current backoff passed as a fallback.
                delayMs = GetRegistrationRetryDelayMs(ex.RetryAfterUtc, DateTime.UtcNow, retryDelayMs);
                Log($"[AGENT] Transient registration rejection: {ex.Message}; retrying in {delayMs}ms");
                ReportError("Agent registration is temporarily unavailable and will retry automatically.");
            }
            catch (Exception ex)
            {
                // Here delayMs still equals retryDelayMs, so the logged wait matches the actual
                // delay.
                Log($"[AGENT] Re-registration failed: {ex.Message}; retrying in {retryDelayMs}ms");
                ReportError("Agent connection was restored, but host registration is still retrying.");
            }

            try
            {
                await Task.Delay(delayMs, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Backoff grows from retryDelayMs, not delayMs, so a server-supplied retry time does
            // not change the next step. For example, 1000 stays the base even after a longer
            // Retry-After wait.
            retryDelayMs = ReconnectBackoff.Next(retryDelayMs);
        }
    }
}
