namespace RemoteDesktop.Shared;

/// <summary>
/// Fixed values several parts share.
/// </summary>
public static class Constants
{
    public static class WebRTC
    {
        /// <summary>
        /// The STUN servers a peer starts with. Empty: the hub's GetIceServers supplies them, so no
        /// build names a public server of its own.
        /// </summary>
        public static readonly IReadOnlyList<string> StunServers = [];
    }
}
