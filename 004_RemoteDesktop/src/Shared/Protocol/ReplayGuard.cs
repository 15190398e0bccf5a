using RemoteDesktop.Shared.Configuration;
using System;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Prüft Sequenzzahl und Zeitstempel einer Nachricht. Akzeptiert wird nur, was
/// eine höhere Sequenzzahl als die letzte trägt und zeitlich nicht weiter als die
/// erlaubte Abweichung entfernt ist.
/// </summary>
public sealed class ReplayGuard
{
    private readonly TimeSpan _maxSkew;
    private long _lastSeq;

    public ReplayGuard(TimeSpan maxSkew) => _maxSkew = maxSkew;

    public long LastSeq => _lastSeq;

    /// <summary>true = Nachricht darf verarbeitet werden.</summary>
    public bool Check(SignalingEnvelope env, DateTimeOffset now)
    {
        // Seq must strictly increase. Since _lastSeq starts at 0, the first accepted Seq is at
        // least 1.
        if (env.Seq <= _lastSeq)
            return false;

        // The distance is taken both ways: with 10 minutes, a Ts up to 10 minutes in the past or
        // future passes. It is compared in milliseconds, so a Ts beyond the calendar's range is
        // refused like any other stale one.
        if (Math.Abs((double)env.Ts - now.ToUnixTimeMilliseconds()) > _maxSkew.TotalMilliseconds)
            return false;

        // Only a message that passed both checks advances _lastSeq.
        _lastSeq = env.Seq;
        return true;
    }
}
