namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Request for connection approval from agent
/// </summary>
public class ConnectionApprovalRequest
{
    /// <summary>
    /// Unique request ID
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Client ID requesting connection
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Username of the viewer (if authenticated)
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Display name of the viewer
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// IP address of the viewer
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// Requested permission level
    /// </summary>
    public ConnectionPermissionLevel RequestedPermission { get; set; }

    /// <summary>
    /// Timestamp when request was made
    /// </summary>
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// When this request expires if unanswered. Null on servers that predate the
    /// owner-approval timeout; the agent must not close such a prompt locally.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// The remote desktop password resolved from the upstream terminal credential plane
    /// (stored encrypted in the control DB). Allows an agent to compare against its
    /// local-input password without needing the upstream service ticket.
    /// Only set when the requesting viewer's admin identity maps to a terminal operator.
    /// </summary>
    public string? ResolvedRemotePassword { get; set; }
}

/// <summary>
/// Response to connection approval request
/// </summary>
public class ConnectionApprovalResponse
{
    /// <summary>
    /// Request ID this response is for
    /// </summary>
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// Whether the connection was approved
    /// </summary>
    public bool IsApproved { get; set; }

    /// <summary>
    /// Session ID if approved
    /// </summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// Approved permission level (may be less than requested)
    /// </summary>
    public ConnectionPermissionLevel GrantedPermission { get; set; }

    /// <summary>
    /// Reason for denial (if denied)
    /// </summary>
    public string? DenialReason { get; set; }

    /// <summary>
    /// Timestamp of the response
    /// </summary>
    public DateTime RespondedAt { get; set; } = DateTime.UtcNow;
}


/// <summary>
/// Permission levels for remote connections
/// </summary>
public enum ConnectionPermissionLevel
{
    /// <summary>
    /// View only - no input allowed
    /// </summary>
    ViewOnly = 0,

    /// <summary>
    /// Control - full input control
    /// </summary>
    Control = 1,

    /// <summary>
    /// Full access - control plus file transfer and admin functions
    /// </summary>
    FullAccess = 2
}

/// <summary>
/// Approval status for connection requests
/// </summary>
public enum ApprovalStatus
{
    Pending,
    Approved,
    Denied,
    TimedOut,
    Cancelled
}
