using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Shared.Models;

public class ScreenFrame
{
    public int Width { get; set; }
    public int Height { get; set; }
    public long Timestamp { get; set; }
    public int FrameNumber { get; set; }
    /// <summary>
    /// Defaults to a key frame, so a frame built without setting this is treated as self-contained.
    /// </summary>
    public bool IsKeyFrame { get; set; } = true;
    
    /// <summary>
    /// Video codec used for encoding (H264 or WebP).
    /// </summary>
    public VideoCodec Codec { get; set; }
    
    /// <summary>
    /// Time taken to encode this frame (in milliseconds).
    /// Used for adaptive quality control.
    /// </summary>
    public double EncodeTimeMs { get; set; }
    
    /// <summary>
    /// Compression ratio (original size / compressed size).
    /// </summary>
    public double CompressionRatio { get; set; }
    
    /// <summary>
    /// Frame image data encoded with negotiated codec.
    /// </summary>
    public byte[] ImageData { get; set; } = Array.Empty<byte>();
}
