/*
 * Holds one encoded video frame's bytes and metadata, defaulting to an empty H.264 P-frame, and
 * derives its key-frame flag and compression ratio from the stored fields.
 */
using System;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Represents an encoded video frame ready for transmission.
/// </summary>
public class EncodedFrame
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public int Width { get; set; }
    public int Height { get; set; }
    public FrameType FrameType { get; set; } = FrameType.PFrame;
    public VideoCodec Codec { get; set; } = VideoCodec.H264;
    public long Pts { get; set; }
    public long Dts { get; set; }
    public int FrameNumber { get; set; }
    public double EncodeTimeMs { get; set; }
    public bool IsKeyFrame => FrameType == FrameType.IFrame;
    public int OriginalSize { get; set; }
    /// <summary>
    /// Raw size over encoded size, e.g. 8,294,400 / 82,944 gives 100; either size being zero yields
    /// 0 instead of dividing.
    /// </summary>
    public double CompressionRatio => OriginalSize > 0 && Data.Length > 0 
        ? (double)OriginalSize / Data.Length 
        : 0.0;
}
