using System.Collections.Generic;
using System.Text.Json.Serialization;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Base class for WebRTC signaling messages exchanged over SignalR.
/// </summary>
public class WebRTCSignal
{
    /// <summary>
    /// The type of WebRTC signaling message.
    /// </summary>
    public WebRTCSignalType Type { get; set; }

    /// <summary>
    /// The session identifier for this WebRTC connection.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// SDP (Session Description Protocol) for offer/answer messages.
    /// </summary>
    public string? Sdp { get; set; }

    /// <summary>
    /// SDP type for offer/answer messages ("offer" or "answer").
    /// </summary>
    public string? SdpType { get; set; }

    /// <summary>
    /// ICE candidate information for IceCandidate messages.
    /// </summary>
    public IceCandidateInfo? IceCandidate { get; set; }

    /// <summary>
    /// Connection state for state change messages.
    /// (Uses new/connected/disconnected/failed/closed vocabulary.)
    /// </summary>
    public string? ConnectionState { get; set; }

    /// <summary>
    /// <c>true</c> when the data channel was negotiated with reliable /
    /// ordered semantics; <c>false</c> for the unreliable input channel.
    /// Null when the peer did not report it.
    /// </summary>
    public bool? ReliableInputChannel { get; set; }

    /// <summary>
    /// Timestamp of when this signal was created.
    /// </summary>
    public long Timestamp { get; set; } = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>
/// Which SCTP channel a given input command should ride on. The mirrored
/// agent and viewer copies of this rule MUST agree; <see
/// cref="P2PInputDelivery"/> is the single authority and the platform-side
/// routers are thin adapters over it.
/// </summary>
public static class P2PInputDelivery
{
    /// <summary>
    /// Input commands whose end state matters for remote control correctness
    /// need reliable + ordered delivery (RFC 8831 §6.3, RFC 8832 §2.1): key
    /// and mouse-button edges, whose loss on the unreliable channel strands a
    /// pressed key/button for the whole session, plus the explicit
    /// ReleaseAllInput sweep. Only MouseMove stays unreliable — loss there
    /// only drops a sample.
    /// </summary>
    public static bool RequiresReliableDelivery(InputType type) => type != InputType.MouseMove;
}

/// <summary>
/// Routing latch for reliable-class input. While any key or mouse button is
/// held, later edges must ride the same transport (the WebRTC reliable
/// channel or the broker relay) that the first press used, so a release can
/// neither overtake nor trail its press across two paths. Platform adapters
/// track peer connection replacement and call <see cref="Reset"/> when the
/// active peer changes so a latch never bypasses a newly-created peer
/// connection. Thread-safe; no platform dependencies.
/// </summary>
public sealed class ReliableInputRoute
{
    private readonly object _lock = new();
    private readonly HashSet<string> _held = new();
    /// <summary>
    /// null means nothing is held. true or false records the transport of the first press in the
    /// current burst.
    /// </summary>
    private bool? _pinnedToP2P;

    /// <summary>True while a held reliable input must ride the relay.</summary>
    public bool MustUseRelay
    {
        // _pinnedToP2P == false here means the first held press went over the broker relay.
        get { lock (_lock) return _held.Count > 0 && _pinnedToP2P == false; }
    }

    /// <summary>Symmetric: a key/button held on the WebRTC channel must FINISH
    /// on the WebRTC channel. Without this, a release sent over the relay could
    /// arrive before or long after its press, flipping the key while it is
    /// still physically down.</summary>
    public bool MustUseP2P
    {
        get { lock (_lock) return _held.Count > 0 && _pinnedToP2P == true; }
    }

    /// <param name="command">The reliable-class input command just SENT.</param>
    /// <param name="viaP2P">True if this host chose the WebRTC reliable channel
    /// for the command, false if it chose the broker path.</param>
    public void Record(InputCommand command, bool viaP2P)
    {
        var key = HeldKey(command, out var isDown);
        if (key is null) return;
        lock (_lock)
        {
            if (isDown)
            {
                // On a transport flip mid-hold, keep the ORIGINAL pin so the
                // matching UP still follows the original transport. Only the
                // first hold of a burst pins.
                if (_held.Count == 0) _pinnedToP2P = viaP2P;
                // The set ignores repeats, so auto-repeated KeyDowns for one key still need only
                // one KeyUp to clear it.
                _held.Add(key);
            }
            else if (_held.Remove(key) && _held.Count == 0)
            {
                _pinnedToP2P = null;
            }
        }
    }

    /// <summary>Wipe the latch (new connection — stale held state from the old
    /// one must not pin the new one to relay).</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _held.Clear();
            _pinnedToP2P = null;
        }
    }

    /// <summary>Stable hold key for a reliable-class edge, or null if the
    /// command is not a key/button edge.</summary>
    private static string? HeldKey(InputCommand command, out bool isDown)
    {
        // ReleaseAllInput does not clear the latch here. Only Reset or matching Ups empty it.
        isDown = command.Type is InputType.MouseDown or InputType.KeyDown;
        return command.Type switch
        {
            InputType.MouseDown or InputType.MouseUp => "b" + (int)command.Button,
            InputType.KeyDown or InputType.KeyUp => "k" + command.KeyCode,
            _ => null // MouseMove / ReleaseAllInput: edge-free
        };
    }
}
