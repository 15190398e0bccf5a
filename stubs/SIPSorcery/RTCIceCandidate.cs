// Stand-in for SIPSorcery's ICE candidate types (SIPSorcery is not served here). No ICE is done:
// a host candidate is the address a peer listens on for the other peer's TCP connection.
namespace SIPSorcery.Net;

public enum RTCIceCandidateType { host, srflx, prflx, relay }

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public string? usernameFragment { get; set; }
}

public class RTCIceCandidate
{
    internal RTCIceCandidate(RTCIceCandidateType type, string address, int port, string? usernameFragment)
    {
        this.type = type;
        this.address = address;
        this.port = port;
        this.usernameFragment = usernameFragment;
    }

    public RTCIceCandidateType type { get; }
    public string address { get; }
    public int port { get; }
    public string? usernameFragment { get; }
    /// <summary>One application m-line, so every candidate belongs to mid "0", index 0.</summary>
    public string sdpMid => "0";
    public ushort sdpMLineIndex => 0;

    /// <summary>Attribute form "candidate:foundation component transport priority address port typ type";
    /// the priority follows the ICE formula with type preferences host 126, prflx 110, srflx 100, relay 0.</summary>
    public string candidate
    {
        get
        {
            uint pref = type switch { RTCIceCandidateType.host => 126, RTCIceCandidateType.prflx => 110, RTCIceCandidateType.srflx => 100, _ => 0 };
            return $"candidate:1 1 tcp {(pref << 24) + (65535u << 8) + 255} {address} {port} typ {type}";
        }
    }

    /// <summary>Reads the attribute form, with or without the "candidate:" prefix (address and port
    /// are the fifth and sixth fields); throws on a malformed string.</summary>
    internal static RTCIceCandidate Parse(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var typ = Array.IndexOf(parts, "typ");
        if (parts.Length < 6 || typ < 0 || typ + 1 >= parts.Length) throw new FormatException("Malformed candidate: " + text);
        return new RTCIceCandidate(Enum.Parse<RTCIceCandidateType>(parts[typ + 1]), parts[4], int.Parse(parts[5]), null);
    }
}

/// <summary>The pair the TCP connection runs on.</summary>
public class ChecklistEntry
{
    internal ChecklistEntry(RTCIceCandidate local, RTCIceCandidate remote) { LocalCandidate = local; RemoteCandidate = remote; }
    public RTCIceCandidate LocalCandidate { get; }
    public RTCIceCandidate RemoteCandidate { get; }
}

public class RtpIceChannel
{
    /// <summary>Set once the TCP connection between the peers is up; null before.</summary>
    public ChecklistEntry? NominatedEntry { get; internal set; }
}
