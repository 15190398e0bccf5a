using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Shared.Models;

public class SessionInfo
{
    /// <summary>
    /// Each instance gets a fresh random id unless one is assigned, including during
    /// deserialization when the payload carries none.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString();
    public string AgentId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Stored in UTC.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Effective session policy.
    /// Defaults to DENY so an uninitialized process can never grant access.
    /// </summary>
    public SessionPolicy Policy { get; set; } = SessionPolicy.DenyAll();

    /// <summary>
    /// Agent enrolment lease generation bound to the active host settings.
    /// </summary>
    public long AgentLeaseGeneration { get; set; }

    /// <summary>
    /// Authenticated account whose remote-view rule authorised this session.
    /// Local-only: never serialized.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public Guid? ViewerUserId { get; set; }

    /// <summary>
    /// The support share invite admitted by the host, if any. Local-only: never serialized.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public Guid? SupportShareId { get; set; }

    /// <summary>
    /// Whether data-plane payload encryption is currently active.
    /// </summary>
    public bool EncryptionActive { get; set; }
}
