namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Why a peer identity was not accepted
/// </summary>
public enum PeerIdentityRejectionReason
{
    /// <summary>
    /// Explicit values are the wire contract; append new reasons at the end.
    /// </summary>
    UserRejected = 0,
    TimedOut = 1,
    TrustPersistenceFailed = 2,
    SessionEnded = 3,
    /// <summary>The local prompt could not be shown or the approved key could not be kept.</summary>
    PromptFailed = 4
}
