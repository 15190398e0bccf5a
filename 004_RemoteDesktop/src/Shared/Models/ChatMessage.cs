namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Chat message between client and agent
/// </summary>
public class ChatMessage
{
    /// <summary>
    /// Session ID this message belongs to
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Unique message ID for acknowledgment
    /// </summary>
    public string MessageId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Message content
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Sender type
    /// </summary>
    public ChatSender Sender { get; set; } = ChatSender.Client;

    /// <summary>
    /// Message timestamp
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Whether message has been read
    /// </summary>
    public bool IsRead { get; set; }
}

/// <summary>
/// Sender of chat message
/// </summary>
public enum ChatSender
{
    /// <summary>
    /// Serialized by ordinal unless a string converter is configured, so reordering changes what
    /// peers read.
    /// </summary>
    Client,
    Agent,
    System
}
