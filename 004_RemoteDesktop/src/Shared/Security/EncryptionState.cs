namespace RemoteDesktop.Shared.Security;

/// <summary>
/// State of the end-to-end encryption handshake for a session
/// </summary>
public enum EncryptionState
{
    /// <summary>
    /// None is 0, the default before any handshake begins.
    /// </summary>
    None = 0,
    Negotiating = 1,
    AwaitingPeerApproval = 2,
    Established = 3,
    Failed = 4
}
