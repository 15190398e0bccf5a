namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Interface for video frame encoding with optional hardware acceleration
/// </summary>
public interface IVideoEncoder : IDisposable
{
    /// <summary>Name of the encoder being used</summary>
    string EncoderName { get; }
    
    /// <summary>Whether hardware acceleration is available</summary>
    HardwareEncoderType HardwareType { get; }
    
    /// <summary>Current codec being used</summary>
    VideoCodec Codec { get; }
    
    /// <summary>Whether the encoder is initialized</summary>
    bool IsInitialized { get; }
    
    /// <summary>
    /// Current encoder settings
    /// </summary>
    EncoderSettings Settings { get; }
    
    /// <summary>
    /// Current encoder statistics
    /// </summary>
    EncoderStats Stats { get; }
    
    /// <summary>
    /// Initialize the encoder with the specified settings
    /// </summary>
    /// <param name="settings">Encoder settings including codec, resolution, and quality</param>
    /// <returns>True if initialization succeeded</returns>
    bool Initialize(EncoderSettings settings);
    
    /// <summary>
    /// Encode a raw frame to the configured codec
    /// </summary>
    /// <param name="frameData">Raw pixel data (BGRA or RGB24 format)</param>
    /// <param name="stride">Number of bytes per row</param>
    /// <param name="forceKeyFrame">Force this frame to be encoded as a keyframe/IDR frame</param>
    /// <returns>Encoded frame data</returns>
    EncodedFrame EncodeFrame(byte[] frameData, int stride, bool forceKeyFrame = false);
    
    /// <summary>
    /// Encode a raw frame via pointer (zero-copy — preferred for GPU capture)
    /// </summary>
    /// <param name="frameDataPtr">Pointer to raw pixel data</param>
    /// <param name="dataSize">Size in bytes of the frame data</param>
    /// <param name="stride">Number of bytes per row</param>
    /// <param name="forceKeyFrame">Force this frame to be encoded as a keyframe/IDR frame</param>
    /// <returns>Encoded frame data</returns>
    EncodedFrame EncodeFrame(nint frameDataPtr, int dataSize, int stride, bool forceKeyFrame = false);

    /// <summary>
    /// Encode a raw frame from a managed span — no race with frame capture,
    /// same interop cost as the pointer overload (the span is pinned for the
    /// duration of the native call). Used by the non-GPU capture path, which
    /// must hand the encoder an isolated snapshot.
    /// </summary>
    /// <param name="frameData">Raw pixel data (BGRA or RGB24 format)</param>
    /// <param name="stride">Number of bytes per row</param>
    /// <param name="forceKeyFrame">Force this frame to be encoded as a keyframe/IDR frame</param>
    /// <returns>Encoded frame data</returns>
    EncodedFrame EncodeFrame(ReadOnlySpan<byte> frameData, int stride, bool forceKeyFrame = false);
    
    /// <summary>
    /// Flush any buffered frames (for codecs with B-frame lookahead)
    /// </summary>
    /// <returns>Any remaining encoded frames</returns>
    IEnumerable<EncodedFrame> Flush();
    
    /// <summary>
    /// Reset encoder state (call when seeking or after connection loss)
    /// </summary>
    void Reset();
    
    /// <summary>
    /// Update encoder settings without full reinitialization (bitrate/quality adaptation)
    /// </summary>
    /// <param name="bitrate">New target bitrate in Kbps (optional)</param>
    /// <param name="frameRate">New target frame rate (optional)</param>
    /// <returns>True if settings were applied successfully</returns>
    bool UpdateSettings(int? bitrate = null, int? frameRate = null);
}
