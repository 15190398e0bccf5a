namespace RemoteDesktop.Core.Protocol;

/// <summary>
/// The one-byte type of a message on a session channel. The recorder stores it as the sender
/// gave it, so no values are fixed here.
/// </summary>
public enum MessageType : byte
{
}
