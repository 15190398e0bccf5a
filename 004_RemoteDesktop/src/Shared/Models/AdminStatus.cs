namespace RemoteDesktop.Shared.Models;

/// <summary>
/// An unset AdminStatus reads as Offline, its first member.
/// </summary>
public enum AdminStatus
{
    Offline,
    Ready,
    SearchingId,
    RequestSent,
    AwaitingConsent,
    EstablishingP2P,
    Connected,
    Failed,
    SessionEnded,
    Reconnecting
}
