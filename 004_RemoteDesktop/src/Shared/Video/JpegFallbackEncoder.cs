/*
 * Encodes raw 32-bit frames into standalone JPEG images through GDI+, building one bitmap per
 * call. The byte-array overload does all the work, and the pointer and span overloads copy their
 * input into a new array and hand it to that overload. Quality starts clamped to 1..100.
 * UpdateSettings can later replace it with a value mapped from a bitrate target and the last
 * positive frame rate. Every frame is reported as a key frame, and frame numbers rise with each
 * successful encode until Reset.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// JPEG-based fallback video encoder for systems without H.264 support.
/// Encodes each frame independently as a JPEG image.
/// </summary>
[SupportedOSPlatform("windows")]
internal class JpegFallbackEncoder : IVideoEncoder
{
    private readonly int _width;
    private readonly int _height;
    private volatile int _quality;  // Volatile: read by encode thread, written by control-layer UpdateSettings thread.
    private volatile int _targetFps = 15;  // Used by UpdateSettings to map a live Bitrate target into this encoder's quality scale
    private readonly EncoderSettings _settings;
    private readonly EncoderStats _stats = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly ImageCodecInfo? _jpegCodec;
    
    private int _frameNumber = 0;

    public string EncoderName => $"JPEG (Quality: {_quality}%)";
    public HardwareEncoderType HardwareType => HardwareEncoderType.None;
    public VideoCodec Codec => VideoCodec.Jpeg;
    public bool IsInitialized => true;
    public EncoderSettings Settings => _settings;
    public EncoderStats Stats => _stats;

    public JpegFallbackEncoder(int width, int height, int quality)
    {
        _width = width;
        _height = height;
        _quality = Math.Clamp(quality, 1, 100);
        _settings = new EncoderSettings { Width = width, Height = height, Codec = VideoCodec.Jpeg };
        
        // Get JPEG codec info
        _jpegCodec = ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
    }

    public bool Initialize(EncoderSettings settings)
    {
        // Already initialized in constructor
        return true;
    }

    public EncodedFrame? EncodeFrame(byte[] frameData, int stride, bool forceKeyFrame = false)
    {
        // No registered JPEG codec or no data yields null; past this point this overload catches
        // any failure, logs it and also returns null.
        if (frameData == null || _jpegCodec == null)
            return null;

        _stopwatch.Restart();

        try
        {
            using var bitmap = new Bitmap(_width, _height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, _width, _height),
                ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            
            try
            {
                // Each row copies only the smaller of the source and bitmap strides, so a source
                // with a wider stride has its trailing row bytes skipped rather than spilling into
                // the next bitmap row.
                int copyStride = Math.Min(stride, bitmapData.Stride);
                for (int y = 0; y < _height; y++)
                {
                    var srcOffset = y * stride;
                    var dstPtr = bitmapData.Scan0 + y * bitmapData.Stride;
                    Marshal.Copy(frameData, srcOffset, dstPtr, copyStride);
                }
            }
            finally
            {
                // Runs before Save, and also when a row copy throws, so the bitmap is never left
                // locked.
                bitmap.UnlockBits(bitmapData);
            }

            using var ms = new MemoryStream();
            using var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)_quality);
            
            bitmap.Save(ms, _jpegCodec, encoderParams);
            var jpegData = ms.ToArray();

            _stopwatch.Stop();

            var encodedFrame = new EncodedFrame
            {
                Data = jpegData,
                Width = _width,
                Height = _height,
                FrameType = FrameType.IFrame,  // All JPEG frames are I-frames
                Codec = VideoCodec.Jpeg,
                Pts = _frameNumber,
                Dts = _frameNumber,
                FrameNumber = _frameNumber++,
                OriginalSize = frameData.Length,
                EncodeTimeMs = _stopwatch.Elapsed.TotalMilliseconds
            };

            // Stats change only for frames that encoded successfully, and each one also counts as
            // a key frame.
            _stats.TotalFrames++;
            _stats.TotalBytes += encodedFrame.Data.Length;
            _stats.KeyFrameCount++;

            return encodedFrame;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"JPEG encode error: {ex.Message}");
            return null;
        }
    }

    public EncodedFrame? EncodeFrame(nint frameDataPtr, int dataSize, int stride, bool forceKeyFrame = false)
    {
        // Copies dataSize bytes out of the unmanaged buffer, because the encoding path reads from
        // a managed array.
        var data = new byte[dataSize];
        Marshal.Copy(frameDataPtr, data, 0, dataSize);
        return EncodeFrame(data, stride, forceKeyFrame);
    }

    public EncodedFrame? EncodeFrame(ReadOnlySpan<byte> frameData, int stride, bool forceKeyFrame = false)
    {
        return EncodeFrame(frameData.ToArray(), stride, forceKeyFrame);
    }

    public IEnumerable<EncodedFrame> Flush()
    {
        yield break;
    }

    public void Reset()
    {
        _frameNumber = 0;
    }

    public bool UpdateSettings(int? bitrate = null, int? frameRate = null)
    {
        // A zero or negative rate is ignored, so the bitrate mapping below uses the last positive
        // rate, which is 15 until one arrives.
        if (frameRate.HasValue && frameRate.Value > 0)
            _targetFps = frameRate.Value;
        if (bitrate.HasValue && bitrate.Value > 0)
        {
            // For example, 2,000,000 bps at 15 fps and 1920x1080 gives about 0.064 bits per pixel
            // per frame, which maps to 35; from quality 75 that is 40 points, so it applies.
            var newQuality = VideoEncoderFactory.MapBitrateToJpegQuality(bitrate.Value, _targetFps, _width, _height);
            // Hysteresis: quality changes smaller than 5 points are ignored.
            if (Math.Abs(newQuality - _quality) >= 5)
                _quality = newQuality;
        }
        // Returns true even when neither input changed anything.
        return true;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
