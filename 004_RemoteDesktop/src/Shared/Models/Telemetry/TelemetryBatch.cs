using System.Collections.Generic;

namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Batch of telemetry data for transmission
/// </summary>
public class TelemetryBatch
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp of batch (Unix milliseconds UTC)
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// Source component (Agent or Client)
    /// </summary>
    public string Component { get; set; } = string.Empty;

    /// <summary>
    /// Performance metrics (if from Agent)
    /// </summary>
    public List<AgentPerformanceMetrics>? AgentMetrics { get; set; }

    /// <summary>
    /// Performance metrics (if from Client)
    /// </summary>
    public List<ClientPerformanceMetrics>? ClientMetrics { get; set; }

    /// <summary>
    /// Error reports
    /// </summary>
    public List<ErrorReport>? Errors { get; set; }

    /// <summary>
    /// Connection events
    /// </summary>
    public List<ConnectionEventReport>? ConnectionEvents { get; set; }
}
