/*
 * Runs the agent side of chunked file transfers between a remote peer and this machine, plus
 * directory browsing limited to a set of allowed roots. HandleTransferRequest admits a transfer
 * under a global and a per-session quota and registers an ActiveTransfer in a shared concurrent
 * dictionary. Uploads then arrive through ReceiveChunkAsync into a randomly named staging file,
 * which is hashed and moved into place when the last chunk lands. Downloads are read out through
 * GetNextChunkAsync or one of the two async enumerators. Paths from requests are checked against
 * the CanonicalPathPolicy before files are staged, read, moved or browsed. A one-minute timer and
 * each new request sweep out stalled uploads and completed downloads past their grace window, and
 * progress and completion are reported through two events.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Agent.Services;

public class FileTransferService : IDisposable
{
    /// <summary>
    /// Upper bound on one chunk: 1,048,576 bytes, which the rejection messages print as 1024 KB. It
    /// also caps how much a single pooled buffer rental asks for.
    /// </summary>
    private const int MaxTransferChunkSize = 1024 * 1024;
    /// <summary>
    /// 10 GiB, that is 10,737,418,240 bytes; the 10L literal keeps the product in long arithmetic
    /// so it cannot overflow int. Messages divide it by 1024 three times to show 10 GB.
    /// </summary>
    private const long MaxTransferSizeBytes = 10L * 1024 * 1024 * 1024;
    /// <summary>
    /// Maximum length, in characters, of a peer-chosen transfer id; longer or blank ids are refused
    /// before any file is touched.
    /// </summary>
    private const int MaxTransferIdLength = 128;
    /// <summary>
    /// Admission quotas are counted over every entry in _activeTransfers, including completed
    /// downloads still waiting out their grace window, so those keep a slot until swept.
    /// </summary>
    internal const int MaxActiveTransfersPerSession = 8;
    internal const int MaxActiveTransfersGlobal = 64;
    /// <summary>
    /// An inbound upload with no chunk for longer than this is reclaimed by the sweep; pause,
    /// resume and a new send token also refresh the clock.
    /// </summary>
    private static readonly TimeSpan IdleUploadTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan IdleSweepInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long a finished download stays registered so ReadChunksFromAsync can reopen and resend
    /// it; after 30 seconds the sweep drops it.
    /// </summary>
    private static readonly TimeSpan CompletedTransferGracePeriod = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Registry of every admitted transfer keyed by the peer's transfer id. Uploads leave it on
    /// completion, failure or cancellation; downloads stay after completion until the grace window
    /// passes.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveTransfer> _activeTransfers = new();
    private readonly string _defaultDownloadPath;
    /// <summary>
    /// Guards admission, the sweep and Dispose. HandleTransferRequest calls the sweep while already
    /// holding it; Monitor locks are re-entrant, so that nested lock does not deadlock.
    /// </summary>
    private readonly object _transferAdmissionLock = new();
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    private readonly System.Threading.Timer _idleSweepTimer;
    /// <summary>
    /// Set once under the admission lock; after that, new requests are rejected.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Resolves request paths and opens or creates the streams used for staging and reading,
    /// against the allowed roots plus the download folder.
    /// </summary>
    private readonly CanonicalPathPolicy _pathPolicy;
    
    /// <summary>
    /// Raised after each chunk is written or read, on the thread doing that work.
    /// </summary>
    public event Action<string, FileTransferProgress>? OnProgressUpdated;
    /// <summary>
    /// Raised on successful upload or download completion, on failure and on cancellation; a
    /// successful download carries a null checksum when the source could not be reopened.
    /// </summary>
    public event Action<string, FileTransferComplete>? OnTransferComplete;

    /// <summary>
    /// With no arguments the download folder is Downloads/RemoteDesktop under the user profile and
    /// the only other allowed root is the user profile itself. The folder is created eagerly so the
    /// default upload target exists before any request.
    /// </summary>
    public FileTransferService(string? defaultDownloadPath = null, IEnumerable<string>? allowedRoots = null)
    {
        _defaultDownloadPath = defaultDownloadPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            "RemoteDesktop");
        
        Directory.CreateDirectory(_defaultDownloadPath);

        // Initialize Allowed Roots (default to UserProfile)
        var roots = allowedRoots ?? new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
        // The download folder is always appended to the roots, so uploads to the default location
        // pass the policy even when the supplied roots exclude it.
        _pathPolicy = new CanonicalPathPolicy(roots.Append(_defaultDownloadPath));

        // Background sweep for stalled idle uploads and expired completed transfers. Without
        // this, a peer that opens a transfer and stops sending keeps the slot, the temp file
        // and the receive gate indefinitely.
        _idleSweepTimer = new System.Threading.Timer(_ =>
        {
            // The first sweep runs one minute after construction and then every minute. Exceptions
            // are caught and logged here because an unhandled exception in a timer callback would
            // end the process.
            try { ScavengeExpiredTransfers(); }
            catch (Exception ex) { Console.WriteLine($"[FileTransfer] Idle sweep failed: {ex.Message}"); }
        }, null, IdleSweepInterval, IdleSweepInterval);
    }
    
    /// <summary>
    /// Returns the policy's normalized form of path, or null when the path is blank or the policy
    /// rejects it. With requireExists true the target must already exist, which the callers use for
    /// directories and browse targets.
    /// </summary>
    private string? SanitizePath(string path, bool requireExists = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        return _pathPolicy.TryResolve(path, requireExists, out var normalizedPath)
            ? normalizedPath
            : null;
    }

    /// <summary>
    /// Accepts 0 through 10 GiB inclusive; a negative declared size is refused rather than treated
    /// as empty.
    /// </summary>
    private bool IsFileSizeAllowed(long fileSize)
    {
        return fileSize >= 0 && fileSize <= MaxTransferSizeBytes;
    }
    
    /// <summary>
    /// Single entry point for new transfers. Under the admission lock it sweeps expired entries,
    /// checks the disposed flag and both quotas, then dispatches by direction; exceptions from the
    /// handlers reach the caller as a rejected response carrying the exception message.
    /// </summary>
    public FileTransferResponse HandleTransferRequest(FileTransferRequest request)
    {
        lock (_transferAdmissionLock)
        {
            // Sweeping first frees slots held by stalled uploads or expired downloads, so they do
            // not count toward the quotas below.
            ScavengeExpiredTransfers();
            if (_disposed)
                return RejectTransfer(request, "File transfer service is shutting down");

            // Blank session ids all map to one shared label, so requests without a session id
            // share a single limit of 8 between them.
            var quotaSessionId = NormalizeQuotaSessionId(request.SessionId);
            var perSessionCount = _activeTransfers.Values.Count(transfer =>
                string.Equals(NormalizeQuotaSessionId(transfer.SessionId), quotaSessionId, StringComparison.Ordinal));
            // For example, with 64 entries registered or 8 already in this session's bucket, the
            // request is refused before any path work. The checks and the later TryAdd run under
            // the same lock, so two concurrent requests cannot both take the last slot.
            if (_activeTransfers.Count >= MaxActiveTransfersGlobal || perSessionCount >= MaxActiveTransfersPerSession)
                return RejectTransfer(request, "Too many active file transfers");

            try
            {
                if (request.Direction == FileTransferDirection.Upload)
                {
                    return HandleUploadRequest(request);
                }
                else if (request.Direction == FileTransferDirection.Download)
                {
                    return HandleDownloadRequest(request);
                }

                return RejectTransfer(request, "Invalid transfer direction");
            }
            catch (Exception ex)
            {
                return new FileTransferResponse
                {
                    TransferId = request.TransferId,
                    Accepted = false,
                    ErrorMessage = ex.Message
                };
            }
        }
    }

    /// <summary>
    /// The label is used only for quota comparison; the transfer keeps the raw SessionId, which
    /// CancelSessionTransfersAsync matches exactly.
    /// </summary>
    private static string NormalizeQuotaSessionId(string? sessionId) =>
        string.IsNullOrWhiteSpace(sessionId) ? "<legacy>" : sessionId;
    
    /// <summary>
    /// Validates and reserves an inbound upload: id, size, chunk size, uniqueness and leaf name
    /// first, then the destination and its parent directory through the policy, then a staging file
    /// opened for writing. Only after the entry is registered is the request accepted, and a
    /// zero-byte upload is finished at once because no chunk will ever arrive.
    /// </summary>
    private FileTransferResponse HandleUploadRequest(FileTransferRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.TransferId) ||
            request.TransferId.Length > MaxTransferIdLength)
        {
            return RejectTransfer(request, "Invalid transfer identifier");
        }

        if (!IsFileSizeAllowed(request.FileSize))
        {
            return new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accepted = false,
                ErrorMessage = $"File size exceeds maximum allowed ({MaxTransferSizeBytes / 1024 / 1024 / 1024} GB)"
            };
        }

        // Size is checked first so IsChunkSizeAllowed only ever sees a size already within 0 to 10
        // GiB.
        if (!IsChunkSizeAllowed(request.ChunkSize, request.FileSize))
        {
            return RejectTransfer(request, $"Invalid chunk size (maximum {MaxTransferChunkSize / 1024} KB)");
        }

        if (_activeTransfers.ContainsKey(request.TransferId))
        {
            return RejectTransfer(request, "A transfer with this identifier is already active");
        }

        // Treat FileName as a leaf name only (no path segments, no separators). This
        // closes the clobbering vector where a peer ships "../../Startup/payload".
        var safeLeafName = Path.GetFileName(request.FileName);
        // For example report.pdf passes, while ../report.pdf or dir/report.pdf reduce to
        // report.pdf and fail the equality test; an empty or whitespace name is refused too.
        if (string.IsNullOrWhiteSpace(safeLeafName) ||
            !string.Equals(safeLeafName, request.FileName, StringComparison.Ordinal))
        {
            return new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accepted = false,
                ErrorMessage = "Access denied: Invalid destination file name"
            };
        }

        // Determine destination path
        var destinationPath = string.IsNullOrEmpty(request.DestinationPath)
            ? Path.Combine(_defaultDownloadPath, safeLeafName)
            : request.DestinationPath;

        // Validate destination path resides within allowed roots
        var validatedDestinationPath = SanitizePath(destinationPath, false);
        // A non-empty DestinationPath is taken as the complete target file path, not a folder, so
        // FileName only shapes the default target; either way the result must resolve through the
        // policy.
        if (validatedDestinationPath == null)
        {
            return new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accepted = false,
                ErrorMessage = "Access denied: Invalid, linked or restricted destination path"
            };
        }
        destinationPath = validatedDestinationPath;

        // Ensure directory exists
        var directory = Path.GetDirectoryName(destinationPath);
        // Missing parent folders are created here, before the policy checks the directory with
        // requireExists.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                return new FileTransferResponse
                {
                    TransferId = request.TransferId,
                    Accepted = false,
                    ErrorMessage = $"Cannot create destination directory: {ex.Message}"
                };
            }
        }

        // Second check, now that the directory exists: requireExists lets the policy inspect the
        // real directory, and a destination with no parent directory is refused outright.
        if (string.IsNullOrEmpty(directory) ||
            SanitizePath(directory, requireExists: true) == null)
        {
            return new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accepted = false,
                ErrorMessage = "Access denied: Destination directory is linked or outside allowed roots"
            };
        }

        // The staging name appends 16 random hex characters and .upload.tmp to the final path, so
        // concurrent uploads to one target get distinct staging files, each sitting in the
        // destination's own folder for the later move.
        var tempPath = destinationPath + "." + RandomNumberGenerator.GetHexString(16) + ".upload.tmp";
        // TryCreateWrite hands back the open stream and the path it actually created; that
        // returned path, not tempPath, is recorded and later moved or deleted.
        if (!_pathPolicy.TryCreateWrite(tempPath, request.ChunkSize, out var tempStream, out var finalTempPath, out var tempError))
        {
            return RejectTransfer(request, tempError ?? "Could not create a safe upload staging file");
        }

        // BytesTransferred and the chunk counter start at zero; ReceiveChunkAsync uses them as the
        // expected offset and index of the next chunk.
        var transfer = new ActiveTransfer
        {
            TransferId = request.TransferId,
            SessionId = request.SessionId,
            FileName = request.FileName,
            TotalSize = request.FileSize,
            ChunkSize = request.ChunkSize,
            Direction = request.Direction,
            DestinationPath = destinationPath,
            TempPath = finalTempPath,
            BytesTransferred = 0,
            StartTime = DateTime.UtcNow,
            LastActivityAt = DateTime.UtcNow,
            Status = FileTransferStatus.InProgress,
            FileStream = tempStream
        };

        // If the key was taken after all, the stream is closed and its staging file removed so the
        // failed reservation leaves nothing behind.
        if (!_activeTransfers.TryAdd(request.TransferId, transfer))
        {
            tempStream.Dispose();
            TryDeleteOwnedTemp(finalTempPath);
            return RejectTransfer(request, "A transfer with this identifier is already active");
        }

        // With FileSize 0 no chunk can ever be valid, since TryValidateUploadChunk rejects empty
        // data, so the empty staging file is hashed and moved onto the destination right here.
        if (request.FileSize == 0)
        {
            try
            {
                CompleteUploadAsync(transfer).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A completion failure removes the entry, deletes the staging file and raises the
                // failure event before the request is reported as rejected.
                FailTransferAsync(transfer.TransferId, ex.Message).GetAwaiter().GetResult();
                return RejectTransfer(request, ex.Message);
            }
        }

        // ResumeOffset is 0 here; nothing on the upload path continues a partial file.
        return new FileTransferResponse
        {
            TransferId = request.TransferId,
            Accepted = true,
            ResumeOffset = 0
        };
    }

    private static FileTransferResponse RejectTransfer(FileTransferRequest request, string errorMessage)
    {
        return new FileTransferResponse
        {
            TransferId = request.TransferId,
            Accepted = false,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// Chunk size must be 1 to 1,048,576 bytes and must not split the file into more than
    /// int.MaxValue chunks, because chunk indexes and counts are int.
    /// </summary>
    private static bool IsChunkSizeAllowed(int chunkSize, long fileSize)
    {
        if (chunkSize <= 0 || chunkSize > MaxTransferChunkSize)
        {
            return false;
        }

        // Pre-validate the wire index range so pathological small chunks cannot force
        // the receiver through an enormous chunk count.
        var totalChunks = fileSize == 0 ? 0L : ((fileSize - 1) / chunkSize) + 1L;
        // Ceiling division without floating point: 2,500 bytes in 1,000-byte chunks gives (2499 /
        // 1000) + 1 = 3. A 10 GiB file with 1-byte chunks gives 10,737,418,240 chunks, above
        // 2,147,483,647, and is refused.
        return totalChunks <= int.MaxValue;
    }
    
    /// <summary>
    /// Registers an outbound transfer. The source is opened through the policy first, and size and
    /// chunk count are then checked against the opened stream's length rather than a size from the
    /// peer.
    /// </summary>
    private FileTransferResponse HandleDownloadRequest(FileTransferRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.TransferId) ||
            request.TransferId.Length > MaxTransferIdLength)
        {
            return RejectTransfer(request, "Invalid transfer identifier");
        }

        // The chunk size is range-checked before opening because the policy's open call takes it
        // as a buffer size; the chunk-count check waits until the file length is known.
        if (request.ChunkSize <= 0 || request.ChunkSize > MaxTransferChunkSize)
        {
            return RejectTransfer(request, $"Invalid chunk size (maximum {MaxTransferChunkSize / 1024} KB)");
        }

        if (_activeTransfers.ContainsKey(request.TransferId))
        {
            return RejectTransfer(request, "A transfer with this identifier is already active");
        }

        // On success the policy returns the opened stream and the resolved source path, which is
        // stored for the checksum and any later reopen.
        if (!_pathPolicy.TryOpenRead(request.SourcePath, request.ChunkSize, out var fileStream, out var sourcePath, out var openError))
        {
            return new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accepted = false,
                ErrorMessage = openError ?? "Access denied: Invalid or restricted path"
            };
        }

        // Every refusal after a successful open disposes the stream, since no transfer entry owns
        // it yet.
        if (!IsFileSizeAllowed(fileStream.Length))
        {
            fileStream.Dispose();
            return new FileTransferResponse
            {
                TransferId = request.TransferId,
                Accepted = false,
                ErrorMessage = $"File size exceeds maximum allowed ({MaxTransferSizeBytes / 1024 / 1024 / 1024} GB)"
            };
        }

        if (!IsChunkSizeAllowed(request.ChunkSize, fileStream.Length))
        {
            fileStream.Dispose();
            return RejectTransfer(request, $"Invalid chunk size (maximum {MaxTransferChunkSize / 1024} KB)");
        }

        // FileName comes from the resolved source path, not from the request.
        var transfer = new ActiveTransfer
        {
            TransferId = request.TransferId,
            SessionId = request.SessionId,
            FileName = Path.GetFileName(sourcePath),
            TotalSize = fileStream.Length,
            ChunkSize = request.ChunkSize,
            Direction = request.Direction,
            SourcePath = sourcePath,
            StartTime = DateTime.UtcNow,
            LastActivityAt = DateTime.UtcNow,
            Status = FileTransferStatus.InProgress,
            FileStream = fileStream
        };
        // Same duplicate-id handling as uploads: the opened source handle is closed because no
        // entry will own it.
        if (!_activeTransfers.TryAdd(request.TransferId, transfer))
        {
            fileStream.Dispose();
            return RejectTransfer(request, "A transfer with this identifier is already active");
        }

        return new FileTransferResponse
        {
            TransferId = request.TransferId,
            Accepted = true,
            ResumeOffset = 0
        };
    }
    
    /// <summary>
    /// Writes one upload chunk. The entry is looked up without the admission lock, then the
    /// per-transfer receive gate makes writes for one transfer strictly sequential. Returns false
    /// for an unknown id or a transfer that is not an open upload; a chunk that fails validation,
    /// or any exception, fails and removes the whole transfer.
    /// </summary>
    public async Task<bool> ReceiveChunkAsync(FileChunk chunk)
    {
        if (!_activeTransfers.TryGetValue(chunk.TransferId, out var transfer))
            return false;

        await transfer.ReceiveGate.WaitAsync();
        try
        {
            // The stream is null once the transfer was completed, failed, cancelled or swept, so a
            // chunk that waited on the gate behind one of those is refused here.
            if (transfer.FileStream == null || !transfer.FileStream.CanWrite)
                return false;
            if (transfer.Direction != FileTransferDirection.Upload)
                return false;

            // A rejected chunk ends the transfer and deletes the partial staging file, so the peer
            // has to start again with a new request.
            if (!TryValidateUploadChunk(transfer, chunk, out var sequenceError))
            {
                await FailTransferAsync(transfer.TransferId, sequenceError);
                return false;
            }

            // Validation pins chunk.Offset to BytesTransferred, so appending at the current stream
            // position needs no seek.
            await transfer.FileStream.WriteAsync(chunk.Data);
            // checked makes an overflow throw, and the catch below then fails the transfer instead
            // of storing a wrapped count.
            transfer.BytesTransferred = checked(transfer.BytesTransferred + chunk.Data.Length);
            transfer.ChunksReceived++;
            transfer.LastActivityAt = DateTime.UtcNow;
            ReportProgress(transfer);

            // The last chunk finishes the upload while the gate is still held, so no other chunk
            // can touch the stream while it is flushed, hashed and moved.
            if (chunk.IsLastChunk)
            {
                await CompleteUploadAsync(transfer);
            }

            // Also true after completion, by which point the entry has been removed from the
            // registry.
            return true;
        }
        catch (Exception ex)
        {
            await FailTransferAsync(transfer.TransferId, ex.Message);
            return false;
        }
        finally
        {
            transfer.ReceiveGate.Release();
        }
    }

    /// <summary>
    /// Enforces strict sequencing: each chunk must be 1 to ChunkSize bytes, carry the next index
    /// and the exact byte offset reached so far, repeat the chunk count derived from the declared
    /// size, and flag itself last exactly when it reaches that size. With TotalSize 2,500,
    /// ChunkSize 1,000 and full chunks, offsets are 0, 1,000 and 2,000; the third may be 500 bytes
    /// and must set IsLastChunk, while a 600-byte third chunk overshoots and is refused.
    /// </summary>
    private static bool TryValidateUploadChunk(
        ActiveTransfer transfer,
        FileChunk chunk,
        out string error)
    {
        error = string.Empty;
        // The checked cast does not overflow for admitted uploads because IsChunkSizeAllowed
        // bounded the count at int.MaxValue.
        var expectedChunks = transfer.TotalSize == 0
            ? 0
            : checked((int)(((transfer.TotalSize - 1) / transfer.ChunkSize) + 1));
        // Empty chunks are refused, which is why a zero-byte upload is completed at admission
        // instead of here.
        if (chunk.Data == null || chunk.Data.Length == 0 || chunk.Data.Length > transfer.ChunkSize)
        {
            error = "Invalid upload chunk length.";
            return false;
        }

        if (chunk.TotalChunks != expectedChunks ||
            chunk.ChunkIndex != transfer.ChunksReceived ||
            chunk.Offset != transfer.BytesTransferred)
        {
            error = "Out-of-order or inconsistent upload chunk metadata.";
            return false;
        }

        long endOffset;
        try
        {
            endOffset = checked(chunk.Offset + chunk.Data.Length);
        }
        catch (OverflowException)
        {
            error = "Upload chunk offset overflow.";
            return false;
        }

        // A short chunk is accepted; what matters is that IsLastChunk is set on, and only on, the
        // chunk whose end offset equals TotalSize.
        var expectedLastChunk = endOffset == transfer.TotalSize;
        if (endOffset > transfer.TotalSize || chunk.IsLastChunk != expectedLastChunk)
        {
            error = "Upload chunk exceeds or does not complete the declared file size.";
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Returns one download chunk at a caller-chosen offset, or null when the id is unknown, the
    /// transfer is not a readable download, or the offset is invalid. The send gate keeps this from
    /// interleaving with the enumerators on the same stream, and a read error fails and removes the
    /// transfer.
    /// </summary>
    public async Task<FileChunk?> GetNextChunkAsync(string transferId, long offset)
    {
        if (!_activeTransfers.TryGetValue(transferId, out var transfer))
            return null;

        // Serialize concurrent reads against the shared transfer stream.
        await transfer.SendGate.WaitAsync();
        try
        {
            if (transfer.FileStream == null || !transfer.FileStream.CanRead)
                return null;
            if (transfer.Direction != FileTransferDirection.Download)
                return null;
            // Offsets must be chunk-aligned and inside the file: with ChunkSize 1,000 and
            // TotalSize 2,500, offsets 0, 1,000 and 2,000 are served while 500 or 2,500 return
            // null.
            if (offset < 0 || offset >= transfer.TotalSize || offset % transfer.ChunkSize != 0)
                return null;

            // Rent may hand back a larger array than requested, so only the first ChunkSize bytes
            // are read into it.
            var buffer = _bufferPool.Rent(transfer.ChunkSize);
            try
            {
                // Seeking only on a mismatch lets sequential requests continue from where the
                // previous read stopped.
                if (transfer.FileStream.Position != offset)
                {
                    transfer.FileStream.Seek(offset, SeekOrigin.Begin);
                }

                var bytesRead = await transfer.FileStream.ReadAsync(buffer.AsMemory(0, transfer.ChunkSize));
                if (bytesRead == 0)
                    return null;

                // This counts bytes served, so asking for the same offset twice counts it twice.
                transfer.BytesTransferred += bytesRead;
                transfer.LastActivityAt = DateTime.UtcNow;
                // Offset 2,000 with ChunkSize 1,000 is index 2; the alignment check above makes
                // the division exact.
                var chunkIndex = (int)(offset / transfer.ChunkSize);
                // Same count as the integer formula for uploads: 2,500 / 1,000 = 2.5, rounded up
                // to 3.
                var totalChunks = (int)Math.Ceiling((double)transfer.TotalSize / transfer.ChunkSize);
                // The bytes are copied out because the rented buffer goes back to the pool in the
                // finally block below.
                var data = new byte[bytesRead];
                Array.Copy(buffer, data, bytesRead);

                var chunk = new FileChunk
                {
                    TransferId = transferId,
                    ChunkIndex = chunkIndex,
                    TotalChunks = totalChunks,
                    Data = data,
                    Offset = offset
                };

                ReportProgress(transfer);

                // Completion closes the stream, so later calls for this id return null until
                // ReadChunksFromAsync reopens it.
                if (chunk.IsLastChunk)
                {
                    await CompleteDownloadAsync(transfer);
                }

                return chunk;
            }
            finally
            {
                _bufferPool.Return(buffer);
            }
        }
        catch (Exception ex)
        {
            // The entry is removed and a failure event raised before null is returned.
            await FailTransferAsync(transferId, ex.Message);
            return null;
        }
        finally
        {
            transfer.SendGate.Release();
        }
    }
    
    /// <summary>
    /// Streams a download from byte 0 to the end as one async sequence. A consumer that stops
    /// iterating without disposing the enumerator keeps the send gate, and with it
    /// GetNextChunkAsync for this id, blocked.
    /// </summary>
    public async IAsyncEnumerable<FileChunk> ReadChunksAsync(
        string transferId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // An unknown id yields an empty sequence rather than throwing.
        if (!_activeTransfers.TryGetValue(transferId, out var transfer))
            yield break;

        // Hold SendGate for the entire iteration so reads via GetNextChunkAsync cannot
        // race with this enumeration over the shared transfer stream/position.
        await transfer.SendGate.WaitAsync(cancellationToken);
        try
        {
            // After completion the stream is null, so enumerating a completed transfer again
            // yields nothing; ReadChunksFromAsync is the path that reopens it.
            if (transfer.FileStream == null || !transfer.FileStream.CanRead)
                yield break;
            if (transfer.Direction != FileTransferDirection.Download)
                yield break;

            var totalChunks = (int)Math.Ceiling((double)transfer.TotalSize / transfer.ChunkSize);
            var offset = 0L;
            // Enumeration starts from byte 0 wherever earlier GetNextChunkAsync calls left the
            // shared stream.
            if (transfer.FileStream.Position != offset)
            {
                transfer.FileStream.Seek(offset, SeekOrigin.Begin);
            }

            // The loop ends at TotalSize, fixed at admission, or earlier when a read returns no
            // bytes; both lead to completion below.
            for (var chunkIndex = 0; offset < transfer.TotalSize; chunkIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // NOTE: Do NOT wrap the yield in try/catch—CS1626 forbids yielding
                // inside a catch block. Exceptions from reading propagate to the
                // consumer.
                var buffer = _bufferPool.Rent(transfer.ChunkSize);
                int bytesRead;
                try
                {
                    bytesRead = await transfer.FileStream.ReadAsync(
                        buffer.AsMemory(0, transfer.ChunkSize), cancellationToken);
                    if (bytesRead == 0)
                        break;

                    transfer.BytesTransferred += bytesRead;
                    transfer.LastActivityAt = DateTime.UtcNow;

                    // Slicing an array with a range allocates a new array, so the yielded chunk
                    // keeps its bytes after the rented buffer is returned.
                    var chunk = new FileChunk
                    {
                        TransferId = transferId,
                        ChunkIndex = chunkIndex,
                        TotalChunks = totalChunks,
                        Data = buffer[..bytesRead],
                        Offset = offset
                    };

                    ReportProgress(transfer);
                    yield return chunk;
                }
                finally
                {
                    // This finally runs when the consumer asks for the next item or disposes the
                    // enumerator, so the buffer returns to the pool only after the chunk has been
                    // handed over.
                    _bufferPool.Return(buffer);
                }

                offset += bytesRead;
            }

            // Reached only when the loop ends without exception or cancellation; an enumerator
            // disposed early skips it and leaves the transfer in progress.
            await CompleteDownloadAsync(transfer);
        }
        finally
        {
            transfer.SendGate.Release();
        }
    }

    /// <summary>
    /// Streams a download starting at a given chunk index. Unlike ReadChunksAsync it can reopen a
    /// download that completed within the grace window, and it resets BytesTransferred to the
    /// resume offset before reading.
    /// </summary>
    public async IAsyncEnumerable<FileChunk> ReadChunksFromAsync(
        string transferId,
        int fromChunkIndex,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Opportunistically drop expired COMPLETED entries before resolving the id, so a
        // resend after the grace window (represented by an empty stream from the caller)
        // cannot reopen a file the peer already consumed.
        ScavengeExpiredCompletedTransfers();

        if (!_activeTransfers.TryGetValue(transferId, out var transfer))
            yield break;

        await transfer.SendGate.WaitAsync(cancellationToken);
        try
        {
            // Rehydrate completed transfers while we still hold the SendGate, so the reopen
            // is serialized against any concurrent GetNextChunkAsync using the stale handle.
            if (transfer.Status == FileTransferStatus.Completed)
            {
                // Past the 30-second grace window, or with no completion time recorded, the entry
                // is dropped and the sequence is empty.
                if (transfer.CompletedAt is not { } completedAt ||
                    DateTime.UtcNow - completedAt > CompletedTransferGracePeriod)
                {
                    _activeTransfers.TryRemove(transferId, out _);
                    yield break;
                }

                // A completed entry without a source path cannot be reopened and is dropped.
                if (string.IsNullOrEmpty(transfer.SourcePath))
                {
                    _activeTransfers.TryRemove(transferId, out _);
                    yield break;
                }

                // The source is resolved again through the policy instead of reusing the old path
                // as is, so a file changed since completion is held to the same root rules.
                if (!_pathPolicy.TryOpenRead(transfer.SourcePath, transfer.ChunkSize, out var sourceStream, out var sourcePath, out _))
                {
                    _activeTransfers.TryRemove(transferId, out _);
                    yield break;
                }

                // Back to InProgress with CompletedAt cleared, so the sweep no longer treats it as
                // expired and CompleteDownloadAsync runs again at the end.
                transfer.FileStream = sourceStream;
                transfer.SourcePath = sourcePath;
                transfer.Status = FileTransferStatus.InProgress;
                transfer.CompletedAt = null;
                transfer.LastActivityAt = DateTime.UtcNow;
            }

            if (transfer.FileStream == null || !transfer.FileStream.CanRead)
                yield break;

            // A negative index is treated as a request for the whole file.
            if (fromChunkIndex < 0)
                fromChunkIndex = 0;

            var totalChunks = (int)Math.Ceiling((double)transfer.TotalSize / transfer.ChunkSize);
            // Widened to long before multiplying: index 3,000 with 1,048,576-byte chunks is
            // 3,145,728,000, past int.MaxValue.
            var absoluteOffset = (long)fromChunkIndex * transfer.ChunkSize;
            var chunkIndex = fromChunkIndex;

            // The stream is either freshly reopened or still where an earlier read left it, so it
            // is moved to the resume offset whenever it is not already there, including index 0.
            if (transfer.FileStream.Position != absoluteOffset)
            {
                transfer.FileStream.Seek(absoluteOffset, SeekOrigin.Begin);
            }

            // Progress restarts at the resume point; an index beyond the end clamps it to
            // TotalSize and the loop below yields nothing.
            transfer.BytesTransferred = Math.Min(absoluteOffset, transfer.TotalSize);

            while (absoluteOffset < transfer.TotalSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // NOTE: Do NOT wrap the yield in try/catch—CS1626 forbids yielding
                // inside a catch block. Exceptions from reading propagate to the
                // consumer.
                var buffer = _bufferPool.Rent(transfer.ChunkSize);
                int bytesRead;
                try
                {
                    bytesRead = await transfer.FileStream.ReadAsync(
                        buffer.AsMemory(0, transfer.ChunkSize), cancellationToken);
                    if (bytesRead == 0)
                        break;

                    transfer.BytesTransferred += bytesRead;
                    transfer.LastActivityAt = DateTime.UtcNow;

                    var chunk = new FileChunk
                    {
                        TransferId = transferId,
                        ChunkIndex = chunkIndex,
                        TotalChunks = totalChunks,
                        Data = buffer[..bytesRead],
                        Offset = absoluteOffset
                    };

                    ReportProgress(transfer);
                    yield return chunk;
                }
                finally
                {
                    _bufferPool.Return(buffer);
                }

                absoluteOffset += bytesRead;
                chunkIndex++;
            }

            // Runs even when fromChunkIndex is past the end, so such a request still marks the
            // download completed and restarts its grace window.
            await CompleteDownloadAsync(transfer);
        }
        finally
        {
            transfer.SendGate.Release();
        }
    }

    /// <summary>
    /// Public wrapper over the sweep using the current time; it reclaims stalled uploads as well as
    /// completed downloads.
    /// </summary>
    public void ScavengeExpiredCompletedTransfers()
    {
        ScavengeExpiredTransfers();
    }

    /// <summary>
    /// Reclaims transfers whose slot would otherwise be held forever by an unresponsive peer:
    /// completed entries past the grace window (their cached source handle), and inbound uploads
    /// that have carried no chunk within <see cref="IdleUploadTimeout"/> (closed, deleted temp
    /// file, marked failed). A stalled upload is only reclaimed while its receive gate is free,
    /// so a chunk write in progress is never torn down.
    /// </summary>
    internal void ScavengeExpiredTransfers(DateTime? utcNow = null)
    {
        // The sweep shares the admission lock, so it never overlaps a new request's quota check or
        // Dispose.
        lock (_transferAdmissionLock)
        {
            // utcNow lets a caller evaluate expiry at a chosen instant instead of the clock.
            var now = utcNow ?? DateTime.UtcNow;
            // ConcurrentDictionary's enumerator does not throw when entries are removed during the
            // loop.
            foreach (var pair in _activeTransfers)
            {
                var transfer = pair.Value;
                // A download completed 31 seconds ago is stale, one completed 29 seconds ago is
                // kept. Uploads never match here because CompletedAt is only set for downloads.
                var isCompletedAndStale = transfer.Status == FileTransferStatus.Completed &&
                                          transfer.CompletedAt is { } completedAt &&
                                          now - completedAt > CompletedTransferGracePeriod;
                // Only uploads are reclaimed for idleness; an in-progress download is not removed
                // by the sweep, whatever its age.
                var isStalledUpload = transfer.Direction == FileTransferDirection.Upload &&
                                      (transfer.Status is FileTransferStatus.InProgress or FileTransferStatus.Paused) &&
                                      now - transfer.LastActivityAt > IdleUploadTimeout;
                if (!isCompletedAndStale && !isStalledUpload) continue;

                // Taking the receive gate proves no ReceiveChunkAsync call is in
                // flight; the (0) overload does not block.
                var gateHeld = false;
                if (isStalledUpload)
                {
                    gateHeld = transfer.ReceiveGate.Wait(0);
                    if (!gateHeld) continue;
                }

                try
                {
                    // TryRemove can lose to a concurrent fail or cancel that already removed the
                    // entry; then there is nothing left to clean up.
                    if (!_activeTransfers.TryRemove(pair.Key, out var stale)) continue;
                    // Stalled uploads become Failed while stale downloads keep Completed; no
                    // completion event is raised for either.
                    if (isStalledUpload)
                        stale.Status = FileTransferStatus.Failed;
                    DisposeSendCts(stale);

                    stale.FileStream?.Dispose();
                    stale.FileStream = null;
                    // Downloads have no TempPath, so this only removes a stalled upload's partial
                    // staging file.
                    TryDeleteOwnedTemp(stale.TempPath);
                }
                finally
                {
                    if (gateHeld)
                        transfer.ReceiveGate.Release();
                }
            }
        }
    }

    /// <summary>
    /// Cancels and disposes any prior send CTS for <paramref name="transferId"/> and installs a
    /// new one, refreshing the transfer's last activity time.
    /// </summary>
    public CancellationTokenSource? CreateOrReplaceSendCts(string transferId)
    {
        // Unknown ids return null and create nothing.
        if (!_activeTransfers.TryGetValue(transferId, out var transfer))
            return null;

        // The previous source is cancelled before replacement, so any send still using the earlier
        // token sees it cancelled.
        var prior = transfer.SendCts;
        if (prior != null)
        {
            try { prior.Cancel(); } catch { }
            try { prior.Dispose(); } catch { }
        }

        // The new source stays owned by the transfer: DisposeSendCts disposes it on sweep,
        // failure, cancellation or shutdown, and a later call here replaces it.
        var cts = new CancellationTokenSource();
        transfer.SendCts = cts;
        transfer.LastActivityAt = DateTime.UtcNow;
        return cts;
    }

    /// <summary>
    /// Finalizes an upload: checks the byte count, closes the staging stream, reopens the staging
    /// file through the policy to hash it, re-verifies the destination, then moves the file into
    /// place and removes the entry. Both callers turn a throw from here into a failed transfer.
    /// </summary>
    private async Task CompleteUploadAsync(ActiveTransfer transfer)
    {
        // The last-chunk rule in TryValidateUploadChunk already ties completion to TotalSize; this
        // check keeps a short file from being moved into place.
        if (transfer.BytesTransferred != transfer.TotalSize)
            throw new InvalidDataException("Upload size does not match the declared file size.");

        // Flushing and closing first makes the hash cover every written byte and releases this
        // handle before the file is reopened and moved.
        if (transfer.FileStream != null)
        {
            await transfer.FileStream.FlushAsync();
            await transfer.FileStream.DisposeAsync();
            transfer.FileStream = null;
        }

        if (string.IsNullOrEmpty(transfer.TempPath) || string.IsNullOrEmpty(transfer.DestinationPath))
            throw new InvalidDataException("Upload paths are missing.");

        var stagedRead = _pathPolicy.TryOpenRead(transfer.TempPath, transfer.ChunkSize, out var tempStream, out var verifiedTempPath, out var tempOpenError);

        // The path the policy opens must match the recorded staging path (ignoring case on
        // Windows); otherwise the upload fails rather than hashing a different file.
        if (!stagedRead || tempStream == null || !PathsEqual(verifiedTempPath, transfer.TempPath))
        {
            tempStream?.Dispose();
            throw new IOException(tempOpenError ?? "Upload staging file failed final path verification.");
        }

        string checksum;
        await using (tempStream)
        {
            checksum = await CalculateChecksumAsync(tempStream);
        }

        // Destination and parent are checked again just before the move, since the filesystem may
        // have changed during the upload.
        var verifiedDestinationPath = SanitizePath(transfer.DestinationPath, false);
        var destinationParent = Path.GetDirectoryName(transfer.DestinationPath);
        if (verifiedDestinationPath == null || destinationParent == null ||
            SanitizePath(destinationParent, true) == null)
        {
            throw new UnauthorizedAccessException("Upload destination failed final path verification.");
        }

        // overwrite: true replaces any existing file at the destination; the verified path is then
        // what the completion event reports.
        File.Move(transfer.TempPath, verifiedDestinationPath, overwrite: true);
        transfer.DestinationPath = verifiedDestinationPath;
        transfer.Status = FileTransferStatus.Completed;
        
        OnTransferComplete?.Invoke(transfer.TransferId, new FileTransferComplete
        {
            TransferId = transfer.TransferId,
            Success = true,
            FilePath = transfer.DestinationPath,
            Checksum = checksum
        });
        
        // Removal comes after the event, so a handler calling GetTransferProgress still finds the
        // entry.
        _activeTransfers.TryRemove(transfer.TransferId, out _);
    }
    
    /// <summary>
    /// Marks a download completed and reports it with a SHA-256 of the source, computed by
    /// reopening the file through the policy. The early return makes repeated calls do nothing
    /// until ReadChunksFromAsync resets the status.
    /// </summary>
    private async Task CompleteDownloadAsync(ActiveTransfer transfer)
    {
        if (transfer.Status == FileTransferStatus.Completed)
            return;

        transfer.Status = FileTransferStatus.Completed;
        transfer.CompletedAt = DateTime.UtcNow;
        
        if (transfer.FileStream != null)
        {
            await transfer.FileStream.DisposeAsync();
            transfer.FileStream = null;
        }

        string? checksum = null;
        // If the source can no longer be opened, the event still reports success, with a null
        // checksum.
        if (!string.IsNullOrEmpty(transfer.SourcePath) &&
            _pathPolicy.TryOpenRead(transfer.SourcePath, transfer.ChunkSize, out var hashStream, out var hashedPath, out _))
        {
            await using var _ = hashStream;
            checksum = await CalculateChecksumAsync(hashStream);
        }
        
        OnTransferComplete?.Invoke(transfer.TransferId, new FileTransferComplete
        {
            TransferId = transfer.TransferId,
            Success = true,
            FilePath = transfer.SourcePath,
            Checksum = checksum
        });
        
        // The entry is kept until the grace period expires so the peer can resume;
        // the sweep removes it afterwards.
    }
    
    /// <summary>
    /// Detaches the token source before cancelling it, so a second call finds null and does
    /// nothing; exceptions from Cancel or Dispose are swallowed.
    /// </summary>
    private static void DisposeSendCts(ActiveTransfer transfer)
    {
        var cts = transfer.SendCts;
        if (cts == null) return;
        transfer.SendCts = null;
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    /// <summary>
    /// Only the caller that removes the entry cleans it up and raises the event, so two failures on
    /// one id produce one event.
    /// </summary>
    private async Task FailTransferAsync(string transferId, string errorMessage)
    {
        if (_activeTransfers.TryRemove(transferId, out var transfer))
        {
            transfer.Status = FileTransferStatus.Failed;
            if (transfer.FileStream != null)
            {
                await transfer.FileStream.DisposeAsync();
                transfer.FileStream = null;
            }

            TryDeleteOwnedTemp(transfer.TempPath);

            DisposeSendCts(transfer);

            OnTransferComplete?.Invoke(transferId, new FileTransferComplete
            {
                TransferId = transferId,
                Success = false,
                ErrorMessage = errorMessage
            });
        }
    }
    
    /// <summary>
    /// Same cleanup as FailTransferAsync but with Cancelled status and a fixed message; an
    /// unregistered id is ignored.
    /// </summary>
    public async Task CancelTransferAsync(string transferId)
    {
        if (_activeTransfers.TryRemove(transferId, out var transfer))
        {
            transfer.Status = FileTransferStatus.Cancelled;
            DisposeSendCts(transfer);
            if (transfer.FileStream != null)
            {
                await transfer.FileStream.DisposeAsync();
                transfer.FileStream = null;
            }

            TryDeleteOwnedTemp(transfer.TempPath);

            OnTransferComplete?.Invoke(transferId, new FileTransferComplete
            {
                TransferId = transferId,
                Success = false,
                ErrorMessage = "Transfer cancelled"
            });
        }
    }

    /// <summary>
    /// Cancels every active transfer owned by <paramref name="sessionId"/>, so partial upload
    /// temp files are cleaned up instead of lingering.
    /// </summary>
    public async Task CancelSessionTransfersAsync(string sessionId)
    {
        // Blank ids return at once; matching uses the raw SessionId, not the quota label.
        if (string.IsNullOrWhiteSpace(sessionId)) return;

        // Ids are collected into an array first, so cancelling, which removes entries, does not
        // run inside the enumeration.
        var ids = _activeTransfers
            .Where(kv => string.Equals(kv.Value.SessionId, sessionId, StringComparison.Ordinal))
            .Select(kv => kv.Key)
            .ToArray();

        foreach (var id in ids)
        {
            await CancelTransferAsync(id);
        }
    }
    
    /// <summary>
    /// Only the status and activity time change; chunk handling does not consult the status, and an
    /// upload paused for more than five minutes is still reclaimed by the sweep.
    /// </summary>
    public void PauseTransfer(string transferId)
    {
        if (_activeTransfers.TryGetValue(transferId, out var transfer))
        {
            transfer.Status = FileTransferStatus.Paused;
            transfer.LastActivityAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Restores InProgress and refreshes the activity time; it does not reopen a closed stream.
    /// </summary>
    public void ResumeTransfer(string transferId)
    {
        if (_activeTransfers.TryGetValue(transferId, out var transfer))
        {
            transfer.Status = FileTransferStatus.InProgress;
            transfer.LastActivityAt = DateTime.UtcNow;
        }
    }
    
    /// <summary>
    /// Lists one directory for the remote browser. An empty path returns the allowed roots as a
    /// virtual top level; any other path must resolve through the policy and exist. Links and
    /// junctions are hidden, unreadable entries are skipped, and other exceptions become an
    /// unsuccessful response carrying their message.
    /// </summary>
    public BrowseDirectoryResponse BrowseDirectory(BrowseDirectoryRequest request)
    {
        try
        {
            // If no path specified, root level virtual list: only allowed roots.
            if (string.IsNullOrEmpty(request.Path))
            {
                return GetAllowedRootList();
            }

            // Validate directory path
            var safePath = SanitizePath(request.Path, requireExists: true);
            if (safePath == null)
            {
                return new BrowseDirectoryResponse
                {
                    Success = false,
                    ErrorMessage = "Access denied: Invalid or restricted path"
                };
            }

            var directory = new DirectoryInfo(safePath);
            // The policy checked existence only; this also fails when the path names a file rather
            // than a directory.
            if (!directory.Exists)
            {
                return new BrowseDirectoryResponse
                {
                    Success = false,
                    ErrorMessage = $"Directory not found: {request.Path}"
                };
            }

            var items = new List<RemoteFileInfo>();

            // Add directories (hide reparse points: links/junctions).
            foreach (var dir in directory.EnumerateDirectories())
            {
                try
                {
                    // Each entry has its own try, so one inaccessible item does not abort the
                    // listing.
                    if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                    items.Add(new RemoteFileInfo
                    {
                        Name = dir.Name,
                        FullPath = dir.FullName,
                        IsDirectory = true,
                        Size = 0,
                        LastModified = dir.LastWriteTime,
                        Attributes = dir.Attributes
                    });
                }
                catch (UnauthorizedAccessException) { }
            }

            // Add files (hide reparse points: links/junctions).
            foreach (var file in directory.EnumerateFiles())
            {
                try
                {
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                    items.Add(new RemoteFileInfo
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        IsDirectory = false,
                        Size = file.Length,
                        LastModified = file.LastWriteTime,
                        Attributes = file.Attributes
                    });
                }
                catch (UnauthorizedAccessException) { }
            }

            // The parent is offered only if it also resolves through the policy, so at a root
            // whose parent lies outside every allowed root, ParentPath is null.
            var parentPath = directory.Parent?.FullName;
            // Ensure parent path is also validated
            if (parentPath != null && SanitizePath(parentPath, requireExists: true) == null)
            {
                parentPath = null;
            }

            return new BrowseDirectoryResponse
            {
                Success = true,
                CurrentPath = directory.FullName,
                ParentPath = parentPath,
                Items = items
            };
        }
        catch (Exception ex)
        {
            return new BrowseDirectoryResponse
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Builds the virtual top level from the policy's roots, skipping roots that are missing, are
    /// reparse points, or throw while being read.
    /// </summary>
    private BrowseDirectoryResponse GetAllowedRootList()
    {
        var items = new List<RemoteFileInfo>();
        foreach (var root in _pathPolicy.AllowedRoots)
        {
            try
            {
                var dir = new DirectoryInfo(root);
                if (!dir.Exists)
                    continue;
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                items.Add(new RemoteFileInfo
                {
                    Name = dir.Name,
                    FullPath = dir.FullName,
                    IsDirectory = true,
                    Size = 0,
                    LastModified = dir.LastWriteTime,
                    Attributes = dir.Attributes
                });
            }
            catch { }
        }
        return new BrowseDirectoryResponse
        {
            Success = true,
            CurrentPath = "",
            ParentPath = null,
            Items = items
        };
    }
    
    /// <summary>
    /// Speed is the average since StartTime, not a recent rate. For example 50,000,000 bytes after
    /// 10 seconds gives 5,000,000 bytes per second, and with 50,000,000 bytes left the estimate is
    /// 10 seconds. Zero elapsed time or zero speed makes both values 0.
    /// </summary>
    private void ReportProgress(ActiveTransfer transfer)
    {
        var elapsed = DateTime.UtcNow - transfer.StartTime;
        var speed = elapsed.TotalSeconds > 0 ? transfer.BytesTransferred / elapsed.TotalSeconds : 0;
        var remaining = transfer.TotalSize - transfer.BytesTransferred;
        var estimatedSeconds = speed > 0 ? remaining / speed : 0;
        
        OnProgressUpdated?.Invoke(transfer.TransferId, new FileTransferProgress
        {
            TransferId = transfer.TransferId,
            BytesTransferred = transfer.BytesTransferred,
            TotalBytes = transfer.TotalSize,
            SpeedBytesPerSecond = speed,
            EstimatedSecondsRemaining = estimatedSeconds,
            Status = transfer.Status
        });
    }
    
    /// <summary>
    /// SHA-256 of the stream from its current position to the end, returned as 64 uppercase hex
    /// characters.
    /// </summary>
    private static async Task<string> CalculateChecksumAsync(Stream stream)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream);
        return Convert.ToHexString(hash);
    }
    /// <summary>
    /// Deletes a staging file only when the policy resolves the path to an existing entry and the
    /// resolved form equals the given path; anything else is left alone. Only I/O and access errors
    /// are logged and swallowed.
    /// </summary>
    private void TryDeleteOwnedTemp(string? tempPath)
    {
        if (string.IsNullOrEmpty(tempPath) || !_pathPolicy.TryResolve(tempPath, requireExists: true, out var validatedTempPath) || !PathsEqual(validatedTempPath, tempPath))
        {
            return;
        }

        try
        {
            File.Delete(validatedTempPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[FileTransfer] Failed to delete temp file: {ex.Message}");
        }
    }

    /// <summary>
    /// Compares after trimming one trailing separator, ignoring case only on Windows: there
    /// C:\Temp\ equals c:\temp, while /tmp/A and /tmp/a differ elsewhere.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(left),
            Path.TrimEndingDirectorySeparator(right),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Same calculation as ReportProgress, returned on demand instead of raised; null for ids no
    /// longer registered, which includes finished uploads.
    /// </summary>
    public FileTransferProgress? GetTransferProgress(string transferId)
    {
        if (!_activeTransfers.TryGetValue(transferId, out var transfer))
            return null;

        var elapsed = DateTime.UtcNow - transfer.StartTime;
        var speed = elapsed.TotalSeconds > 0 ? transfer.BytesTransferred / elapsed.TotalSeconds : 0;
        var remaining = transfer.TotalSize - transfer.BytesTransferred;
        var estimatedSeconds = speed > 0 ? remaining / speed : 0;

        return new FileTransferProgress
        {
            TransferId = transfer.TransferId,
            BytesTransferred = transfer.BytesTransferred,
            TotalBytes = transfer.TotalSize,
            SpeedBytesPerSecond = speed,
            EstimatedSecondsRemaining = estimatedSeconds,
            Status = transfer.Status
        };
    }

    /// <summary>
    /// The timer is disposed first so no new sweep starts; a sweep already waiting on the lock then
    /// finds an empty registry. Streams and send tokens are closed and staging files deleted
    /// without raising completion events.
    /// </summary>
    public void Dispose()
    {
        _idleSweepTimer.Dispose();

        lock (_transferAdmissionLock)
        {
            if (_disposed)
                return;

            _disposed = true;
            foreach (var transfer in _activeTransfers.Values)
            {
                DisposeSendCts(transfer);
                transfer.FileStream?.Dispose();
                transfer.FileStream = null;
                TryDeleteOwnedTemp(transfer.TempPath);
            }

            _activeTransfers.Clear();
        }
    }

    /// <summary>
    /// Mutable per-transfer state shared by the request, chunk and sweep paths. Uploads use
    /// DestinationPath and TempPath; downloads use SourcePath and CompletedAt.
    /// </summary>
    private class ActiveTransfer
    {
        public string TransferId { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long TotalSize { get; set; }
        public int ChunkSize { get; set; }
        public FileTransferDirection Direction { get; set; }
        public string? SourcePath { get; set; }
        public string? DestinationPath { get; set; }
        public string? TempPath { get; set; }
        /// <summary>
        /// For uploads this is the next expected offset; for downloads it counts bytes served and
        /// is reset by ReadChunksFromAsync.
        /// </summary>
        public long BytesTransferred { get; set; }
        /// <summary>
        /// Upload-only: the index the next chunk must carry.
        /// </summary>
        public int ChunksReceived { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Refreshed by chunks, pause, resume and a new send token; the sweep compares it with
        /// IdleUploadTimeout.
        /// </summary>
        public DateTime LastActivityAt { get; set; }
        public FileTransferStatus Status { get; set; }
        public FileStream? FileStream { get; set; }

        /// <summary>
        /// Serializes upload chunk writes with each other and with CompleteUploadAsync.
        /// </summary>
        public SemaphoreSlim ReceiveGate { get; } = new(1, 1);

        /// <summary>
        /// Token source for a running send; cancelled on expiry, failure or cancellation.
        /// </summary>
        public CancellationTokenSource? SendCts { get; set; }

        /// <summary>
        /// Set when a download completes. The entry is kept for a short grace window so the
        /// peer can still resume it. Uploads are removed as soon as they complete.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Serializes use of a download's shared stream and position between GetNextChunkAsync and
        /// the two enumerators, and guards the reopen in ReadChunksFromAsync.
        /// </summary>
        public SemaphoreSlim SendGate { get; } = new(1, 1);
    }
}
