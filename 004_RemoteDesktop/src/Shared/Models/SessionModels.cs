using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Shared.Models;

public sealed record RequestDeclinedPayload(string RequestId, ErrorCode Reason);

public sealed record ConsentRequestPayload(
    string RequestId,
    string AdminName,
    string AdminId,
    long ExpiresAt,
    bool ChatOnly = false);

public sealed record ConsentShownPayload(string RequestId);

/// <summary>
/// When Access is omitted, it defaults to view-only, so an acceptance without a chosen level never
/// grants more than viewing.
/// </summary>
public sealed record ConsentResponsePayload(
    string RequestId,
    bool Accept,
    AccessLevel Access = AccessLevel.ViewOnly);

public sealed record ConsentCancelledPayload(string RequestId, ErrorCode Reason);

public sealed record CancelRequestPayload(string RequestId);

/// <summary>
/// RelayAvailable defaults to false, so a relay is only reported when the sender sets it.
/// </summary>
public sealed record SessionStartedPayload(
    string SessionId,
    string Token,
    PeerRole Role,
    string PeerName,
    long ExpiresAt,
    string[] StunServers,
    AccessLevel Access,
    bool RelayAvailable = false);

public sealed record RelayInfo(string[] Urls, string? Username, string? Credential, string[] Addresses);
