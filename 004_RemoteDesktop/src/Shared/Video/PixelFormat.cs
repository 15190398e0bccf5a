namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Supported pixel formats for video frames
/// </summary>
public enum PixelFormat
{
    /// <summary>32-bit BGRA (most common for Windows capture)</summary>
    Bgra32,
    
    /// <summary>32-bit RGBA</summary>
    Rgba32,

    /// <summary>24-bit BGR</summary>
    Bgr24,
    
    /// <summary>24-bit RGB</summary>
    Rgb24,
    
    /// <summary>NV12 semi-planar format (hardware encoder native)</summary>
    Nv12,

    /// <summary>YUV 4:2:0 (required by H.264, H.265)</summary>
    Yuv420P
}
