namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Connected viewer (operator) metadata — the person/browser driving the agent,
/// as opposed to ClientInfo which describes the remote machine the agent shares.
/// </summary>
public class ViewerInfo
{
    /// <summary>
    /// Empty by default, so a viewer that never set an ID cannot be told apart from another by this
    /// field alone.
    /// </summary>
    public string ViewerId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    /// <summary>
    /// Stamped with UTC at construction time, not at connect time; a sender that reuses or
    /// pre-builds the object should set it explicitly.
    /// </summary>
    public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Display name as derived/reported by the viewer (e.g. normalized browser).
    /// </summary>
    public string? BrowserName { get; set; }

    /// <summary>
    /// Version of the browser or native client.
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// Raw HTTP User-Agent header, when known.
    /// </summary>
    public string? UserAgent { get; set; }

    /// <summary>
    /// True when the client is a WebRTC browser rather than the native Qt client.
    /// </summary>
    public bool IsWebClient { get; set; }

    /// <summary>
    /// Client IP address, when known.
    /// </summary>
    public string? IpAddress { get; set; }
}
