/*
 * Records session messages and text notes to an append-only file. The constructor writes the
 * header, and each write appends a 9-byte record head and its payload, timed from the header's
 * start. Writes and disposal share one lock. Any I/O failure sets Failed and drops the stream,
 * after which writes return without effect and the session goes on.
 */
using System.Buffers.Binary;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// .dwr biçimi — salt eklemeli (append-only): Başlık [DWRC][sürüm u8][SessionId]
/// [OperatorName][Width i32][Height i32][StartedUtc i64 Unix milisaniye];
/// Olay [t_ms u32 LE][tür u8][uzunluk i32 LE][yük].
/// </summary>
public readonly record struct RecordedEvent(TimeSpan Offset, string Text);

/// <summary>
/// Written in field order; BinaryWriter prefixes each string with its UTF-8 byte length.
/// </summary>
public sealed record RecordingHeader(string SessionId, string OperatorName, int Width, int Height, DateTimeOffset StartedUtc);

public static class RecordingFormat
{
    public const string Extension = ".dwr";
    internal const byte Version = 1;
    internal static ReadOnlySpan<byte> Magic => "DWRC"u8;
    /// <summary>Not olayının tür baytı (WriteEvent).</summary>
    public const byte EventMarker = 200;
}

/// <summary>Oturum mesajlarını .dwr dosyasına kaydeder. Kayıt başarısız olursa istisna fırlatmaz, Failed işaretlenir; oturum etkilenmez. Yazımlar kilitle sıralanır.</summary>
public sealed class SessionRecorder : IDisposable
{
    private readonly DateTimeOffset _started;
    private FileStream? _stream;
    private bool _disposed;

    public string Path { get; }
    /// <summary>Disk/yetki arızası nedeniyle kayıt kapandı.</summary>
    public bool Failed { get; private set; }
    public long Bytes { get; private set; }

    /// <summary>Write ve WriteEvent farklı iş parçacıklarından eşzamanlı çağrılabilir.</summary>
    private readonly object _gate = new();

    public SessionRecorder(string path, RecordingHeader header)
    {
        Path = path;
        _started = header.StartedUtc;
        try
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (dir != null) Directory.CreateDirectory(dir);
            // FileMode.Create replaces an existing file, and FileShare.Read lets other readers
            // open it during recording.
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // leaveOpen keeps _stream usable after this writer is disposed at the end of the
            // block.
            using var w = new BinaryWriter(_stream, System.Text.Encoding.UTF8, leaveOpen: true);
            w.Write(RecordingFormat.Magic);
            w.Write(RecordingFormat.Version);
            w.Write(header.SessionId);
            w.Write(header.OperatorName);
            w.Write(header.Width);
            w.Write(header.Height);
            w.Write(header.StartedUtc.ToUnixTimeMilliseconds());
            w.Flush();
            Bytes = _stream.Position;
        }
        catch { BozulduDosya(); }
    }

    public void Write(RemoteDesktop.Core.Protocol.MessageType type, byte[] payload) => Yaz((byte)type, payload);

    /// <summary>Not olayı: metin, kayıt başlangıcına göre zaman damgasıyla EventMarker türünde yazılır.</summary>
    public void WriteEvent(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        Yaz(RecordingFormat.EventMarker, System.Text.Encoding.UTF8.GetBytes(text));
    }

    private void Yaz(byte type, byte[] payload)
    {
        lock (_gate)
        {
            if (_stream == null || _disposed) return;
            try
            {
                // Offsets count from header.StartedUtc, not from construction; clamping gives 0 if
                // that time lies ahead and saturates near 49.7 days. Example: 1500 ms after start
                // writes DC 05 00 00.
                var t = (long)(DateTimeOffset.UtcNow - _started).TotalMilliseconds;
                Span<byte> head = stackalloc byte[9];
                BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)Math.Clamp(t, 0, uint.MaxValue));
                head[4] = type;
                BinaryPrimitives.WriteInt32LittleEndian(head[5..], payload.Length);
                // Önce başlık, sonra yük.
                _stream.Write(head);
                _stream.Write(payload, 0, payload.Length);
                // A note "abc" adds 9 + 3 = 12. Nothing is flushed here, so records may wait in
                // the stream's buffer until Dispose.
                Bytes += 9 + payload.Length;
            }
            catch { BozulduDosya(); }
        }
    }

    /// <summary>Kayıt bozuldu: Failed işaretlenir ve akış kapatılır.</summary>
    private void BozulduDosya()
    {
        // Called from the constructor and from inside the lock in Yaz; with _stream null every
        // later write returns at its first check.
        Failed = true;
        try { _stream?.Dispose(); } catch { }
        _stream = null;
    }

    public void Dispose()
    {
        // Çift Dispose güvenli: ikinci çağrı hiçbir şey yapmaz.
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Flush and close happen under the lock, so a write in progress on another thread
            // finishes first.
            try { _stream?.Flush(); } catch { }
            try { _stream?.Dispose(); } catch { }
            _stream = null;
        }
    }
}
