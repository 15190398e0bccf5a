using System;

namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Connection events (state changes, reconnections)
/// </summary>
public class ConnectionEventReport
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp of event (Unix milliseconds UTC)
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// Type of connection event (Connected, Disconnected, Reconnect, StateChange)
    /// </summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// Severity level (Debug, Info, Warning, Error)
    /// </summary>
    public ErrorSeverityLevel Severity { get; set; }

    /// <summary>
    /// Component that detected the event (Agent, Client)
    /// </summary>
    public string Component { get; set; } = string.Empty;

    /// <summary>
    /// Previous connection state (for state changes)
    /// </summary>
    public string? FromConnectionType { get; set; }

    /// <summary>
    /// New connection state (for state changes)
    /// </summary>
    public string? ToConnectionType { get; set; }

    /// <summary>
    /// Reason for state change or disconnection
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Network address involved in connection attempt
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// TCP/UDP port
    /// </summary>
    public int? Port { get; set; }

    /// <summary>
    /// Connection duration (milliseconds, for Disconnected events)
    /// </summary>
    public long? ConnectionDurationMs { get; set; }

    /// <summary>
    /// If reconnection, which attempt number is this?
    /// </summary>
    public int? ReconnectAttempt { get; set; }

    /// <summary>
    /// Network latency at time of event
    /// </summary>
    public int? LatencyMs { get; set; }
}
