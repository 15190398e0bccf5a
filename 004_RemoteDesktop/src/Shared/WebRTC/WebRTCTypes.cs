using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// ICE candidate information for signaling.
/// </summary>
public class IceCandidateInfo
{
    /// <summary>
    /// The ICE candidate string.
    /// </summary>
    public string Candidate { get; set; } = string.Empty;

    /// <summary>
    /// The media stream identification tag.
    /// </summary>
    public string? SdpMid { get; set; }

    /// <summary>
    /// The index of the media description in the SDP.
    /// </summary>
    public int? SdpMLineIndex { get; set; }

    /// <summary>
    /// The username fragment for ICE authentication.
    /// </summary>
    public string? UsernameFragment { get; set; }
}

/// <summary>
/// Configuration for WebRTC peer connections.
/// </summary>
public class WebRTCConfig
{
    /// <summary>
    /// STUN server URIs for NAT traversal.
    /// </summary>
    public List<string> StunServers { get; set; } = new(Constants.WebRTC.StunServers);

    /// <summary>
    /// TURN server configurations for relay when direct connection fails.
    /// </summary>
    public List<TurnServerConfig> TurnServers { get; set; } = [];

    /// <summary>
    /// Timeout for ICE gathering in milliseconds.
    /// </summary>
    public int IceGatheringTimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Timeout for connection establishment in milliseconds.
    /// </summary>
    public int ConnectionTimeoutMs { get; set; } = 30000;

    /// <summary>
    /// Whether to use DTLS for encrypted connections (recommended).
    /// </summary>
    public bool UseDtls { get; set; } = true;

    /// <summary>
    /// Maximum message size for DataChannel in bytes.
    /// </summary>
    public int MaxMessageSize { get; set; } = 262144; // 256KB

    /// <summary>
    /// Buffer threshold for DataChannel flow control.
    /// </summary>
    public int DataChannelBufferThreshold { get; set; } = 1048576; // 1MB

    /// <summary>
    /// Legacy single TURN endpoint (kept so existing callers continue to compile).
    /// Prefer <see cref="TurnServers"/> for new code.
    /// </summary>
    public TurnServerConfig? TurnServer { get; set; }

    /// <summary>
    /// When true, the connection layer forces IceTransportPolicy.relay so traffic
    /// never leaks through a STUN-discovered direct path on this connection.
    /// </summary>
    public bool RelayOnly { get; set; }
}

/// <summary>
/// Configuration for a single TURN server.
/// </summary>
public class TurnServerConfig
{
    private string _legacyUrl = string.Empty;

    /// <summary>
    /// Legacy single-URL property. Setting this feeds Urls[0] when Urls is empty;
    /// getting it returns Urls[0] (or the last value set here). New code should
    /// use Urls directly.
    /// </summary>
    public string Url
    {
        // When Urls is already non-empty, the getter returns Urls[0], not the value last assigned
        // here.
        get => Urls.Count > 0 ? Urls[0] : _legacyUrl;
        set
        {
            _legacyUrl = value ?? string.Empty;
            // The setter never overwrites a non-empty Urls list. It only seeds it when the list is
            // empty.
            if (Urls.Count == 0 && !string.IsNullOrWhiteSpace(value))
                Urls = new List<string> { value };
        }
    }

    /// <summary>
    /// Reassigning Urls to an empty list makes Url fall back to the last legacy value set.
    /// </summary>
    public List<string> Urls { get; set; } = [];
    public string Username { get; set; } = string.Empty;
    public string Credential { get; set; } = string.Empty;
}

/// <summary>
/// Pure ICE-transport planner. Given the STUN probe outcome and the resolved
/// WebRTC config, decides whether the peer connection should run with the full
/// ICE transport set or relay-only. Kept separate from the connection class
/// so the policy can be unit-tested without spinning up a real peer connection.
/// </summary>
public static class WebRTCIcePlanner
{
    /// <summary>
    /// Returns true when at least one TURN server with a usable URL is
    /// configured (the legacy singular TurnServer field counts as configured).
    /// </summary>
    public static bool HasTurnServers(WebRTCConfig? config)
    {
        if (config is null) return false;
        // A config counts if any URL in Urls, or the legacy Url, is non-blank. Username and
        // Credential are not checked.
        static bool HasUrl(TurnServerConfig t) =>
            t.Urls.Any(u => !string.IsNullOrWhiteSpace(u)) || !string.IsNullOrWhiteSpace(t.Url);
        if (config.TurnServers.Any(HasUrl)) return true;
        // The legacy singular TurnServer is consulted only after the TurnServers list has no
        // usable entry.
        return config.TurnServer is not null && HasUrl(config.TurnServer);
    }

    /// <summary>
    /// Decide the IceTransportMode for this connection.
    /// - If the STUN probe succeeded → All (local/reflexive/relay candidates permitted).
    /// - Otherwise, if at least one TURN server is configured → TurnOnly
    ///   (relay must carry the traffic; local+reflexive candidates would be pointless).
    /// - If neither is available → null (caller falls back to legacy default policy).
    /// </summary>
    public static IceTransportMode? ChooseAfterStunProbe(bool stunReachable, WebRTCConfig? config)
    {
        // A successful probe wins regardless of the TURN configuration.
        if (stunReachable) return IceTransportMode.All;
        // A null result means leave the policy unchanged. This is different from forcing relay.
        if (!HasTurnServers(config)) return null;
        return IceTransportMode.TurnOnly;
    }
}

