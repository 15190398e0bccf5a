using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteDesktop.Shared.Protocol;

// ----------------------------------------------------------------------------------
// Supportchat (v2-Protokoll). Der Codec ist bewusst I/O-frei, damit jedes Byte per
// Komponententest gepinnt werden kann.
//
// Dateitransfer:  FileStart → Data* → FileEnd (oder FileCancel).
// Für Texte: genau eine Text-Nachricht. Kein Ack, kein Request-Resend; ein Ausreißer
// bricht die Übertragung ab.
// ----------------------------------------------------------------------------------

/// <summary>Meldung über einen begonnenen Dateiempfang.</summary>
public sealed record ChatTransferInfo(uint Id, string Name, long Size, ChatFileKind Kind, DateTimeOffset Time);

/// <summary>
/// Zulässige Dateitypen. Nur diese dürfen übertragen werden.
/// </summary>
public static class ChatFiles
{
    /// <summary>
    /// The keys are the only allowed extensions. Each one needs a kind and a check on the first
    /// bytes.
    /// </summary>
    private static readonly Dictionary<string, (ChatFileKind, Func<byte[], bool>)> Types = new()
    {
        [".jpg"]  = (ChatFileKind.Image, IsJpeg),
        [".jpeg"] = (ChatFileKind.Image, IsJpeg),
        [".png"]  = (ChatFileKind.Image, d => StartsWith(d, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)),
        [".gif"]  = (ChatFileKind.Image, d => Ascii(d, 0, "GIF87a") || Ascii(d, 0, "GIF89a")),
        [".webp"] = (ChatFileKind.Image, d => Ascii(d, 0, "RIFF") && Ascii(d, 8, "WEBP")),
    };

    /// <summary>
    /// Empty files are rejected, and the maximum is 1,048,576 bytes.
    /// </summary>
    public static bool IsAllowedSize(long size) => size is > 0 and <= MaxFileSize;
    public const long MaxFileSize = 1024 * 1024;

    public static IReadOnlyCollection<string> Extensions => Types.Keys;
    public static string DialogFilter(string allLabel) => $"{allLabel}|{string.Join(";", Types.Keys.Select(e => "*" + e))}";

    /// <summary>Erweiterung (klein, mit Punkt) – maßgebliches Merkmal für den Dateityp.</summary>
    public static string ExtensionOf(string nameOrPath) => Path.GetExtension(nameOrPath).ToLowerInvariant();
    public static bool IsAllowedName(string nameOrPath) => Types.ContainsKey(ExtensionOf(nameOrPath));
    public static ChatFileKind? KindOf(string nameOrPath) => Types.TryGetValue(ExtensionOf(nameOrPath), out var e) ? e.Item1 : null;

    /// <summary>Erste Bytes der Datei – doppelte Absicherung gegen ein als Bild getarntes Programm.</summary>
    public const int HeadBytes = 64;
    /// <summary>
    /// An empty head never matches.
    /// </summary>
    public static bool MatchesContent(string nameOrPath, ReadOnlySpan<byte> head) =>
        head.Length > 0 && Types.TryGetValue(ExtensionOf(nameOrPath), out var e) && e.Item2(head.ToArray());

