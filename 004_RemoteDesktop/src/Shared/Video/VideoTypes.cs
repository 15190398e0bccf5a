namespace RemoteDesktop.Shared.Video;

/// <summary>
/// How a bitrate change is applied to the encoder
/// </summary>
public enum BitrateApplyMode
{
    /// <summary>
    /// Explicit values are the wire contract; keep them stable.
    /// </summary>
    RuntimeReconfigure = 0,
    Rebuild = 1
}

/// <summary>
/// Kind of screen content being encoded
/// </summary>
public enum ContentType
{
    /// <summary>
    /// Explicit values are the wire contract; append new kinds at the end.
    /// </summary>
    Solid = 0,
    Text = 1,
    Photo = 2,
    Video = 3,
    UI = 4,
    Mixed = 5
}

/// <summary>
/// Encoded frame types
/// </summary>
public enum FrameType
{
    /// <summary>
    /// Explicit values are the wire contract; keep them stable.
    /// </summary>
    IFrame = 0,
    PFrame = 1,
    BFrame = 2
}

/// <summary>
/// H.264 encoding profiles
/// </summary>
public enum H264Profile
{
    Baseline = 0,
    Main = 1,
    High = 2
}

/// <summary>
/// Hardware acceleration backends
/// </summary>
public enum HardwareEncoderType
{
    /// <summary>
    /// None is 0, so an unset value means software encoding.
    /// </summary>
    None = 0,
    Nvenc = 1,
    QuickSync = 2,
    Amf = 3
}

/// <summary>
/// Rated network quality used for stream adaptation
/// </summary>
public enum NetworkQuality
{
    /// <summary>
    /// Ordered worst to best, matching NetworkQualityLevel value for value.
    /// </summary>
    Poor = 0,
    Fair = 1,
    Good = 2,
    Excellent = 3
}
