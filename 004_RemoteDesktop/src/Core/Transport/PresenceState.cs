namespace RemoteDesktop.Core.Transport;

/// <summary>What the relay reports for a session ID; Unknown when it could not be asked.</summary>
public enum PresenceState
{
    Unknown,
    Offline,
    Waiting,
    Busy
}
