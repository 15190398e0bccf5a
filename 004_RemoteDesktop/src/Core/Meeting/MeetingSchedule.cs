/*
 * Works out a scheduled meeting's current or next occurrence by stepping its first start in the
 * meeting's own zone and converting each step back to UTC. It also maps zones to and from IANA
 * ids. Current jumps close to now, then tests occurrences built by Occurrence and ToUtc one by
 * one.
 */
namespace RemoteDesktop.Core.Meeting;

/// How a scheduled meeting repeats. Repeats are computed in the IANA zone the meeting was
/// scheduled in, so every client reaches the same occurrence across daylight saving.
public static class MeetingSchedule
{
    public const string None = "";
    public const string Daily = "daily";
    public const string Weekdays = "weekdays";
    public const string Weekly = "weekly";
    public const string Monthly = "monthly";

    public static readonly string[] Repeats = [ None, Daily, Weekdays, Weekly, Monthly ];

    /// <summary>
    /// Any value other than the four named repeats, None or unknown text included, counts as a
    /// one-off.
    /// </summary>
    public static bool IsRepeating(string repeat)
        => repeat == Daily || repeat == Weekdays || repeat == Weekly || repeat == Monthly;

    /// The occurrence in progress at <paramref name="nowUtc" /> — from it up to
    /// its start + minutes — or null when there is none. A one-off meeting whose minutes
    /// are over has no occurrence.
    public static DateTime? Current(DateTime firstStartUtc, TimeZoneInfo zone, string repeat,
        int minutes, DateTime nowUtc)
    {
        // Marks the start as UTC without shifting it, whatever kind it came with.
        firstStartUtc = DateTime.SpecifyKind(firstStartUtc, DateTimeKind.Utc);
        // A zero or negative length still gives a one-minute window.
        var length = TimeSpan.FromMinutes(Math.Max(1, minutes));

        // A one-off returns its start even before it begins, as long as its end lies after now.
        if (!IsRepeating(repeat))
            return firstStartUtc + length > nowUtc ? firstStartUtc : null;

        var firstLocal = TimeZoneInfo.ConvertTimeFromUtc(firstStartUtc, zone);
        int start = 0;
        // Jumps close to now, leaving two days of slack and rounding down. For example, 10.5 days
        // after the first start the gap is 8.5, so daily starts at 8 and weekly at 1.
        double gap = (nowUtc - firstStartUtc).TotalDays - 2;

        if (gap > 0)
        {
            start = repeat switch
            {
                Daily => (int)gap,
                Weekdays => (int)(gap / 7) * 5,
                Weekly => (int)(gap / 7),
                _ => (int)(gap / 31),
            };
        }

        // Returns the first of up to 400 occurrences that ends after now, whether it is running or
        // yet to begin.
        for (int n = start; n < start + 400; n++)
        {
            // Stepping in local time keeps a 09:00 meeting at 09:00 local across daylight saving
            // while its UTC instant moves.
            var candidate = ToUtc(Occurrence(firstLocal, repeat, n), zone);

            if (candidate + length > nowUtc)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// n counts from 0, the first occurrence. Monthly steps from the first start each time, so 31
    /// January gives 28 or 29 February for n = 1 and 31 March for n = 2.
    /// </summary>
    public static DateTime Occurrence(DateTime firstLocal, string repeat, int n)
        => repeat switch
        {
            Daily => firstLocal.AddDays(n),
            Weekly => firstLocal.AddDays(7 * n),
            Monthly => firstLocal.AddMonths(n),
            Weekdays => AddWeekdays(firstLocal, n),
            _ => firstLocal,
        };

    /// <summary>
    /// Moves a weekend start to Monday, adds a week per five weekdays, then steps the rest,
    /// skipping weekends. Thursday with n = 3 gives Tuesday.
    /// </summary>
    private static DateTime AddWeekdays(DateTime start, int n)
    {
        var day = start;

        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            day = day.AddDays(1);

        int weeks = n / 5;
        int rest = n % 5;
        day = day.AddDays(7 * weeks);

        while (rest > 0)
        {
            day = day.AddDays(1);

            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                rest--;
        }

        return day;
    }

    /// The UTC instant of a local time in a zone. Occurrences that fall into the spring-forward
    /// gap are pushed past it.
    public static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
    {
        // ConvertTimeToUtc throws for a Local or Utc kind paired with a different zone, so the
        // kind is cleared.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

        // A skipped time such as 02:30 on a spring-forward night becomes 03:30.
        if (zone.IsInvalidTime(local))
            local = local.AddHours(1);

        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    /// The zone as an IANA id a meeting can be scheduled in (null without one).
    public static string? IanaId(TimeZoneInfo zone)
    {
        // Windows ids are mapped, giving null when no IANA id matches.
        if (zone.HasIanaId)
            return zone.Id;

        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out string? iana) ? iana : null;
    }

    /// The zone an IANA id names, or the machine's when the id is empty or unknown.
    public static TimeZoneInfo Zone(string? id)
    {
        // A blank or unknown id, or a corrupt zone, falls back to the machine's zone instead of
        // throwing.
        if (!string.IsNullOrWhiteSpace(id))
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
            }
        }

        return TimeZoneInfo.Local;
    }
}
