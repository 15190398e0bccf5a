namespace RemoteDesktop.Shared.Models;

/// <summary>
/// An unset ClientStatus reads as Connecting, its first member.
/// </summary>
public enum ClientStatus
{
    Connecting,
    Ready,
    ServerUnreachable,
    ConsentPending,
    EstablishingP2P,
    Active,
    SessionEnded,
    /// <summary>
    /// This build is past its date — distinct from the server being unreachable.
    /// </summary>
    Expired,
    Reconnecting
}
