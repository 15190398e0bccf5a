namespace RemoteDesktop.Shared.Services;

/// <summary>
/// Centralizes client reconnect cadence: first retry after 1s, then double
/// until capped at 30 seconds.
/// </summary>
public static class ReconnectBackoff
{
    public const int InitialDelayMs = 1000;
    public const int MaxDelayMs = 30000;

    /// <summary>
    /// Doubles the delay up to 30000 ms; zero or negative restarts at 1000 ms. Example: 1000, 2000,
    /// 4000, 8000, 16000, then 30000 for every later call.
    /// </summary>
    public static int Next(int currentDelayMs)
    {
        if (currentDelayMs <= 0)
            return InitialDelayMs;

        // Widening to long keeps the doubling of values near int.MaxValue from wrapping negative.
        long doubled = (long)currentDelayMs * 2;
        return doubled >= MaxDelayMs ? MaxDelayMs : (int)doubled;
    }
}
