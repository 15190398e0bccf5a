/*
 * Accepts a sequence number only when it belongs to the single active session and is greater than
 * the last one accepted, which rejects replays and out-of-order messages. One lock serializes
 * Activate, TryAccept and Deactivate.
 */
namespace RemoteDesktop.Shared.Security;

public sealed class SessionSequenceGuard
{
    private readonly object _sync = new();
    private string? _activeSessionId;
    private long _lastSequence;

    public void Activate(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        lock (_sync)
        {
            _activeSessionId = sessionId;
            // Restarting at 0 means the first accepted number in a new session can be 1.
            _lastSequence = 0;
        }
    }

    public bool TryAccept(string sessionId, long sequence)
    {
        // Zero and negative numbers are rejected before the lock is taken.
        if (string.IsNullOrWhiteSpace(sessionId) || sequence <= 0) return false;
        lock (_sync)
        {
            if (!string.Equals(_activeSessionId, sessionId, StringComparison.Ordinal) || sequence <= _lastSequence)
                return false;
            _lastSequence = sequence;
            return true;
        }
    }

    public void Deactivate(string expectedSessionId)
    {
        if (string.IsNullOrWhiteSpace(expectedSessionId)) return;
        lock (_sync)
        {
            // A late Deactivate for an older session leaves a newer active session untouched.
            if (!string.Equals(_activeSessionId, expectedSessionId, StringComparison.Ordinal)) return;
            _activeSessionId = null;
            _lastSequence = 0;
        }
    }
}
