using FFmpeg.AutoGen;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Factory for creating video encoders and decoders with automatic hardware detection.
/// Supports NVIDIA NVENC, AMD AMF, Intel QSV, and software fallback encoders.
/// </summary>
public static class VideoEncoderFactory
{
    /// <summary>The bottom of the live-publishable JPEG quality range (governor floor, mapping clamp).</summary>
    public const int JpegQualityFloor = 25;

    /// <summary>The top of the live-publishable JPEG quality range (governor ceiling, mapping clamp).</summary>
    public const int JpegQualityCeil = 85;

    /// <summary>
    /// Creates a video encoder for the specified settings.
    /// Automatically detects and selects the best available hardware encoder.
    /// </summary>
    /// <param name="width">Video width in pixels</param>
    /// <param name="height">Video height in pixels</param>
    /// <param name="fps">Target frames per second</param>
    /// <param name="preferredCodec">Preferred codec (H264, H265, or Auto)</param>
    /// <returns>Initialized video encoder</returns>
    public static IVideoEncoder CreateEncoder(int width, int height, int fps = 30, VideoCodec preferredCodec = VideoCodec.H264)
    {
        // The codec chosen by the caller overrides whatever CreateForRemoteDesktop set.
        var settings = EncoderSettings.CreateForRemoteDesktop(width, height, fps);
        settings.Codec = preferredCodec;
        return CreateEncoder(settings);
    }

    /// <summary>
    /// Creates a video encoder with the specified settings.
    /// </summary>
    /// <param name="settings">Encoder settings</param>
    /// <returns>Initialized video encoder</returns>
    public static IVideoEncoder CreateEncoder(EncoderSettings settings)
    {
        var encoder = new FFmpegVideoEncoder();
        // Initialization failure throws instead of returning a half-built encoder.
        if (!encoder.Initialize(settings))
        {
            throw new InvalidOperationException(
                $"Failed to initialize encoder. Tried: {settings.Codec} with {settings.PreferredHardwareEncoder} hardware acceleration");
        }

        return encoder;
    }

    /// <summary>
    /// Creates a video decoder for the specified codec.
    /// Automatically detects and selects the best available hardware decoder.
    /// </summary>
    /// <param name="codec">Video codec to decode</param>
    /// <param name="width">Expected video width</param>
    /// <param name="height">Expected video height</param>
    /// <returns>Initialized video decoder</returns>
    public static IVideoDecoder CreateDecoder(VideoCodec codec, int width, int height)
    {
        var decoder = new FFmpegVideoDecoder();
        if (!decoder.Initialize(codec, width, height))
        {
            throw new InvalidOperationException($"Failed to initialize decoder for {codec}");
        }

        return decoder;
    }

    /// <summary>
    /// Gets information about available hardware encoding capabilities.
    /// </summary>
    /// <returns>String describing available hardware encoders</returns>
    public static string GetHardwareEncoderInfo()
    {
        // On other platforms this returns a message string rather than throwing.
        if (!OperatingSystem.IsWindows())
            return "Hardware encoder detection is only supported on Windows.";

        try
        {
            HardwareEncoderDetector.InitializeFFmpeg();
            var encoders = HardwareEncoderDetector.DetectAvailableEncoders();

            var info = new List<string> { "Available Hardware Encoders:" };
            foreach (var encoder in encoders)
            {
                var status = encoder.IsAvailable ? "Available" : "Not Available";
                info.Add($"  {encoder.Name}: {status}");
                if (!string.IsNullOrEmpty(encoder.ErrorMessage))
                {
                    info.Add($"    Error: {encoder.ErrorMessage}");
                }
            }

            var bestEncoder = HardwareEncoderDetector.GetBestAvailableEncoder();
            info.Add($"Best Available: {bestEncoder}");

            return string.Join(Environment.NewLine, info);
        }
        catch (Exception ex)
        {
            // Detection errors become part of the returned text, so callers never see an exception
            // from this method.
            return $"Failed to detect hardware encoders: {ex.Message}";
        }
    }

    /// <summary>
    /// Creates a JPEG fallback encoder for when H.264 encoding is not available.
    /// </summary>
    /// <param name="width">Video width in pixels</param>
    /// <param name="height">Video height in pixels</param>
    /// <param name="quality">JPEG quality from 1-100. Default 75 is a balanced quality/size tradeoff.
    /// Lower values (50-65) reduce bandwidth for high-motion content.</param>
    /// <returns>JPEG-based video encoder</returns>
    public static IVideoEncoder CreateJpegFallbackEncoder(int width, int height, int quality = 75)
    {
        // The check runs before construction because the encoder type is marked Windows-only.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The JPEG fallback encoder requires Windows GDI+.");

        return new JpegFallbackEncoder(width, height, quality);
    }

    /// <summary>
    /// Maps an H.264-style bitrate target + fps + frame size to the JPEG fallback encoder's
    /// quality scale (<see cref="JpegQualityFloor"/>..<see cref="JpegQualityCeil"/>). The
    /// mapping uses bits per pixel per frame, so a live bitrate change influences what the
    /// fallback emits. Non-positive inputs yield <see cref="JpegQualityCeil"/>.
    /// </summary>
    public static int MapBitrateToJpegQuality(int bitrateBps, int fps, int width, int height)
    {
        // Non-positive inputs cannot give a rate per pixel, so the highest quality is returned.
        if (bitrateBps <= 0 || fps <= 0 || width <= 0 || height <= 0)
            return JpegQualityCeil;

        // Bits per pixel per frame, e.g. 2,000,000 bps at 15 fps on 1920x1080 is about 0.064,
        // giving 35.
        var bppPerFrame = bitrateBps / ((double)fps * width * height);

        var quality = bppPerFrame switch
        {
            < 0.04 => JpegQualityFloor,
            < 0.07 => 35,
            < 0.11 => 45,
            < 0.18 => 60,
            < 0.3  => 75,
            _ => JpegQualityCeil
        };

        // The clamp keeps results in the floor..ceiling range even if the table values are
        // changed.
        return Math.Clamp(quality, JpegQualityFloor, JpegQualityCeil);
    }
}
