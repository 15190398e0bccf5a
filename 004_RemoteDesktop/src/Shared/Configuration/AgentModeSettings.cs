namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// What the machine's owner lets remote sessions do on this agent, whatever a session asks for.
/// </summary>
public class AgentModeSettings
{
    /// <summary>A viewer needs the owner's approval for every session.</summary>
    public bool RequireApproval { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
}
