using System;
using System.Collections.Generic;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Models
{
    public class AgentInfo
    {
        public string AgentId { get; set; } = string.Empty;

        /// <summary>
        /// Machine-stable ID persisted by the agent (policy.json). Used by the
        /// server to reclaim and update an existing DB record for a returning
        /// agent rather than creating a duplicate, and to enforce unassigned-
        /// support-grant scope binding by agent identity instead of ConnectionId.
        /// </summary>
        public string PersistentAgentId { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string OperatingSystem { get; set; } = string.Empty;
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public bool IsAvailable { get; set; } = true;
        public DateTime ConnectedAt { get; set; }

        /// <summary>
        /// Monitor information for multi-monitor support
        /// </summary>
        public List<MonitorInfo> Monitors { get; set; } = new();

        /// <summary>
        /// Number of monitors (derived from the Monitors collection)
        /// </summary>
        public int MonitorCount => Monitors.Count;

        /// <summary>
        /// Index of currently selected monitor (0-based)
        /// </summary>
        public int SelectedMonitorIndex { get; set; } = -1; // -1 = all monitors / no selection

        /// <summary>
        /// When true, the connecting client is only allowed to push an update
        /// or check version. All other hub methods reject the invocation. Set
        /// by AuthenticateUpdater and stored on the connection's state.
        /// Not serialized — internal server-side flag only.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsUpdateOnly { get; set; } = false;

        /// <summary>
        /// Whether this agent requires user approval for connections.
        /// Communicated from agent to server during registration.
        /// </summary>
        public bool RequiresApproval { get; set; } = false;

        /// <summary>
        /// Advertised feature support. Null when the agent did not
        /// include the capabilities block (older agents); reads through
        /// this to a conservative Legacy() default.
        /// </summary>
        public AgentCapabilities? Capabilities { get; set; }

        /// <summary>Normalized persistent ID - set server-side, not from client.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string NormalizedPersistentAgentId { get; set; } = string.Empty;

        /// <summary>
        /// Monotonically increasing generation number for this agent's database entry.
        /// Incremented on each new agent connection to prevent old disconnect handlers
        /// from marking a newer connection as offline. Cannot be forged by clients.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public long LeaseGeneration { get; set; }
    }

    /// <summary>
    /// Tracks a pending approval request server-side.
    /// </summary>
    public class PendingApprovalRequest
    {
        public ConnectionApprovalRequest Request { get; set; } = new();
        public string AgentConnectionId { get; set; } = string.Empty;
        public string AgentId { get; set; } = string.Empty;
        /// <summary>
        /// Completed by whoever wins TrySetStatus; callers that lose the race must not complete it.
        /// </summary>
        public TaskCompletionSource<ConnectionApprovalResponse> CompletionSource { get; set; } = new();
        public CancellationTokenSource TimeoutCts { get; } = new();
        public ApprovalStatus Status { get; set; }
        public Guid? ViewerUserId { get; set; }
        public SessionPolicy? PolicyCeiling { get; set; }
        public Guid? SupportGrantShareId { get; set; }
        /// <summary>
        /// Guards Status transitions; writing Status directly through the setter bypasses this
        /// lock.
        /// </summary>
        public readonly object StatusLock = new();

        /// <summary>
        /// First caller wins the terminal transition. Duplicate responses,
        /// timeout, cancellation, and disconnect cleanup cannot both complete
        /// a request or send two agent-visible outcomes.
        /// </summary>
        public bool TrySetStatus(ApprovalStatus newStatus)
        {
            // Cancelling TimeoutCts inside the lock stops the pending timeout once any terminal
            // status wins. Only the Pending state can transition, so each request changes at most
            // once.
            lock (StatusLock)
            {
                if (Status != ApprovalStatus.Pending) return false;
                Status = newStatus;
                TimeoutCts.Cancel();
                return true;
            }
        }
    }
}
