/*
 * Registers this device with the hub as an agent and requests file transfers from it, in both
 * cases only while the shared connection is connected. Registration sends the agent info with the
 * stored secret, keeps any new secret the server returns, and records the accepted info. On an ID
 * collision it asks the OnAgentIdConflict handler for new info and retries with the secret
 * cleared. Registration failures end in an exception, while a failed file-transfer request becomes
 * null.
 */
#pragma warning disable CA1031, CA1416, CA1873 // Keep background VPS keepalives/registration progress alive; supported-Windows guarded; avoid hot-path parsing/logging costs.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Services.Unified;

/// <summary>
/// SignalR coordination for hosted agents: authenticated registration and file transfer requests.
/// </summary>
public partial class UnifiedSignalRService
{
    /// <summary>
    /// Registers this device as an agent using secure authentication.
    /// </summary>
    public async Task RegisterSecureAsync(AgentInfo agentInfo, CancellationToken cancellationToken = default)
    {
        // Registration needs a live hub connection, so unlike the file-transfer request, a
        // disconnected state is an error rather than a null result.
        if (_connection == null || _connection.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Cannot register the agent while SignalR is disconnected.");

        AgentInfo currentAgentInfo = agentInfo;

        // Each pass sends the current identity, and only an ID collision with a regenerated
        // identity loops again, so the loop runs at most MaxIdCollisionRetries times.
        for (int collisionAttempt = 0; collisionAttempt < MaxIdCollisionRetries; collisionAttempt++)
        {
            AgentRegistrationResult result;
            try
            {
                result = await _connection.InvokeAsync<AgentRegistrationResult>(
                    "RegisterAgentSecure", currentAgentInfo, _agentSecret, cancellationToken);
                // Checked after the invoke returns, so a cancel or Agent mode being switched off
                // during the round trip discards an otherwise successful result.
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsAgentEnabled)
                    throw new OperationCanceledException("Agent registration was cancelled because Agent mode is disabled.", cancellationToken);

                if (result.Success)
                {
                    Log(result.IsUpdateOnly
                        ? $"[AGENT] Authenticated in update-only mode: {currentAgentInfo.MachineName}"
                        : $"[AGENT] Registered securely as agent: {currentAgentInfo.MachineName}");

                    // A null or empty secret leaves the stored one in place, so later
                    // registrations keep using it.
                    if (!string.IsNullOrEmpty(result.AgentSecret))
                    {
                        _agentSecret = result.AgentSecret;
                        Log($"[AGENT] New agent secret received from server");
                    }

                    // Set only on success, so it reflects the identity the server accepted.
                    _registeredAgentInfo = currentAgentInfo;
                    OnSecureRegistrationComplete?.Invoke(result);
                    return;
                }

                if (result.RequiresNewAgentId)
                {
                    Log($"[AGENT] Agent ID collision for {currentAgentInfo.PersistentAgentId}, regenerating (attempt {collisionAttempt + 1}/3)");

                    var regenerated = OnAgentIdConflict?.Invoke(currentAgentInfo);
                    if (regenerated != null)
                    {
                        currentAgentInfo = regenerated;
                        // The old secret belongs to the old ID, so the next attempt sends null.
                        _agentSecret = null;
                        Log($"[AGENT] Agent secret cleared for new ID: {regenerated.PersistentAgentId}");
                        continue;
                    }

                    Log($"[AGENT] No conflict handler registered, cannot regenerate ID");
                    // When no handler is set or it returns null, the break falls through to the
                    // max-attempts exception below, the same as running out of retries.
                    break;
                }

                Log($"[AGENT] Secure registration failed: {result.Error}");
                throw new AgentRegistrationRejectedException(
                    result.ErrorCode,
                    $"Secure agent registration was rejected ({result.ErrorCode}): {result.Error ?? "unspecified error"}",
                    result.LockedUntil);
            }
            catch (Exception ex)
            {
                // This catch also sees the rejection and cancellation exceptions thrown above; it
                // only logs and rethrows, so nothing is swallowed.
                Log($"[AGENT] RegisterAgentSecure failed closed: {ex.Message}");
                throw;
            }
        }

        // No lock time is known on this path, so none is passed.
        throw new AgentRegistrationRejectedException(
            AgentRegistrationErrorCode.MaxRegenerationAttemptsReached,
            $"Secure agent registration failed after 3 identity-collision attempts.",
            null);
    }

    /// <summary>
    /// Requests a file transfer with the client.
    /// </summary>
    public async Task<FileTransferResponse?> RequestFileTransferAsync(string sessionId, FileTransferRequest request)
    {
        if (_connection == null || _connection.State != HubConnectionState.Connected)
            return null;

        try
        {
            // Any hub error is logged and becomes null, so callers cannot tell a failed request
            // from a disconnected one.
            return await _connection.InvokeAsync<FileTransferResponse>("RequestFileTransfer", sessionId, request);
        }
        catch (Exception ex)
        {
            Log($"[CLIENT] Error requesting file transfer: {ex.Message}");
            return null;
        }
    }
}
