using System.Text.Json.Serialization;

namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Represents clipboard data that can be synchronized between agent and viewer
/// </summary>
public class ClipboardData
{
    /// <summary>
    /// Type of clipboard content
    /// </summary>
    public ClipboardContentType ContentType { get; set; } = ClipboardContentType.Text;
    
    /// <summary>
    /// Text content (when ContentType is Text or RichText)
    /// </summary>
    public string? Text { get; set; }
    
    /// <summary>
    /// Binary content (when ContentType is Image or Files)
    /// </summary>
    public byte[]? BinaryData { get; set; }
    
    /// <summary>
    /// Image format (for Image content type)
    /// </summary>
    public string? ImageFormat { get; set; }
    
    /// <summary>
    /// File names (for Files content type)
    /// </summary>
    public string[]? FileNames { get; set; }
    
    /// <summary>
    /// Source of the clipboard data
    /// </summary>
    public ClipboardSource Source { get; set; }
    
    /// <summary>
    /// Timestamp when the clipboard was captured
    /// </summary>
    public long CaptureTimestamp { get; set; }
    
    /// <summary>
    /// Session ID this clipboard data belongs to
    /// </summary>
    public string? SessionId { get; set; }
    
    /// <summary>
    /// Checksum for data integrity verification
    /// </summary>
    public string? Checksum { get; set; }
    
    /// <summary>
    /// Gets the size of the clipboard data in bytes
    /// </summary>
    [JsonIgnore]
    public long SizeBytes => 
        (Text?.Length ?? 0) + 
        (BinaryData?.Length ?? 0) + 
        (ImageFormat?.Length ?? 0) + 
        (FileNames?.Sum(f => f.Length) ?? 0);
}

/// <summary>
/// Types of clipboard content
/// </summary>
public enum ClipboardContentType
{
    /// <summary>
    /// Explicit values are the wire contract; append new kinds rather than renumbering.
    /// </summary>
    None = 0,
    Text = 1,
    Image = 2,
    Files = 3,
    RichText = 4
}

/// <summary>
/// Source of clipboard data
/// </summary>
public enum ClipboardSource
{
    Agent = 0,
    Client = 1
}