/// <summary>
/// ICE server information including optional authentication credentials.
/// Used by the REST API to return time-limited TURN credentials.
/// </summary>
public class IceServerInfo
{
    /// <summary>
    /// URLs for this ICE server (STUN and/or TURN).
    /// </summary>
    public string[] Urls { get; set; } = [];

    /// <summary>
    /// Username for TURN authentication (null for STUN-only servers).
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Credential/password for TURN authentication (null for STUN-only servers).
    /// </summary>
    public string? Credential { get; set; }
}

/// <summary>
/// Response from the /api/webrtc/iceServers endpoint.
/// </summary>
public class IceServersResponse
{
    /// <summary>
    /// The ICE servers available for connectivity.
    /// </summary>
    public List<IceServerInfo> IceServers { get; set; } = new();

    /// <summary>
    /// Suggested TTL in seconds for caching this response.
    /// </summary>
    public int TtlSeconds { get; set; } = 86400;

    /// <summary>
    /// Provider used for TURN — lets the selection UI show which preset is active.
    /// </summary>
    public TurnProvider Provider { get; set; }
}

/// <summary>
/// Statistics for WebRTC connection monitoring.
/// </summary>
public class WebRTCStats
{
    /// <summary>
    /// Total bytes sent over the connection.
    /// </summary>
    public long BytesSent { get; set; }

    /// <summary>
    /// Total bytes received over the connection.
    /// </summary>
    public long BytesReceived { get; set; }

    /// <summary>
    /// Packets sent over the connection.
    /// </summary>
    public int PacketsSent { get; set; }

    /// <summary>
    /// Packets received over the connection.
    /// </summary>
    public int PacketsReceived { get; set; }

    /// <summary>
    /// Packets lost during transmission.
    /// </summary>
    public int PacketsLost { get; set; }

    /// <summary>
    /// Round-trip time in milliseconds.
    /// </summary>
    public double RoundTripTimeMs { get; set; }

    /// <summary>
    /// Jitter in milliseconds.
    /// </summary>
    public double JitterMs { get; set; }

    /// <summary>
    /// Local candidate type used in the current selected ICE pair
    /// (e.g. host, srflx, prflx, relay). Null until a pair is selected.
    /// </summary>
    public string? LocalCandidateType { get; set; }

    /// <summary>
    /// Remote candidate type used in the current selected ICE pair
    /// (e.g. host, srflx, prflx, relay). Null until a pair is selected.
    /// </summary>
    public string? RemoteCandidateType { get; set; }

    /// <summary>
    /// Transport protocol for the selected candidate pair (udp/tcp). Null when unknown.
    /// </summary>
    public string? Protocol { get; set; }

    /// <summary>
    /// True when packets are flowing directly peer-to-peer (neither side used a
    /// relay candidate). False when any packet travels via TURN/relay, or when
    /// candidate info is unavailable.
    /// </summary>
    public bool IsPeerToPeer => Route == WebRTCRoute.Direct;

    /// <summary>
    /// The pragmatic P2P-vs-relay split for this connection (TurnRelay when any
    /// packet goes via TURN). See <see cref="WebRTCRouteClassifier"/>.
    /// </summary>
    public WebRTCRoute Route => WebRTCRouteClassifier.Classify(LocalCandidateType, RemoteCandidateType);

    /// <summary>
    /// Time when these statistics were collected.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Route of the active WebRTC path.
/// </summary>
public enum WebRTCRoute
{
    /// <summary>No candidate info — no connection or stats not flowing.</summary>
    Unknown,
    /// <summary>Direct P2P — no relay candidate on either side.</summary>
    Direct,
    /// <summary>At least one selected candidate is a TURN relay.</summary>
    TurnRelay
}

/// <summary>
/// Pragmatic P2P-vs-relay split for WebRTC routes, computed from one rule on
/// every platform.
/// </summary>
public static class WebRTCRouteClassifier
{
    /// <summary>
    /// Classify from the selected ICE pair's candidate types: a "relay"
    /// candidate on either side means TURN relay; two non-relay candidate
    /// types mean direct P2P; no type info means the route is not established.
    /// Candidate types: host, srflx, prflx, relay.
    /// </summary>
    public static WebRTCRoute Classify(string? localCandidateType, string? remoteCandidateType)
    {
        // Relay is checked before the missing-type test, so local "relay" with an unknown remote
        // still classifies as TurnRelay.
        if (IsRelay(localCandidateType) || IsRelay(remoteCandidateType)) return WebRTCRoute.TurnRelay;
        // A blank type counts as missing. For example, "host" with null gives Unknown rather than
        // Direct.
        if (string.IsNullOrWhiteSpace(localCandidateType) || string.IsNullOrWhiteSpace(remoteCandidateType))
            return WebRTCRoute.Unknown;
        return WebRTCRoute.Direct;
    }

    /// <summary>
    /// User-facing label for the route, so the path type is operator-visible.
    /// </summary>
    public static string DisplayLabel(WebRTCRoute route) => route switch
    {
        WebRTCRoute.Direct => "WebRTC direct (P2P)",
        WebRTCRoute.TurnRelay => "WebRTC via TURN relay",
        _ => "WebRTC (route unknown)"
    };

    /// <summary>
    /// Case-insensitive, so "RELAY" and "Relay" both count.
    /// </summary>
    private static bool IsRelay(string? candidateType) =>
        string.Equals(candidateType, "relay", StringComparison.OrdinalIgnoreCase);
}
