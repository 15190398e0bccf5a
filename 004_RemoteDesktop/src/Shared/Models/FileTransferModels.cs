using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Request to initiate a file transfer
/// </summary>
public class FileTransferRequest
{
    /// <summary>
    /// Unique transfer identifier
    /// </summary>
    public string TransferId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Original file name including extension
    /// </summary>
    [MaxLength(260)]
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Source path on the sending machine
    /// </summary>
    [MaxLength(1024)]
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Destination path on the receiving machine
    /// </summary>
    [MaxLength(1024)]
    public string? DestinationPath { get; set; }

    /// <summary>
    /// Expected file size in bytes
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// MIME type of the file
    /// </summary>
    [MaxLength(256)]
    public string? MimeType { get; set; }

    /// <summary>
    /// Chunk size requested by client (default 64KB)
    /// </summary>
    private int _chunkSize = 65536;
    /// <summary>
    /// Zero or negative values fall back to 64KB, so ChunkSize is always positive.
    /// </summary>
    public int ChunkSize
    {
        get => _chunkSize;
        set => _chunkSize = value > 0 ? value : 65536;
    }

    /// <summary>
    /// Total number of chunks for this transfer
    /// </summary>
    public int TotalChunks
    {
        // E.g. FileSize 150000 with ChunkSize 65536 gives 3 chunks, and FileSize 0 gives 0. Very
        // large files divided by small chunks can exceed int range in the cast.
        get
        {
            // Unreachable through the setter, but it stops a division by zero if the guard
            // changes.
            if (ChunkSize <= 0) return 0;
            return (int)Math.Ceiling((double)FileSize / ChunkSize);
        }
    }

    /// <summary>
    /// Direction of transfer (upload from client, download to client)
    /// </summary>
    public FileTransferDirection Direction { get; set; }
}

/// <summary>
/// Response to a file transfer request
/// </summary>
public class FileTransferResponse
{
    /// <summary>
    /// Transfer ID
    /// </summary>
    public string TransferId { get; set; } = string.Empty;

    /// <summary>
    /// Whether the transfer was accepted
    /// </summary>
    public bool Accepted { get; set; }

    /// <summary>
    /// Error message if not accepted
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Resume position for interrupted transfers (0 if new transfer)
    /// </summary>
    public long ResumeOffset { get; set; }
}

/// <summary>
/// Progress update for file transfer
/// </summary>
public class FileTransferProgress
{
    /// <summary>
    /// Transfer ID
    /// </summary>
    public string TransferId { get; set; } = string.Empty;

    /// <summary>
    /// Bytes transferred so far
    /// </summary>
    public long BytesTransferred { get; set; }

    /// <summary>
    /// Total file size
    /// </summary>
    public long TotalBytes { get; set; }

    /// <summary>
    /// Percentage complete (0-100)
    /// </summary>
    public double ProgressPercent => TotalBytes > 0 ? (double)BytesTransferred / TotalBytes * 100 : 0;

    /// <summary>
    /// Transfer speed in bytes per second
    /// </summary>
    public double SpeedBytesPerSecond { get; set; }

    /// <summary>
    /// Estimated seconds remaining
    /// </summary>
    public double EstimatedSecondsRemaining { get; set; }

    /// <summary>
    /// Current status
    /// </summary>
    public FileTransferStatus Status { get; set; }
}

/// <summary>
/// Request to browse remote directory
/// </summary>
public class BrowseDirectoryRequest
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Directory path to browse (null/empty for home directory)
    /// </summary>
    public string? Path { get; set; }
}

/// <summary>
/// Response containing remote directory contents
/// </summary>
public class BrowseDirectoryResponse
{
    /// <summary>
    /// Success indicator
    /// </summary>
    public bool Success { get; set; } = true;

    /// <summary>
    /// Current path that was browsed
    /// </summary>
    public string CurrentPath { get; set; } = string.Empty;

    /// <summary>
    /// Parent path for navigation up
    /// </summary>
    public string? ParentPath { get; set; }

    /// <summary>
    /// Files and directories in the current path
    /// </summary>
    public List<RemoteFileInfo> Items { get; set; } = new();

    /// <summary>
    /// Error message if browsing failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// One piece of a file on its way between viewer and agent.
/// </summary>
public class FileChunk
{
    public string TransferId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public int TotalChunks { get; set; }
    /// <summary>Byte position of Data in the file.</summary>
    public long Offset { get; set; }
    public byte[] Data { get; set; } = [];

    /// <summary>
    /// Follows from the index, so a sender cannot flag a chunk other than the last one.
    /// </summary>
    public bool IsLastChunk => ChunkIndex == TotalChunks - 1;
}

/// <summary>
/// The outcome of a transfer, sent once at its end.
/// </summary>
public class FileTransferComplete
{
    public string TransferId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    /// <summary>SHA-256 of the whole file, hex.</summary>
    public string? Checksum { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// One entry of a remote directory listing.
/// </summary>
public class RemoteFileInfo
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime LastModified { get; set; }
    public FileAttributes Attributes { get; set; }
}
