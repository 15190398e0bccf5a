using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Enforces the encoded-JPEG byte budget before the frame enters the agent's
/// bounded outbound queue. Worst-case photographic noise can otherwise remain
/// above the receiver limit independently of quality/resolution.
/// </summary>
public static class BoundedJpegEncoder
{
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
        .Single(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

    public static byte[] Encode(Bitmap bitmap, int quality, int maxBytes)
        => Encode(bitmap, quality, maxBytes, out _);

    /// <summary>
    /// Quality drops in steps of 15 until the frame fits. For example, starting at 80 tries 80, 65,
    /// 50, 35, 20, 5 and then 1; if even quality 1 does not fit, it throws instead of returning an
    /// oversized frame.
    /// </summary>
    public static byte[] Encode(Bitmap bitmap, int quality, int maxBytes, out int encodedQuality)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        // Clamping first means an out-of-range quality still ends its steps at exactly 1. That
        // guarantees the quality == 1 exit is reached and the loop terminates.
        quality = Math.Clamp(quality, 1, 100);
        while (true)
        {
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            using var buffer = new MemoryStream();
            bitmap.Save(buffer, JpegCodec, parameters);
            if (buffer.Length <= maxBytes)
            {
                encodedQuality = quality;
                return buffer.ToArray();
            }
            if (quality == 1)
                throw new InvalidDataException("JPEG cannot fit the transport byte budget even at minimum quality.");
            quality = Math.Max(1, quality - 15);
        }
    }
}
