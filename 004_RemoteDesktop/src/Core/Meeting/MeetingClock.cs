/*
 * Decides when the meeting countdown appears and formats the remaining time as text.
 */
namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// How a meeting's time allowance is displayed. Kept away from the UI toolkits
/// so it can be unit tested and reused by both platforms.
/// </summary>
public static class MeetingClock
{
    /// <summary>The countdown is only shown once the meeting is about to end.</summary>
    public static readonly TimeSpan ShowWithin = TimeSpan.FromHours(2);

    /// <summary>
    /// Exactly two hours left already shows the countdown, and so does a negative remainder.
    /// </summary>
    public static bool ShowCountdown(TimeSpan left) => left <= ShowWithin;

    /// <summary>"m:ss" under an hour, "h:mm:ss" from an hour up. Never negative.</summary>
    public static string Format(TimeSpan left)
    {
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Hours are truncated, not rounded: 1 h 5 min 3 s gives "1:05:03", 26 h gives "26:00:00",
        // and 59 min 7 s gives "59:07".
        return left.TotalHours >= 1
            ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
            : $"{left.Minutes:00}:{left.Seconds:00}";
    }
}
