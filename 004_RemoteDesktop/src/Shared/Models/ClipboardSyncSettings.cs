namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Settings controlling clipboard synchronization behavior
/// </summary>
public class ClipboardSyncSettings
{
    /// <summary>
    /// Clipboard synchronization direction
    /// </summary>
    public ClipboardSyncDirection Direction { get; set; } = ClipboardSyncDirection.Bidirectional;
    
    /// <summary>
    /// Maximum clipboard data size in bytes (default: 10MB)
    /// </summary>
    public long MaxDataSizeBytes { get; set; } = 10 * 1024 * 1024;
    
    /// <summary>
    /// Whether to sync text content
    /// </summary>
    public bool SyncText { get; set; } = true;
    
    /// <summary>
    /// Whether to sync image content
    /// </summary>
    public bool SyncImages { get; set; } = true;
    
    /// <summary>
    /// Whether to sync file lists
    /// </summary>
    public bool SyncFiles { get; set; } = true;
    
    /// <summary>
    /// Whether to sync HTML content
    /// </summary>
    public bool SyncHtml { get; set; } = true;
}

/// <summary>
/// Clipboard synchronization direction options
/// </summary>
public enum ClipboardSyncDirection
{
    Bidirectional = 0,
    AgentToClientOnly = 1,
    ClientToAgentOnly = 2,
    Disabled = 3
}
