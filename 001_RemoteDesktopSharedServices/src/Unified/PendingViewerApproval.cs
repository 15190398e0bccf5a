/*
 * Matches an approval request, the service's approval response for it and a session reported by
 * the host, and completes one task with that session or with null. BindRequest, ReceiveResponse
 * and ReceiveSession each store their input under one lock and then call Evaluate, so the three
 * can arrive in any order. A session is produced only when the bound request has an approved
 * response naming a stored session whose policy passes every check. Invalid input, expiry,
 * overflow or Cancel closes the instance with a null result, and later input is ignored.
 */
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Services.Unified;

/// <summary>
/// Joins the explicit service-mediated response and the host-observed session only when both
/// reference the same selected host. Endpoint IDs are unauthenticated rendezvous values; they
/// must never be the sole authority that activates a remote-control session.
/// </summary>
internal sealed class PendingViewerApproval
{
    private readonly object _gate = new();
    private readonly string _persistentAgentId;
    private readonly Dictionary<string, ConnectionApprovalResponse> _responses = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SessionInfo> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside TrySetResult
    /// while _gate is still held.
    /// </summary>
    private readonly TaskCompletionSource<SessionInfo?> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private ConnectionApprovalRequest? _request;
    /// <summary>
    /// Set once a result is chosen, whether a session or null, and never cleared.
    /// </summary>
    private bool _closed;

    public PendingViewerApproval(string persistentAgentId) => _persistentAgentId = persistentAgentId;

    public Task<SessionInfo?> Completion => _completion.Task;
    public string? RequestId { get { lock (_gate) return _request?.RequestId; } }
    /// <summary>
    /// Copies the keys under the lock so callers never enumerate the live dictionary.
    /// </summary>
    public string[] ObservedSessionIds { get { lock (_gate) return _sessions.Keys.ToArray(); } }

    public void BindRequest(ConnectionApprovalRequest request)
    {
        lock (_gate)
        {
            if (_closed) return;
            // A request that expires exactly now is already rejected, and rejection ends the whole
            // approval.
            if (request is null || string.IsNullOrWhiteSpace(request.RequestId) ||
                request.RequestId.Length > 128 || request.ExpiresAt <= DateTime.UtcNow) { CancelCore(); return; }
            // A later call replaces the binding, and Evaluate looks up only this RequestId.
            _request = request;
            Evaluate();
        }
    }

    public bool ReceiveResponse(ConnectionApprovalResponse response)
    {
        lock (_gate)
        {
            if (_closed)
            {
                // After closing, true only when this response repeats the approved decision behind
                // the completed session. IsCompletedSuccessfully is checked before Result, so
                // reading Result cannot block.
                return _request?.RequestId == response.RequestId && response.IsApproved &&
                       _completion.Task.IsCompletedSuccessfully &&
                       _completion.Task.Result is { } existing &&
                       existing.SessionId == response.SessionId;
            }
            // Before a request is bound, any well-formed ID is kept; after binding, only the
            // matching ID is kept.
            if (string.IsNullOrWhiteSpace(response.RequestId) || response.RequestId.Length > 128 ||
                (_request is not null && response.RequestId != _request.RequestId)) return false;
            // At most one decision per request identifier is retained, and the decision set
            // stays bounded while the request binding or late session updates race.
            if (_responses.Count >= 16 && !_responses.ContainsKey(response.RequestId)) { CancelCore(); return false; }
            // The first response per ID wins; a later duplicate is dropped but still returns true.
            _responses.TryAdd(response.RequestId, response);
            Evaluate();
            return true;
        }
    }

    public void ReceiveSession(SessionInfo session)
    {
        lock (_gate)
        {
            if (_closed || string.IsNullOrWhiteSpace(session.SessionId) || session.SessionId.Length > 128) return;
            // A 17th distinct session ID cancels, while a known ID is overwritten, so updates to a
            // session are allowed.
            if (_sessions.Count >= 16 && !_sessions.ContainsKey(session.SessionId)) { CancelCore(); return; }
            _sessions[session.SessionId] = session;
            Evaluate();
        }
    }

    public void Cancel() { lock (_gate) CancelCore(); }
    /// <summary>
    /// TrySetResult lets only the first result stand, so a repeated or late Cancel changes nothing.
    /// </summary>
    private void CancelCore() { _closed = true; _completion.TrySetResult(null); }

    private void Evaluate()
    {
        // Waits until the bound request and its response are both present.
        if (_request is null || !_responses.TryGetValue(_request.RequestId, out var response)) return;
        if (!response.IsApproved || string.IsNullOrWhiteSpace(response.SessionId) ||
            _request.ExpiresAt <= DateTime.UtcNow) { CancelCore(); return; }
        // Waits for the session named by the approved response.
        if (!_sessions.TryGetValue(response.SessionId, out var session)) return;
        var policy = session.Policy;
        // A failing policy cancels at once rather than waiting for a later update of the same
        // session.
        if (!session.IsActive || policy is null || policy.SessionId != session.SessionId || policy.Version != SessionPolicy.CurrentVersion ||
            policy.AgentLeaseGeneration <= 0 || policy.ExpiresAtUtc <= DateTime.UtcNow || !policy.CanView ||
            !policy.HasValidDigest() || !HostMatches(session, _persistentAgentId))
        {
            CancelCore();
            return;
        }
        _closed = true;
        _completion.TrySetResult(session);
    }

    internal static bool HostMatches(SessionInfo session, string selectedId)
    {
        // Removes hyphens and spaces and uppercases, so "ab-cd 12" and "ABCD12" match.
        static string Normalize(string value) =>
            value.Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        var policyHost = session.Policy?.HostPersistentAgentId;
        // The length check rejects a selected ID made only of hyphens.
        return !string.IsNullOrWhiteSpace(policyHost) && !string.IsNullOrWhiteSpace(selectedId) &&
               Normalize(selectedId).Length > 0 && Normalize(policyHost) == Normalize(selectedId);
    }
}
