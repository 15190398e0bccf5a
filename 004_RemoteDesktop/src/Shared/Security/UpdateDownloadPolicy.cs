/*
 * Limits update downloads twice: once on the declared Content-Length before reading, and again
 * while copying, by counting the bytes actually read, so a missing or false header cannot let an
 * oversized body through.
 */
namespace RemoteDesktop.Shared.Security;

public static class UpdateDownloadPolicy
{
    public const long MaxManifestBytes = 1L * 1024 * 1024;
    public const long MaxDownloadBytes = 512L * 1024 * 1024;
    public static readonly TimeSpan BodyReadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A missing length passes because CopyToAsync still enforces the cap. A negative length or a
    /// non-positive limit fails.
    /// </summary>
    public static bool IsContentLengthAllowed(long? contentLength, long maxBytes = MaxDownloadBytes)
        => maxBytes > 0 && (!contentLength.HasValue || (contentLength.Value >= 0 && contentLength.Value <= maxBytes));

    public static async Task<long> CopyToAsync(Stream source, Stream destination, long maxBytes = MaxDownloadBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        if (!source.CanRead) throw new ArgumentException("Update source stream must be readable.", nameof(source));
        if (!destination.CanWrite) throw new ArgumentException("Update destination stream must be writable.", nameof(destination));
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));

        var buffer = new byte[81920];
        long totalBytes = 0;
        while (true)
        {
            var bytesRead = await source.ReadAsync(buffer, cancellationToken);
            if (bytesRead == 0) return totalBytes;
            // Compared with the remaining room, so nothing from an overflowing read is written.
            // For example, with a limit of 100, a total of 90 and a read of 20, it throws with the
            // destination still holding 90 bytes.
            if (bytesRead > maxBytes - totalBytes)
                throw new InvalidDataException($"Update payload exceeds the {maxBytes}-byte limit.");
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            totalBytes += bytesRead;
        }
    }
}
