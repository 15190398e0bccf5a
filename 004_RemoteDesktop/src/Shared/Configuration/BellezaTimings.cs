namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// How long belleza waits, and for how long it will come back.
/// </summary>
public static class BellezaTimings
{
    /// <summary>
    /// How long a dropped session waits to come back before it is abandoned.
    /// </summary>
    public static readonly System.TimeSpan ResumeWindow = System.TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long belleza waits on resuming before it goes on to dial again.
    /// </summary>
    public static readonly System.TimeSpan ResumeAttempt = System.TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long belleza waits on a direct attempt before it gives up on it and settles
    /// for the relay.
    /// </summary>
    public static readonly System.TimeSpan DirectAttempt = System.TimeSpan.FromSeconds(12);

    /// <summary>
    /// How long belleza waits on the relay before it reports the session could not be
    /// made.
    /// </summary>
    public static readonly System.TimeSpan RelayAttempt = System.TimeSpan.FromSeconds(20);
}
