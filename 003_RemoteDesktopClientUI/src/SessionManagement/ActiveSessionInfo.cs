using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Client.SessionManagement;

/// <summary>What the customer sees of a running session; Resumed is true after a reconnect.</summary>
public sealed record ActiveSessionInfo(string AdminName, AccessLevel Access, string VerificationCode, bool Resumed);
