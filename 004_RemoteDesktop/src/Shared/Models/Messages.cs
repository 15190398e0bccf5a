namespace RemoteDesktop.Shared.Models;

// Message payloads.

public sealed record ServerHelloPayload(long ServerTime, string ProtocolVersion);

/// <summary>
/// PreferredId and Password are nullable and may be absent. DeviceSecret and AppVersion are
/// required.
/// </summary>
public sealed record ClientRegisterPayload(string? PreferredId, string DeviceSecret, string AppVersion, string? Password);

public sealed record ClientSetPasswordPayload(string? Password);

public sealed record ClientRegisteredPayload(string CustomerId);

/// <summary>
/// Same identity fields as client registration, plus a display name and no password.
/// </summary>
public sealed record AdminHelloPayload(string? PreferredId, string DeviceSecret, string DisplayName, string AppVersion);

public sealed record AdminReadyPayload(string AdminId, string DisplayName);

// ChatOnly requests a chat-only session.
public sealed record ConnectRequestPayload(string CustomerId, string Password, bool ChatOnly = false);

public sealed record RequestStatusPayload(string RequestId, string CustomerId);