    /// <summary>Nur zulässige Erweiterung, zulässige Größe <i>und</i> passende Dateianfänge.</summary>
    public static bool IsAllowedFile(string path)
    {
        if (!IsAllowedName(path)) return false;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (!IsAllowedSize(stream.Length)) return false;
            var head = new byte[HeadBytes];
            // Files shorter than 64 bytes give a shorter head, and only the bytes actually read
            // are checked.
            var read = stream.ReadAtLeast(head, HeadBytes, throwOnEndOfStream: false);
            return MatchesContent(path, head.AsSpan(..read));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static bool IsJpeg(byte[] d) => StartsWith(d, 0xFF, 0xD8, 0xFF);

    private static bool StartsWith(byte[] d, params byte[] prefix) =>
        d.Length >= prefix.Length && d.AsSpan(..prefix.Length).SequenceEqual(prefix);

    /// <summary>
    /// Bounds are checked first. WEBP at offset 8 needs at least 12 bytes.
    /// </summary>
    private static bool Ascii(byte[] d, int offset, string s) =>
        d.Length >= offset + s.Length && d.AsSpan(offset, s.Length).SequenceEqual(Encoding.ASCII.GetBytes(s));

    /// <summary>
    /// Nur der anzeigbare Dateiname – ohne Ordner, Laufwerke oder Querverweise.
    /// Dies ist die einzige erlaubte Quelle für einen Zielpfad:
    /// der Name ist Datenpuffer, kein Pfad.
    /// </summary>
    public static string SafeName(string? name)
    {
        // Beide Trennzeichen und nur den Nachnamen: "C:\x\c.exe" entsteht nicht.
        var baseName = Path.GetFileName((name ?? "")
            .Replace('\\', '/').Split('/').Last());
        // These characters are replaced with '_' as well as the platform's own invalid characters,
        // so a name made on any system is also usable on Windows.
        var chars = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '|', '?', '*' }));
        var sb = new StringBuilder();
        foreach (var c in baseName)
            sb.Append(char.IsControl(c) || chars.Contains(c) ? '_' : c);
        // The extension is lowercased after replacement, so "Photo.PNG" becomes "Photo.png".
        var ext = ExtensionOf(sb.ToString());
        // Trailing dots and spaces are trimmed, and an empty stem becomes "Datei". For example,
        // ".png" gives "Datei.png".
        var bareName = Path.GetFileNameWithoutExtension(sb.ToString()).Trim().TrimEnd('.');
        if (bareName.Length == 0) bareName = "Datei";
        // The stem is capped at 100 characters and the extension is added after the cap.
        if (bareName.Length > 100) bareName = bareName[..100];
        var up = bareName.ToUpperInvariant();
        // Reserved device names get a leading underscore: "con.png" becomes "_con.png" and
        // "LPT1.gif" becomes "_LPT1.gif".
        if (up is "CON" or "PRN" or "AUX" or "NUL" || (up.Length == 4 && (up.StartsWith("COM") || up.StartsWith("LPT"))
            && char.IsDigit(up[3])))
            bareName = "_" + bareName;
        return bareName + ext;
    }

    public static string FormatSize(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        var v = (double)bytes; var i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Below 1024 the exact count is shown. 1536 gives "1.5 KB" with the current culture's
        // separator.
        return i == 0 ? $"{bytes} B" : $"{v:0.#} {u[i]}";
    }
}

/// <summary>
/// Frame layout: 'T','C', version, kind, id (4 bytes little-endian), seq (4 bytes little-endian),
/// then the payload.
/// </summary>
public static class ChatCodec
{
    internal const byte Version = 2;
    internal const byte KindText = 1, KindFileStart = 3, KindFileData = 4, KindFileEnd = 5, KindFileCancel = 6;

    public const int HeaderSize = 12;
    public const int ChunkPayload = 16 * 1024;
    public const int MaxTextLength = 2000;

    /// <summary>
    /// The cap counts characters before trimming. CR is dropped, so CRLF becomes LF.
    /// </summary>
    public static string CleanText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(Math.Min(text.Length, MaxTextLength));
        foreach (var ch in text)
        {
            if (sb.Length >= MaxTextLength) break;
            if (char.IsControl(ch) && ch is not '\n' and not '\t') continue;
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    public static byte[] Text(uint id, string? text) => Frame(KindText, id, 0, Encoding.UTF8.GetBytes(CleanText(text)));

    /// <summary>
    /// N and S are the JSON keys on the wire.
    /// </summary>
    internal sealed record FileStartInfo(string N, long S);

    public static byte[] FileStart(uint id, string name, long size) =>
        Frame(KindFileStart, id, 0, JsonSerializer.SerializeToUtf8Bytes(new FileStartInfo(ChatFiles.SafeName(name), size)));

    public static byte[] FileData(uint id, uint seq, ReadOnlySpan<byte> data) => Frame(KindFileData, id, seq, data);

    /// <summary>Abschluss mit dem SHA-256 über den gesamten Dateiinhalt.</summary>
    public static byte[] FileEnd(uint id, uint seq, byte[] sha256) => Frame(KindFileEnd, id, seq, sha256);

    public static byte[] FileCancel(uint id) => Frame(KindFileCancel, id, 0, ReadOnlySpan<byte>.Empty);

    internal static byte[] Frame(byte kind, uint id, uint seq, ReadOnlySpan<byte> payload)
    {
        var buffer = new byte[HeaderSize + payload.Length];
        buffer[0] = (byte)'T'; buffer[1] = (byte)'C';
        buffer[2] = Version; buffer[3] = kind;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4), id);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(8), seq);
        payload.CopyTo(buffer.AsSpan(HeaderSize));
        return buffer;
    }

    /// <summary>
    /// Only length, magic and version are checked here; the kind is checked by the caller.
    /// </summary>
    internal static bool TryReadHeader(ReadOnlySpan<byte> d, out byte kind, out uint id, out uint seq)
    {
        kind = 0; id = 0; seq = 0;
        if (d.Length < HeaderSize || d[0] != (byte)'T' || d[1] != (byte)'C' || d[2] != Version) return false;
        kind = d[3];
        id = BinaryPrimitives.ReadUInt32LittleEndian(d[4..]);
        seq = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        return true;
    }
}

