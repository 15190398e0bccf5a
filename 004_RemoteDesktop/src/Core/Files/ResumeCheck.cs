/*
 * Decides whether an interrupted transfer can continue where the partial file stopped. One side
 * hashes, with SHA-256, up to the last 64 KiB before an offset using TailHash, taking the partial
 * file at its own length. The other side passes its own stream, that same offset and that hash to
 * CanResume, and the transfer resumes only on a match.
 */
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Files;

// Was a partial file really the same partial file, or another one that happens to share a name and
// a size. The file's own bytes are compared at the point already written, so a new file carrying
// the old one's name cannot pass.
public static class ResumeCheck
{
    // The trailing window hashed.
    public const int TailBytes = 65536;
    public const int HashBytes = 32; // SHA-256

    // The last TailBytes of the prefix in front of offset. Restores the position when done. A
    // missing prefix, an unreadable one, or an empty window all return an empty array, and an empty
    // array never compares equal to anything.
    public static byte[] TailHash(Stream stream, long offset)
    {
        if (offset <= 0 || offset > stream.Length)
        {
            return Array.Empty<byte>();
        }

        // Example: offset 10,000 hashes bytes 0 to 9,999. Offset 200,000 hashes the 65,536 bytes
        // starting at 134,464.
        var window = (int)Math.Min(TailBytes, offset);
        var start = offset - window;

        try
        {
            var before = stream.Position;
            try
            {
                stream.Position = start;
                var buffer = new byte[window];
                if (ReadExactly(stream, buffer) != window)
                {
                    return Array.Empty<byte>();
                }
                return SHA256.HashData(buffer);
            }
            finally
            {
                // Restoring the position in finally lets a caller reading this same stream carry
                // on from its old position, even when the read fails.
                stream.Position = before;
            }
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    public static byte[] TailHash(string path, long offset)
    {
        try
        {
            // FileShare.ReadWrite lets the file open while another handle is still writing it. A
            // failed open yields the empty array.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return TailHash(stream, offset);
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    // The partial destination is offset bytes long and its last window hashes to expectedTail.
    public static bool CanResume(Stream source, long offset, byte[] expectedTail)
    {
        // The expected hash's length is checked first, so a malformed or empty hash is refused
        // before anything is read.
        if (offset <= 0 || expectedTail.Length != HashBytes)
        {
            return false;
        }
        if (offset > source.Length)
        {
            return false;
        }

        var actual = TailHash(source, offset);
        if (actual.Length != HashBytes)
        {
            return false;
        }

        // FixedTimeEquals takes the same time wherever the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(actual, expectedTail);
    }

    static int ReadExactly(Stream stream, byte[] buffer)
    {
        var got = 0;
        // Read may return fewer bytes than asked, hence the loop. A return of zero means end of
        // stream, and the resulting short count makes TailHash give up.
        while (got < buffer.Length)
        {
            var r = stream.Read(buffer, got, buffer.Length - got);
            if (r <= 0)
            {
                break;
            }
            got += r;
        }
        return got;
    }
}
