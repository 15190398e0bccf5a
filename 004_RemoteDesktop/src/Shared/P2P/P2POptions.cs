using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.P2P;

/// <summary>ICE/WebRTC-Konfiguration aus der Session (Server liefert sie mit).</summary>
public sealed class P2POptions
{
    public string[] StunServers { get; init; } = Array.Empty<string>();
    public RelayInfo? Relay { get; init; }
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// By default the 10 s timeout spans five 2 s heartbeat intervals.
    /// </summary>
    public TimeSpan HeartbeatTimeout { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>Welcher ICE-Pfad tatsaechlich genommen wurde.</summary>
public sealed record PeerPathInfo(string LocalType, string RemoteType, string LocalEndpoint, string RemoteEndpoint)
{
    /// <summary>
    /// A path counts as relayed if either side's candidate type is "relay".
    /// </summary>
    public bool Relayed => LocalType == "relay" || RemoteType == "relay";
}
