using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.P2P;

/// <summary>
/// Per-attempt answer waits the viewer gives the counterpart's walk. A first
/// attempt in a session without a relay gets 30 s.
/// </summary>
public static class P2PTimeouts
{
    public static TimeSpan For(SessionStartedPayload session, int generation, RelayInfo? relay)
    {
        // Order matters: a supplied relay wins, then a relay-capable session gets DirectAttempt
        // whatever the generation, and only then does the generation choose.
        if (relay is not null) return BellezaTimings.RelayAttempt;
        if (session.RelayAvailable) return BellezaTimings.DirectAttempt;
        return generation <= 0 ? TimeSpan.FromSeconds(30) : BellezaTimings.ResumeAttempt;
    }
}
