namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Interface for video frame decoding with optional hardware acceleration
/// </summary>
public interface IVideoDecoder : IDisposable
{
    /// <summary>Name of the decoder being used</summary>
    string DecoderName { get; }

    /// <summary>Whether hardware acceleration is available</summary>
    HardwareEncoderType HardwareType { get; }

    /// <summary>Current codec being decoded</summary>
    VideoCodec Codec { get; }

    /// <summary>Whether the decoder is initialized</summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Initialize the decoder with expected stream parameters
    /// </summary>
    /// <param name="codec">Expected codec type</param>
    /// <param name="width">Expected frame width (0 for auto-detect from stream)</param>
    /// <param name="height">Expected frame height (0 for auto-detect from stream)</param>
    /// <returns>True if initialization succeeded</returns>
    bool Initialize(VideoCodec codec, int width, int height);

    /// <summary>
    /// Decode an encoded frame to raw BGRA pixel data
    /// </summary>
    /// <param name="encodedFrame">Encoded frame from network</param>
    /// <returns>Decoded frame with BGRA pixel data</returns>
    DecodedFrame DecodeFrame(EncodedFrame encodedFrame);

    /// <summary>
    /// Decode raw encoded bytes to BGRA pixels (legacy overload for
    /// callers that already have the codec handy and don't have an
    /// EncodedFrame envelope around the bytes).
    /// </summary>
    DecodedFrame DecodeFrame(byte[] encodedData, VideoCodec codec);

    /// <summary>
    /// Flush any buffered frames (for codecs with B-frame lookahead)
    /// </summary>
    /// <returns>Buffered decoded frames as <see cref="DecodedFrame"/> (in
    /// decode order, not display order — caller is responsible for re-
    /// ordering if presentation timing matters)</returns>
    IEnumerable<DecodedFrame> Flush();

    /// <summary>
    /// Reset decoder state (call when seeking or after connection loss)
    /// </summary>
    void Reset();
}
