namespace RemoteDesktop.Shared.Models;

/// <summary>
/// The hub's answer to RegisterAgentSecure.
/// </summary>
public class AgentRegistrationResult
{
    public bool Success { get; set; }
    /// <summary>The agent was already known; only its details were updated.</summary>
    public bool IsUpdateOnly { get; set; }
    /// <summary>A rotated per-agent secret to present from now on, if the server issued one.</summary>
    public string? AgentSecret { get; set; }
    public string? TemporaryPassword { get; set; }
    /// <summary>The persistent agent ID collides with another device's.</summary>
    public bool RequiresNewAgentId { get; set; }
    public string? Error { get; set; }
    public AgentRegistrationErrorCode ErrorCode { get; set; }
    public bool IsLockedOut { get; set; }
    public DateTime? LockedUntil { get; set; }
}
