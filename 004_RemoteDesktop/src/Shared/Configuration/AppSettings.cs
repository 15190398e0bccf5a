namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// The agent's settings, kept as JSON by <see cref="ConfigurationService"/>.
/// </summary>
public class AppSettings
{
    public ServerSettings Server { get; set; } = new();
    public CaptureSettings Capture { get; set; } = new();
    public AgentModeSettings Agent { get; set; } = new();
    public SecuritySettings Security { get; set; } = new();

    /// <summary>Machine-stable agent ID, made on the first start.</summary>
    public string PersistentAgentId { get; set; } = string.Empty;
    /// <summary>Per-agent secret the hub issued; presented at registration.</summary>
    public string? AgentSecret { get; set; }

    /// <summary>Approval is required when either the agent or the security setting asks for it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool RequiresConnectionApproval => Agent.RequireApproval || Security.RequireConnectionApproval;
}

public class ServerSettings
{
    /// <summary>The hub's base address; the agent connects to {Url}/remotedesktop.</summary>
    public string Url { get; set; } = "http://127.0.0.1:5090";
}

public class CaptureSettings
{
    public int FrameRate { get; set; } = 30;
    /// <summary>JPEG/encoder quality, 10-100.</summary>
    public int Quality { get; set; } = 80;
    public bool UseHardwareAcceleration { get; set; } = true;
}

public class SecuritySettings
{
    public bool RequireConnectionApproval { get; set; } = true;
    public bool AllowUnattendedAccess { get; set; }
}
