/*
 * Reads saved session recordings. Open checks a fixed header: four marker bytes, version byte 1,
 * two length-prefixed UTF-8 strings, two Int32 sizes and an Int64 Unix-millisecond start time. It
 * returns a reader positioned at the first record, or null if anything fails. Read then scans
 * records from that same stream and ends quietly on a short read, a bad length or an exception.
 */
namespace RemoteDesktop.Core.Session;

using System.Buffers.Binary;
using System.Text;
using MonitorInfo = RemoteDesktop.Shared.Models.MonitorInfo;

public sealed class RecordingReader : IDisposable
{
    private readonly FileStream _stream;
    public RecordingHeader Header { get; }
    private RecordingReader(FileStream stream, RecordingHeader header) { _stream = stream; Header = header; }

    /// <summary>Open and validate the header. Null if not a readable recording.</summary>
    public static RecordingReader Open(string path)
    {
        FileStream fs = null;
        try
        {
            // FileShare.ReadWrite lets a recording open even while another handle is still writing
            // to it.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            // leaveOpen keeps fs usable after this BinaryReader is disposed, since the returned
            // reader owns fs.
            using var r = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);
            byte[] magic = r.ReadBytes(4);
            if (!magic.AsSpan().SequenceEqual(RecordingFormat.Magic)) throw new InvalidDataException();
            if (r.ReadByte() != 1) throw new InvalidDataException();
            string controller = r.ReadString();
            string host = r.ReadString();
            int width = r.ReadInt32();
            int height = r.ReadInt32();
            long startedMs = r.ReadInt64();
            return new RecordingReader(fs, new RecordingHeader(
                controller, host, width, height, DateTimeOffset.FromUnixTimeMilliseconds(startedMs)));
        }
        catch
        {
            // Any failure, including a header cut short, disposes the stream before returning
            // null.
            try { fs?.Dispose(); } catch { }
            return null;
        }
    }

    /// <summary>Sequential record scan. A torn final record just ends the stream.</summary>
    public IEnumerable<(TimeSpan T, byte Type, byte[] Payload)> Read()
    {
        var hdr = new byte[9];
        while (true)
        {
            (TimeSpan T, byte Type, byte[] Payload) record;
            // A yield cannot sit inside a try with a catch, so the record is built here and
            // yielded afterwards.
            try
            {
                if (_stream.Read(hdr, 0, 9) != 9) yield break;
                // Example: header bytes E8 03 00 00, 02, 10 00 00 00 give 1000 ms, type 2 and a
                // 16-byte payload.
                uint ms = BinaryPrimitives.ReadUInt32LittleEndian(hdr);
                byte type = hdr[4];
                int len = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(5));
                // Sanity cap: a corrupted length shouldn't allocate gigabytes.
                if (len < 0 || len > 64 * 1024 * 1024) yield break;
                var payload = new byte[len];
                int got = 0;
                // Read may return fewer bytes than requested. A zero return means a truncated
                // payload, which ends the scan.
                while (got < len)
                {
                    int n = _stream.Read(payload, got, len - got);
                    if (n <= 0) yield break;
                    got += n;
                }
                record = (TimeSpan.FromMilliseconds(ms), type, payload);
            }
            catch { yield break; }
            yield return record;
        }
    }

    public void Dispose() { try { _stream.Dispose(); } catch { } }
}

public readonly record struct RateState(byte Level, byte Scale, int Fps, int Quality);

public readonly record struct MonitorSelection(IReadOnlyList<MonitorInfo> Monitors, int Selected);
