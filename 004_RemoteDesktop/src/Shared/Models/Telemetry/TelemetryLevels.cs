namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Severity of a reported error
/// </summary>
public enum ErrorSeverityLevel
{
    /// <summary>
    /// Ordered by severity, so threshold comparisons depend on ascending values.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3
}

/// <summary>
/// Rated quality of the network connection
/// </summary>
public enum NetworkQualityLevel
{
    /// <summary>
    /// Ordered worst to best, so comparisons depend on ascending values.
    /// </summary>
    Poor = 0,
    Fair = 1,
    Good = 2,
    Excellent = 3
}