/// <summary>
/// Zustandsautomat für den Empfang von Chat-Texten und Dateien. Eine Datei wird **nur** gemeldet,
/// wenn der Transfer vollständig, in richtiger Reihenfolge und mit passender Prüfsumme unter
/// <c>SafeName</c> geschrieben wurde.
/// </summary>
public sealed class ChatReceiver : IDisposable
{
    private sealed class Incoming(string name, long size, string path, ChatFileKind kind, FileStream stream)
    {
        public string Name { get; } = name;
        public long Size { get; } = size;
        public string Path { get; } = path;
        public ChatFileKind Kind { get; } = kind;
        public FileStream Stream { get; } = stream;
        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public MemoryStream Head { get; } = new();
        public long Received { get; set; }
        public long LastReported { get; set; }
        public uint NextSeq { get; set; }

        /// <summary>
        /// The folder delete succeeds only once the file is gone. Errors are swallowed so that the
        /// failure is still reported.
        /// </summary>
        public void Discard()
        {
            Stream.Dispose(); Hash.Dispose();
            try { File.Delete(Path); Directory.Delete(System.IO.Path.GetDirectoryName(Path)!); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Starts beyond 8 open transfers are ignored.
    /// </summary>
    private const int MaxConcurrent = 8;
    /// <summary>
    /// With 16 KiB chunks, progress is reported every 16 chunks.
    /// </summary>
    private const long ProgressStep = 256 * 1024;

    private readonly string _inbox;
    private readonly Dictionary<uint, Incoming> _files = new();

    public ChatReceiver(string inboxDirectory) => _inbox = inboxDirectory;

    public event Action<ChatMessage>? TextReceived;
    public event Action<ChatTransferInfo>? FileStarted;
    public event Action<uint, long>? FileProgress;
    public event Action<uint, ChatFile?>? FileFinished;

    public void Add(ReadOnlySpan<byte> data, DateTimeOffset now)
    {
        // Frames with a bad header and unknown kinds are ignored silently.
        if (!ChatCodec.TryReadHeader(data, out var kind, out var id, out var seq)) return;
        var payload = data[ChatCodec.HeaderSize..];
        switch (kind)
        {
            // Text payloads over 8000 bytes (4 bytes for each of 2000 characters) fall through the
            // switch and are dropped.
            case ChatCodec.KindText when payload.Length <= 4 * ChatCodec.MaxTextLength:
                var text = ChatCodec.CleanText(Encoding.UTF8.GetString(payload));
                if (text.Length > 0) TextReceived?.Invoke(new ChatMessage(false, now, text));
                break;
            case ChatCodec.KindFileStart: Start(id, payload, now); break;
            case ChatCodec.KindFileData: Data(id, seq, payload); break;
            case ChatCodec.KindFileEnd: End(id, seq, payload); break;
            case ChatCodec.KindFileCancel: Fail(id); break;
        }
    }

    private void Start(uint id, ReadOnlySpan<byte> payload, DateTimeOffset now)
    {
        ChatCodec.FileStartInfo? info;
        // Payloads over 4096 bytes are not parsed. A missing name becomes "Datei" without an
        // extension and is then rejected.
        try { info = payload.Length <= 4096 ? JsonSerializer.Deserialize<ChatCodec.FileStartInfo>(payload) : null; }
        catch (JsonException) { info = null; }
        var name = ChatFiles.SafeName(info?.N);
        // A second start for an active id is ignored, and the running transfer keeps it.
        if (info is null || !ChatFiles.IsAllowedSize(info.S) || !ChatFiles.IsAllowedName(name)
            || _files.ContainsKey(id) || _files.Count >= MaxConcurrent) return;

        string file;
        FileStream stream;
        try
        {
            // Each transfer gets its own folder from the id in hex plus 8 random hex characters,
            // so two transfers with the same name never collide. CreateNew then fails rather than
            // overwrite.
            var dir = Path.Combine(_inbox, $"{id:x8}-{Guid.NewGuid().ToString("N")[..8]}");
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, name);
            stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
            // KindOf is not null here because IsAllowedName accepted the same name.
            _files[id] = new Incoming(name, info.S, file, ChatFiles.KindOf(name)!.Value, stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        FileStarted?.Invoke(new ChatTransferInfo(id, name, info.S, ChatFiles.KindOf(name)!.Value, now));
    }

    private void Data(uint id, uint seq, ReadOnlySpan<byte> payload)
    {
        if (!_files.TryGetValue(id, out var f)) return;
        // Sequence numbers must arrive exactly in order, starting at 0. A gap, a repeat, a chunk
        // over 16 KiB or data beyond the announced size ends the transfer, because there is no
        // resend.
        if (seq != f.NextSeq || payload.Length > ChatCodec.ChunkPayload || f.Received + payload.Length > f.Size)
        { Fail(id); return; }
        try { f.Stream.Write(payload); }
        catch (IOException) { Fail(id); return; }
        f.Hash.AppendData(payload);
        if (f.Head.Length < ChatFiles.HeadBytes)
        {
            // Collects the first 64 bytes across chunks. The content check runs once, when the
            // 64th byte has arrived.
            f.Head.Write(payload[..Math.Min(payload.Length, ChatFiles.HeadBytes - (int)f.Head.Length)]);
            if (f.Head.Length >= ChatFiles.HeadBytes && !ChatFiles.MatchesContent(f.Name, f.Head.ToArray()))
            { Fail(id); return; }     // falscher Dateianfang - keine Datei aus einer Verkleidung entstehen lassen
        }
        f.Received += payload.Length;
        f.NextSeq++;
        if (f.Received - f.LastReported >= ProgressStep) { f.LastReported = f.Received; FileProgress?.Invoke(id, f.Received); }
    }

    private void End(uint id, uint seq, ReadOnlySpan<byte> sha)
    {
        if (!_files.TryGetValue(id, out var f)) return;
        // End must carry seq equal to the number of data chunks and a 32-byte hash, and the size
        // must match exactly. The head check is repeated here because files under 64 bytes never
        // reach the check in Data.
        if (seq != f.NextSeq || f.Received != f.Size || sha.Length != 32
            || !ChatFiles.MatchesContent(f.Name, f.Head.ToArray())
            || !CryptographicOperations.FixedTimeEquals(f.Hash.GetHashAndReset(), sha))
        { Fail(id); return; }
        // The entry is removed before the event, and the finished file stays on disk for the event
        // handler.
        _files.Remove(id); f.Stream.Dispose(); f.Hash.Dispose();
        FileFinished?.Invoke(id, new ChatFile(f.Name, f.Size, f.Path, f.Kind));
    }

    /// <summary>
    /// An unknown id does nothing, so repeated cancels are harmless.
    /// </summary>
    private void Fail(uint id)
    {
        if (!_files.Remove(id, out var f)) return;
        f.Discard();
        FileFinished?.Invoke(id, null);
    }

    public void Dispose()
    {
        // Keys are copied first because Fail removes entries while the loop runs. Each open
        // transfer is reported as null.
        foreach (var id in _files.Keys.ToList()) Fail(id);
    }
}

/// <summary>Temporärer Posteingang je Prozess.</summary>
public static class ChatInbox
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "Belleza", "chat");
    /// <summary>
    /// The process id plus a random suffix keeps a reused process id from sharing a folder.
    /// </summary>
    public static string Directory { get; } = Path.Combine(Root, $"{Environment.ProcessId}-{Guid.NewGuid().ToString("N")[..8]}");

    public static void Cleanup() => TryDelete(Directory);

    /// <summary>Alte Posteingänge anderer Prozesse – das eigene Verzeichnis bleibt unberührt.</summary>
    public static void CleanupStale()
    {
        try
        {
            if (!System.IO.Directory.Exists(Root)) return;
            // Only folders of other processes whose last write is over 12 hours old are deleted.
            foreach (var dir in System.IO.Directory.GetDirectories(Root))
                if (dir != Directory && System.IO.Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddHours(-12))
                    TryDelete(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string dir)
    {
        try { if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
