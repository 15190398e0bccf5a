using System;
using System.Text;
using System.Text.Json;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Helper class for serializing/deserializing DataChannel messages.
/// </summary>
public static class DataChannelProtocol
{
    public const int HeaderSize = 5; // 1 byte type + 4 bytes length
    /// <summary>
    /// 10 MiB plus 1 KiB (10,486,784 bytes), the largest payload length the parser accepts.
    /// </summary>
    public const int MaxPayloadSize = (10 * 1024 * 1024) + 1024;

    public static byte[] CreateMessage(DataChannelMessageType type, byte[] payload)
    {
        // A null payload throws here instead of producing an empty message.
        var message = new byte[HeaderSize + payload.Length];
        message[0] = (byte)type;
        // The length is written in BitConverter's native byte order. ParseMessage reads it back
        // the same way, so both ends must share endianness.
        BitConverter.GetBytes(payload.Length).CopyTo(message, 1);
        payload.CopyTo(message, HeaderSize);
        return message;
    }

    public static (DataChannelMessageType Type, byte[] Payload)? ParseMessage(byte[] data)
    {
        if (data == null || data.Length < HeaderSize)
            return null;

        var type = (DataChannelMessageType)data[0];
        // Reject unknown type bytes (transport corruption / drift) before they
        // reach caller code keyed on this enum.
        if (!Enum.IsDefined(type))
            return null;

        var length = BitConverter.ToInt32(data, 1);

        // A negative length, such as from a high bit set by corruption, is rejected before it can
        // size an allocation.
        if (length < 0 || length > MaxPayloadSize)
            return null;

        // Subtract on the right rather than adding on the left so the bound check
        // cannot overflow.
        if (length > data.Length - HeaderSize)
            return null;

        // Trailing bytes beyond the declared length are dropped.
        var payload = new byte[length];
        Array.Copy(data, HeaderSize, payload, 0, length);

        return (type, payload);
    }

    // Frame header payload layout:
    //   [0..3]  width      int32 LE
    //   [4..7]  height     int32 LE
    //   [8]     codec      byte
    //   [9]     flags      byte   bit0 = isKeyFrame
    //   [10..13] frameNumber uint32 LE  (optional)
    //   [14..]  frame data
    //
    // frameNumber lets the viewer drop stale H.264 frames — H.264 decode state is
    // stateful, so decoding an old P-frame out-of-order produces visible
    // corruption / green bars. Older senders omit the field; parser handles both.
    private const int FrameHeaderV1 = 10;     // width + height + codec + flags
    private const int FrameHeaderV2 = 14;     // V1 + frameNumber

    public static byte[] CreateFrameMessage(byte[] frameData, int width, int height, int codec, bool isKeyFrame, int frameNumber = 0)
    {
        // The sender always writes the 14-byte V2 header. V1 exists only for parsing older
        // senders.
        var messageData = new byte[FrameHeaderV2 + frameData.Length];

        BitConverter.GetBytes(width).CopyTo(messageData, 0);
        BitConverter.GetBytes(height).CopyTo(messageData, 4);
        // The codec value is cut to its low byte, so only 0–255 survive the trip.
        messageData[8] = (byte)codec;
        messageData[9] = (byte)(isKeyFrame ? 1 : 0);
        BitConverter.GetBytes(frameNumber).CopyTo(messageData, FrameHeaderV1);
        frameData.CopyTo(messageData, FrameHeaderV2);

        return CreateMessage(DataChannelMessageType.Frame, messageData);
    }

    public static (int Width, int Height, int Codec, bool IsKeyFrame, byte[] FrameData, int FrameNumber)? ParseFrameMessage(byte[] payload)
    {
        if (payload.Length < FrameHeaderV1)
            return null;

        var width = BitConverter.ToInt32(payload, 0);
        var height = BitConverter.ToInt32(payload, 4);
        var codec = payload[8];
        // Only the exact value 1 marks a keyframe. Any other flag bits make this false.
        var isKeyFrame = payload[9] == 1;

        // Reject geometry a decoder cannot allocate for. This field comes from the
        // network; an unvalidated value sizes every downstream pixel buffer.
        if (!FrameGeometry.IsPlausible(width, height))
            return null;

        // Codec is transmitted as a single byte. Reject values that don't map to a
        // known VideoCodec ordinal (0..8) so downstream callers can rely on the cast
        // being safe and don't have to special-case unknown codec IDs.
        if (codec > 8)
            return null;

        // Older senders omit frameNumber; treat as 0 (drop-on-stale gate then
        // forwards every frame).
        var frameNumber = 0;
        var frameOffset = FrameHeaderV1;
        // A payload of 10–13 bytes is parsed as V1, and any bytes after the 10-byte header become
        // frame data.
        if (payload.Length >= FrameHeaderV2)
        {
            frameNumber = BitConverter.ToInt32(payload, FrameHeaderV1);
            frameOffset = FrameHeaderV2;
        }

        // A zero-length remainder gives an empty frame array rather than null.
        var frameData = new byte[payload.Length - frameOffset];
        Array.Copy(payload, frameOffset, frameData, 0, frameData.Length);

        return (width, height, codec, isKeyFrame, frameData, frameNumber);
    }

    // File chunk message format:
    //   [0..35]   TransferId (36 bytes, UTF-8)
    //   [36..39]  Chunk Index (4 bytes, Int32 LE)
    //   [40..43]  Total Chunks (4 bytes, Int32 LE)
    //   [44+]     Chunk Data
    public const int FileChunkHeaderSize = 44;
    public const int TransferIdSize = 36;

    public static byte[] CreateFileChunkMessage(string transferId, int chunkIndex, int totalChunks, byte[] data)
    {
        // The length is checked in characters. 36 matches a GUID in its dashed "D" form.
        if (transferId.Length != TransferIdSize)
            throw new ArgumentException($"TransferId must be exactly {TransferIdSize} characters", nameof(transferId));

        var payloadData = new byte[FileChunkHeaderSize + data.Length];

        // Write GUID as 36-byte UTF-8 string (with dashes)
        Encoding.UTF8.GetBytes(transferId, 0, TransferIdSize, payloadData, 0);

        // Write chunk index and total chunks
        BitConverter.GetBytes(chunkIndex).CopyTo(payloadData, 36);
        // Fixed offsets 36 and 40 must stay in step with ParseFileChunkMessage.
        BitConverter.GetBytes(totalChunks).CopyTo(payloadData, 40);

        // Write chunk data
        data.CopyTo(payloadData, FileChunkHeaderSize);

        return CreateMessage(DataChannelMessageType.FileChunk, payloadData);
    }

    public static (string TransferId, int ChunkIndex, int TotalChunks, byte[] Data)? ParseFileChunkMessage(byte[] payload)
    {
        if (payload.Length < FileChunkHeaderSize)
            return null;

        // The id is read back as exactly the first 36 bytes, decoded as UTF-8.
        var transferId = Encoding.UTF8.GetString(payload, 0, TransferIdSize);
        var chunkIndex = BitConverter.ToInt32(payload, 36);
        var totalChunks = BitConverter.ToInt32(payload, 40);

        // Reject negative / zero counts and an index outside the range so
        // downstream code indexing by chunk cannot go out of bounds.
        if (chunkIndex < 0 || totalChunks <= 0 || chunkIndex >= totalChunks)
            return null;

        var data = new byte[payload.Length - FileChunkHeaderSize];
        Array.Copy(payload, FileChunkHeaderSize, data, 0, data.Length);

        return (transferId, chunkIndex, totalChunks, data);
    }
}
