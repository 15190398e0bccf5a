/*
 * Builds and checks an immutable capability set for one session. Create maps a requested and a
 * maximum permission level to capability flags and stamps a SHA-256 digest over every field.
 * BindToSession adds session and host identifiers and recomputes the digest. RestrictTo validates
 * the policy, derives a narrower one through Create, and re-binds it. HasValidDigest recomputes
 * the digest and compares it, so any field changed through a with-expression without recomputing
 * the digest makes RestrictTo return DenyAll.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Immutable capability policy for a remote session.
/// </summary>
public sealed record SessionPolicy
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Version is part of the digest, and RestrictTo denies any policy whose Version differs from
    /// CurrentVersion.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public bool CanView { get; init; }
    public bool CanControl { get; init; }
    public bool CanClipboardRead { get; init; }
    public bool CanClipboardWrite { get; init; }
    public bool CanTransferFiles { get; init; }
    public bool CanAudio { get; init; }
    public bool CanSas { get; init; }

    /// <summary>
    /// May blank the host's display (out-of-band privacy). Granted at Control+.
    /// </summary>
    public bool CanBlankScreen { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public ConnectionPermissionLevel RequestedPermission { get; init; }
    public ConnectionPermissionLevel GrantedPermission { get; init; }
    public string GrantSource { get; init; } = string.Empty;
    public long AgentLeaseGeneration { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public string HostPersistentAgentId { get; init; } = string.Empty;
    public string PolicyDigest { get; init; } = string.Empty;

    /// <summary>
    /// Capability values not listed here map to false.
    /// </summary>
    public bool Allows(SessionCapability capability) =>
        capability switch
        {
            SessionCapability.View => CanView,
            SessionCapability.Control => CanControl,
            SessionCapability.ClipboardRead => CanClipboardRead,
            SessionCapability.ClipboardWrite => CanClipboardWrite,
            SessionCapability.TransferFiles => CanTransferFiles,
            SessionCapability.Audio => CanAudio,
            SessionCapability.SecureAttention => CanSas,
            SessionCapability.BlankScreen => CanBlankScreen,
            _ => false
        };

    public static SessionPolicy Create(
        ConnectionPermissionLevel requestedPermission,
        ConnectionPermissionLevel maximumGrantedPermission,
        DateTime expiresAtUtc,
        string grantSource,
        long agentLeaseGeneration,
        bool allowFileTransfer = true,
        bool allowClipboard = true,
        bool allowAudio = true)
    {
        // Both levels must be defined enum members; the exception names requestedPermission even
        // when the maximum is the invalid one.
        if (!Enum.IsDefined(requestedPermission) || !Enum.IsDefined(maximumGrantedPermission))
            throw new ArgumentOutOfRangeException(nameof(requestedPermission));
        ArgumentException.ThrowIfNullOrWhiteSpace(grantSource);

        // Higher tiers are capped at Control+; never silently over-request authority
        // while preserving the requested level for diagnostics.
        var request = (ConnectionPermissionLevel)Math.Min((int)requestedPermission, (int)ConnectionPermissionLevel.FullAccess);
        var granted = (ConnectionPermissionLevel)Math.Min((int)request, (int)maximumGrantedPermission);
        // Local and Unspecified kinds go through ToUniversalTime, which treats Unspecified as
        // local time.
        var expiry = expiresAtUtc.Kind == DateTimeKind.Utc ? expiresAtUtc : expiresAtUtc.ToUniversalTime();
        bool control = granted >= ConnectionPermissionLevel.Control;
        bool controlPlus = granted >= ConnectionPermissionLevel.FullAccess;
        // CanView is always true, and CanAudio depends only on allowAudio, not on the granted
        // level.
        var policy = new SessionPolicy
        {
            CanView = true,
            CanControl = control,
            CanClipboardRead = controlPlus && allowClipboard,
            CanClipboardWrite = controlPlus && allowClipboard,
            CanTransferFiles = controlPlus && allowFileTransfer,
            CanAudio = allowAudio,
            CanSas = controlPlus,
            CanBlankScreen = controlPlus,
            ExpiresAtUtc = expiry,
            RequestedPermission = request,
            GrantedPermission = granted,
            GrantSource = grantSource,
            AgentLeaseGeneration = agentLeaseGeneration
        };
        // The digest is computed while SessionId and HostPersistentAgentId are still empty;
        // BindToSession recomputes it once they are set.
        return policy with { PolicyDigest = ComputeDigest(policy) };
    }

    /// <summary>
    /// Reduces this policy to the intersection of its recorded permission and
    /// the supplied ceiling. An invalid, expired or tampered policy yields
    /// <see cref="DenyAll"/>; a session binding is preserved.
    /// </summary>
    public SessionPolicy RestrictTo(ConnectionPermissionLevel maximumPermission)
    {
        // A DenyAll policy fails here on CanView alone. Any failure returns a fresh DenyAll, which
        // drops the session binding.
        if (Version != CurrentVersion || !CanView || ExpiresAtUtc <= DateTime.UtcNow || !HasValidDigest())
            return DenyAll();
        // Flags are rebuilt through Create rather than copied, so the ceiling lowers the granted
        // level and Create re-derives the capability flags from it. Clipboard carries forward only
        // when both read and write were set.
        var restricted = Create(
            RequestedPermission,
            (ConnectionPermissionLevel)Math.Min((int)GrantedPermission, (int)maximumPermission),
            ExpiresAtUtc,
            GrantSource,
            AgentLeaseGeneration,
            CanTransferFiles,
            CanClipboardRead && CanClipboardWrite,
            CanAudio);
        // The binding is re-applied only when both identifiers are present.
        if (!string.IsNullOrWhiteSpace(SessionId) && !string.IsNullOrWhiteSpace(HostPersistentAgentId))
            return restricted.BindToSession(SessionId, HostPersistentAgentId);
        return restricted;
    }

    /// <summary>
    /// Binds an active capability grant to one Host and one session, recomputing
    /// the digest over the bound values.
    /// </summary>
    public SessionPolicy BindToSession(string sessionId, string hostPersistentAgentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostPersistentAgentId);
        // PolicyDigest is not part of the hashed material, so clearing it here does not change the
        // hash computed next.
        var bound = this with { SessionId = sessionId, HostPersistentAgentId = hostPersistentAgentId, PolicyDigest = string.Empty };
        return bound with { PolicyDigest = ComputeDigest(bound) };
    }

    /// <summary>No authority, including clipboard, transfer and audio.</summary>
    public static SessionPolicy DenyAll() => new()
    {
        ExpiresAtUtc = DateTime.UnixEpoch,
        GrantSource = "deny-all",
        PolicyDigest = "DENY"
    };

    /// <summary>
    /// The byte comparison runs in fixed time. A length mismatch, such as DenyAll's four-character
    /// marker against a 64-character hex digest, returns false, so DenyAll never validates.
    /// </summary>
    public bool HasValidDigest() =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(PolicyDigest), Encoding.ASCII.GetBytes(ComputeDigest(this)));

    private static string ComputeDigest(SessionPolicy policy)
    {
        const char separator = '|';
        // Fields are joined with '|' in a fixed order, and the expiry is hashed as UTC ticks, so
        // reordering or adding fields invalidates every existing digest.
        string material = string.Join(separator,
            policy.Version,
            policy.CanView ? 1 : 0,
            policy.CanControl ? 1 : 0,
            policy.CanClipboardRead ? 1 : 0,
            policy.CanClipboardWrite ? 1 : 0,
            policy.CanTransferFiles ? 1 : 0,
            policy.CanAudio ? 1 : 0,
            policy.CanSas ? 1 : 0,
            policy.CanBlankScreen ? 1 : 0,
            policy.ExpiresAtUtc.ToUniversalTime().Ticks,
            (int)policy.RequestedPermission,
            (int)policy.GrantedPermission,
            policy.GrantSource,
            policy.AgentLeaseGeneration,
            policy.SessionId,
            policy.HostPersistentAgentId);
        // The result is 64 uppercase hex characters of SHA-256 over the UTF-8 text.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}
