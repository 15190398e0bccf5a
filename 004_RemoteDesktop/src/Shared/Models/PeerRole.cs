namespace RemoteDesktop.Shared.Models;

public enum PeerRole
{
    /// <summary>
    /// None is first, so an unset role means no role.
    /// </summary>
    None,
    Client,
    Admin
}
