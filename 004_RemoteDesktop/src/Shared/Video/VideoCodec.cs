namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Supported video codec types
/// </summary>
public enum VideoCodec
{
    /// <summary>JPEG - Universal fallback, pure CPU</summary>
    Jpeg = 0,
    
    /// <summary>H.264/AVC - Most broadly supported hardware codec</summary>
    H264 = 1,

    /// <summary>VP8</summary>
    Vp8 = 2,

    /// <summary>H.265/HEVC</summary>
    H265 = 3,

    /// <summary>VP9</summary>
    Vp9 = 4,

    /// <summary>AV1</summary>
    Av1 = 5,
}
