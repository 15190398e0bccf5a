namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Direction of a file transfer
/// </summary>
public enum FileTransferDirection
{
    /// <summary>
    /// Explicit values are the wire contract; keep them stable when adding directions.
    /// </summary>
    Upload = 0,
    Download = 1
}

/// <summary>
/// State of a file transfer
/// </summary>
public enum FileTransferStatus
{
    /// <summary>
    /// Explicit values are the wire contract; append new states at the end.
    /// </summary>
    Pending = 0,
    InProgress = 1,
    Paused = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5
}
