using System.Buffers.Binary;
using System;
using System.Collections.Generic;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Zerlegt einen JPEG-Frame in UDP-taugliche Pakete und setzt sie wieder zusammen.
///
/// Format (Little Endian):
///   [0..1] 'R','D'   Magic
///   [2]    Version   = 1
///   [3]    Flags     (reserved)
///   [4..7] frameId   (uint32) — identifiziert einen Frame
///   [8..9]  index    (uint16) — Position dieses Pakets im Frame
///   [10..11] count    (uint16) — Gesamtzahl der Pakete im Frame
///   [12..13] width    (uint16)
///   [14..15] height   (uint16)
///   [16..]   Nutzdaten
///
/// Ein Frame gilt als vollständig, wenn `count` verschiedene Indexe eintreffen.
/// Unvollständige Frames werden verworfen – bei Video ist der nächste wichtiger.
/// </summary>
public static class FrameCodec
{
    /// <summary>
    /// Must match the byte offsets below. Add rejects a packet of exactly 16 bytes, so every packet
    /// carries at least one payload byte.
    /// </summary>
    public const int HeaderSize = 16;
    public const int DefaultChunkPayload = 16 * 1024;
    public const int MaxFrameBytes = 16 * 1024 * 1024;
    /// <summary>
    /// With 16 KiB chunks, 2048 chunks would hold 32 MiB, so MaxFrameBytes is the limit that binds
    /// first. With 1 KiB chunks, MaxChunks binds first, at 2 MiB. It also keeps count inside the
    /// uint16 field.
    /// </summary>
    public const int MaxChunks = 2048;

    private const byte Magic0 = (byte)'R';
    private const byte Magic1 = (byte)'D';
    private const byte Version = 1;

    public static IEnumerable<byte[]> Split(uint frameId, int width, int height, ReadOnlyMemory<byte> jpeg,
        int chunkPayload = DefaultChunkPayload)
    {
        // This is an iterator method, so these exceptions are thrown on the first MoveNext, not
        // when Split is called.
        if (jpeg.Length == 0 || jpeg.Length > MaxFrameBytes)
            throw new ArgumentOutOfRangeException(nameof(jpeg));

        // Ceiling division, so chunkPayload must be positive. Example: 40000 bytes in 16384-byte
        // chunks gives 3 packets of 16384, 16384 and 7232 bytes.
        int count = (jpeg.Length + chunkPayload - 1) / chunkPayload;
        if (count > MaxChunks)
            throw new ArgumentOutOfRangeException(nameof(jpeg), "Bild zu groß");

        for (int i = 0; i < count; i++)
        {
            int offset = i * chunkPayload;
            int len = Math.Min(chunkPayload, jpeg.Length - offset);
            var pkt = new byte[HeaderSize + len];
            pkt[0] = Magic0;
            pkt[1] = Magic1;
            // Byte 3 (Flags) stays zero from the array initialisation.
            pkt[2] = Version;
            BinaryPrimitives.WriteUInt32LittleEndian(pkt.AsSpan(4), frameId);
            BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(8), (ushort)i);
            BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(10), (ushort)count);
            // Sizes outside 0..65535 are clamped, not wrapped: 70000 is sent as 65535, and -1 as
            // 0.
            BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(12), (ushort)Math.Clamp(width, 0, ushort.MaxValue));
            BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(14), (ushort)Math.Clamp(height, 0, ushort.MaxValue));
            // Only the last packet can be shorter than chunkPayload.
            jpeg.Span.Slice(offset, len).CopyTo(pkt.AsSpan(HeaderSize));
            yield return pkt;
        }
    }
}

/// <summary>Ein empfangener Frame.</summary>
public sealed record DesktopFrame(uint FrameId, int Width, int Height, byte[] Jpeg);

/// <summary>
/// Baut Frames aus den einzelnen UDP-Paketen zusammen.
/// Ein Paket mit neuer frameId verwirft den unvollständigen Vorgänger.
/// </summary>
public sealed class FrameAssembler
{
    /// <summary>
    /// Holds exactly one frame in progress.
    /// </summary>
    private uint _frameId;
    private byte[][]? _chunks;
    private int _received;
    private int _bytes;
    private int _width, _height;
    private bool _hasFrame;

    /// <returns>Der Frame, wenn das Paket ihn vervollständigt hat – sonst null.</returns>
    public DesktopFrame? Add(ReadOnlySpan<byte> data)
    {
        if (data.Length <= FrameCodec.HeaderSize) return null;
        if (data[0] != (byte)'R' || data[1] != (byte)'D' || data[2] != 1) return null;

        var frameId = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        var index = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[10..]);
        var width = BinaryPrimitives.ReadUInt16LittleEndian(data[12..]);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(data[14..]);

        // index < count guarantees a valid slot in _chunks.
        if (count == 0 || count > FrameCodec.MaxChunks || index >= count) return null;

        // Any other frameId, older or newer, or a different count discards the partial frame.
        // Width and height come from the first packet of a frame.
        if (!_hasFrame || frameId != _frameId || _chunks is null || _chunks.Length != count)
        {
            _frameId = frameId;
            _chunks = new byte[count][];
            _received = 0;
            _bytes = 0;
            _width = width;
            _height = height;
            _hasFrame = true;
        }

        // Ignoring repeats keeps _received equal to the number of distinct indexes.
        if (_chunks[index] is not null) return null; // Duplikat
        var payload = data[FrameCodec.HeaderSize..].ToArray();
        _bytes += payload.Length;
        // Packets need not come from Split, so chunk sizes are unbounded and the total is capped
        // separately.
        if (_bytes > FrameCodec.MaxFrameBytes)
        {
            // Schutz gegen aufgeblähte Frames – einfach verwerfen.
            _hasFrame = false;
            _chunks = null;
            return null;
        }
        _chunks[index] = payload;
        _received++;

        if (_received != count) return null;

        var jpeg = new byte[_bytes];
        var offset = 0;
        // Every slot is filled here, because _received == count and duplicates were skipped.
        foreach (var c in _chunks)
        {
            c.CopyTo(jpeg, offset);
            offset += c.Length;
        }
        // After completion, a repeated packet of this frame starts a new frame instead of
        // appending to the finished one.
        _hasFrame = false;
        _chunks = null;
        return new DesktopFrame(frameId, _width, _height, jpeg);
    }
}
