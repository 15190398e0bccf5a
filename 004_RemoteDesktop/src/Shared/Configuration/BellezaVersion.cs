namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// The version of this build and the date it stops working.
/// </summary>
public static class BellezaVersion
{
    /// <summary>
    /// Display repeats this number and must be changed with it; ExpiresAt is separate and does not
    /// follow a version bump.
    /// </summary>
    public const string Number = "1.86";
    public const string Display = "V 1.86";

    /// <summary>
    /// When this build stops working: the start of 31 December 2026, UTC+01:00.
    /// </summary>
    public static readonly System.DateTimeOffset ExpiresAt =
        new(2026, 12, 31, 0, 0, 0, System.TimeSpan.FromHours(1));

    /// <summary>
    /// Whether this build has passed its date.
    /// </summary>
    public static bool IsExpired(System.DateTimeOffset now) => now >= ExpiresAt;
}
