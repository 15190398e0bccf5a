using System;
using System.Collections.Generic;
using System.Text;

namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Error report from Agent or Client
/// </summary>
public class ErrorReport
{
    /// <summary>
    /// Session ID (if in session)
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Device ID (agent or client)
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// Timestamp of error (Unix milliseconds UTC)
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// Error code for categorization
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Error type (Exception, Timeout, ConnectionFailed, etc.)
    /// </summary>
    public string ErrorType { get; set; } = string.Empty;

    /// <summary>
    /// Component that generated error (Agent, Client, Encoder, Network, etc.)
    /// </summary>
    public string Component { get; set; } = string.Empty;

    /// <summary>
    /// Error message (user-friendly)
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Full exception stack trace (if applicable)
    /// </summary>
    public string? StackTrace { get; set; }

    /// <summary>
    /// Inner exception details (if applicable)
    /// </summary>
    public string? InnerException { get; set; }

    /// <summary>
    /// Severity level (Info, Warning, Error, Critical)
    /// </summary>
    public ErrorSeverityLevel Severity { get; set; } = ErrorSeverityLevel.Error;

    /// <summary>
    /// Method/function where error occurred
    /// </summary>
    public string? Method { get; set; }

    /// <summary>
    /// Was this error recovered from (session still continues)?
    /// </summary>
    public bool IsRecovered { get; set; }

    /// <summary>
    /// Additional context (heap sizes, thread counts, etc.)
    /// </summary>
    public Dictionary<string, string>? Context { get; set; }
}
