using System;
using System.Buffers;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Per-instance (non-static) classifier with configurable thresholds. Call
/// <see cref="Dispose"/> (or use <c>using</c>) when done to release the
/// ArrayPool-rented motion-detection buffer.
/// </summary>
public sealed class ContentClassifier : IDisposable
{
    // Edge detection threshold (summed BGR difference between horizontal
    // neighbors).
    private int _edgeContrastThreshold = 32;

    // Motion detection threshold (color change threshold for per-pixel diff)
    private int _motionChangeThreshold = 32;

    // Sample stride for the pixel loop — every Nth pixel within a row and
    // every Nth row. Higher values trade classification accuracy for speed;
    // 4 gives ~6.25% of pixels on a 1920×1080 frame (~8M BGRA bytes).
    private int _sampleStride = 4;

    // Separate stride for motion detection (between previous and current
    // buffers).
    private int _motionSampleStride = 8;

    // Decision thresholds (see the corresponding properties).
    private double _solidVarianceThreshold = 4;
    private double _textEdgeDensityThreshold = 0.2;
    private double _videoMotionThreshold = 0.05;
    private int _photoColorBucketThreshold = 1000;
    private double _photoMaxEdgeDensity = 0.1;

    // Byte/pixel storage of the previous frame for motion detection,
    // rented from ArrayPool<byte>.Shared. _previousFrameLength is the
    // logical length (with 4 bytes/px) copied in from the caller's frame;
    // the backing array may be larger (ArrayPool rent sizes are rounded
    // up), so it's never read directly — only via the explicit length.
    private byte[]? _previousFrameBuffer;
    private int _previousFrameLength;
    private int _previousWidth;
    private int _previousHeight;

    // IDisposable idempotency flag. Guards against double-return of
    // _previousFrameBuffer to the pool across multiple Dispose calls.
    private bool _disposed;

    public int EdgeContrastThreshold
    {
        get => _edgeContrastThreshold;
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "EdgeContrastThreshold must be non-negative");
            _edgeContrastThreshold = value;
        }
    }

    public int MotionChangeThreshold
    {
        get => _motionChangeThreshold;
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "MotionChangeThreshold must be non-negative");
            _motionChangeThreshold = value;
        }
    }

    /// <summary>Pixel sample stride for classification (1 = every pixel, higher = faster but less accurate).</summary>
    public int SampleStride
    {
        get => _sampleStride;
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value, "SampleStride must be ≥ 1");
            _sampleStride = value;
        }
    }

    /// <summary>Pixel sample stride for motion detection.</summary>
    public int MotionSampleStride
    {
        get => _motionSampleStride;
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value, "MotionSampleStride must be ≥ 1");
            _motionSampleStride = value;
        }
    }

    // --- Decision thresholds. ------------------------------------------

    /// <summary>Luminance std-dev below this → Solid candidate (if few unique colors too).</summary>
    public double SolidVarianceThreshold
    {
        get => _solidVarianceThreshold;
        set
        {
            if (value < 0 || double.IsNaN(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "SolidVarianceThreshold must be non-negative and finite");
            _solidVarianceThreshold = value;
        }
    }

    /// <summary>Edge density above this → Text candidate.</summary>
    public double TextEdgeDensityThreshold
    {
        get => _textEdgeDensityThreshold;
        set
        {
            if (value < 0 || value > 1 || double.IsNaN(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "TextEdgeDensityThreshold must be in [0, 1]");
            _textEdgeDensityThreshold = value;
        }
    }

    /// <summary>Fraction of changed pixels above this → Video candidate.</summary>
    public double VideoMotionThreshold
    {
        get => _videoMotionThreshold;
        set
        {
            if (value < 0 || value > 1 || double.IsNaN(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "VideoMotionThreshold must be in [0, 1]");
            _videoMotionThreshold = value;
        }
    }

    /// <summary>Unique color-bucket count above this (with low edge density) → Photo/UI vs Solid.</summary>
    public int PhotoColorBucketThreshold
    {
        get => _photoColorBucketThreshold;
        set
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "PhotoColorBucketThreshold must be non-negative");
            _photoColorBucketThreshold = value;
        }
    }

    /// <summary>Edge density below this qualifies a high-color frame for the Photo/UI path.</summary>
    public double PhotoMaxEdgeDensity
    {
        get => _photoMaxEdgeDensity;
        set
        {
            if (value < 0 || value > 1 || double.IsNaN(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "PhotoMaxEdgeDensity must be in [0, 1]");
            _photoMaxEdgeDensity = value;
        }
    }

    /// <exception cref="ObjectDisposedException">The instance is disposed.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="frame"/> is null.</exception>
    /// <exception cref="ArgumentException">Width/height is non-positive, or the frame buffer is smaller than width × height × 4 bytes.</exception>
    /// <remarks>
    /// Classifies the dominant content type of a BGRA-8888 frame using
    /// edge / motion detection and color statistics, via sampled
    /// (SampleStride) pixel loops.
    ///
    /// Motion detection: compares the current frame's sampled pixels against
    /// the previous frame's (rented from ArrayPool and retained between
    /// calls).
    /// </remarks>
    public ContentClassification Classify(byte[] frame, int width, int height)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ContentClassifier));
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));
        if (width <= 0)
            throw new ArgumentException("Width must be positive", nameof(width));
        if (height <= 0)
            throw new ArgumentException("Height must be positive", nameof(height));

        // 4 bytes per pixel (BGRA); computed in checked int arithmetic —
        // explicit validation prevents out-of-bounds reads from BOTH the
        // current frame and the retained _previousFrameBuffer.
        int expectedLength = checked(width * height * 4);
        if (frame.Length < expectedLength)
            throw new ArgumentException(
                $"Frame length {frame.Length} < expected {expectedLength} ({width}×{height}×4)", nameof(frame));

        // Compute statistics
        var (lumaStdDev, edgeDensity, colorBucketCount) = ComputeStatistics(frame, width, height);

        // Motion detection (compare with retained previous frame)
        double motionRatio = TryComputeMotion(frame, width, height);

        // Classify based on statistics
        ContentType dominantType = DecideType(lumaStdDev, edgeDensity, motionRatio, colorBucketCount);

        // Return previous-frame buffer to pool and retain current for next call
        if (_previousFrameBuffer != null)
            ArrayPool<byte>.Shared.Return(_previousFrameBuffer);
        // Rent may return a larger array; _previousFrameLength records the real length.
        _previousFrameBuffer = ArrayPool<byte>.Shared.Rent(expectedLength);
        Buffer.BlockCopy(frame, 0, _previousFrameBuffer, 0, expectedLength);
        _previousFrameLength = expectedLength;
        _previousWidth = width;
        _previousHeight = height;

        return new ContentClassification
        {
            DominantType = dominantType,
            EdgeDensity = edgeDensity,
            LuminanceStdDev = lumaStdDev,
            MotionRatio = motionRatio,
            UniqueColorBucketCount = colorBucketCount,
        };
    }

    /// <summary>Reset state between sessions (clears previous-frame history).</summary>
    public void Reset()
    {
        if (_previousFrameBuffer != null)
        {
            ArrayPool<byte>.Shared.Return(_previousFrameBuffer);
            _previousFrameBuffer = null;
        }
        _previousFrameLength = 0;
        _previousWidth = 0;
        _previousHeight = 0;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before Reset so that a repeat Dispose returns early and never returns the same
        // buffer to the pool twice.
        _disposed = true;
        // Return the rented buffer to the shared pool promptly.
        Reset();
    }

    /// <summary>
    /// Compute local statistics (luminance std-dev, edge density, color bucket count) in one pass.
    /// </summary>
    private (double variance, double edgeDensity, int bucketCount) ComputeStatistics(
        byte[] bgra,
        int width,
        int height)
    {
        long lumaSum = 0;
        long lumaSquaredSum = 0;
        int pixelCount = 0;
        int edgeCandidatesFound = 0;

        int bucketCount = 0;
        // A 4096-entry table, one for each 12-bit bucket, allocated fresh on every call.
        bool[] seenBuckets = new bool[4096]; // 12 bits for BGR × 4 bits

        // Assumes rows are packed with no padding: the row pitch is exactly width × 4.
        int stride = width * 4;
        int sampleStride = SampleStride;
        int contrast = EdgeContrastThreshold;

        // Sample pixels within bounds
        for (int y = 0; y < height; y += sampleStride)
        {
            int rowOffset = y * stride;
            for (int x = 0; x < width; x += sampleStride)
            {
                int i = rowOffset + x * 4;
                // Can't fire once Classify has checked the length; it protects against the buffer
                // being too short.
                if (i + 2 >= bgra.Length)
                    break;

                byte b = bgra[i + 0];
                byte g = bgra[i + 1];
                byte r = bgra[i + 2];

                // Luminance (standard weights)
                int luminance = (r * 299 + g * 587 + b * 114) / 1000;
                lumaSum += luminance;
                lumaSquaredSum += (long)luminance * luminance;
                pixelCount++;

                // Bucket quantization (4 bits per channel = 12 bits total)
                int bucket = (r >> 4) << 8 | (g >> 4) << 4 | (b >> 4);
                if (!seenBuckets[bucket])
                {
                    seenBuckets[bucket] = true;
                    bucketCount++;
                }

                // Edge detection: horizontal neighbor diff
                int neighborX = x + sampleStride;
                if (neighborX < width)
                {
                    int j = rowOffset + neighborX * 4;
                    if (j + 2 < bgra.Length)
                    {
                        int diffH = Math.Abs(b - bgra[j + 0])
                                  + Math.Abs(g - bgra[j + 1])
                                  + Math.Abs(r - bgra[j + 2]);
                        // Edges count against all sampled pixels, including the last column, which
                        // has no neighbor; the density is slightly low there.
                        if (diffH > contrast)
                            edgeCandidatesFound++;
                    }
                }
            }
        }

        if (pixelCount == 0)
            return (0, 0, 0);

        double meanLuma = (double)lumaSum / pixelCount;
        // Computed as E[x²]−E[x]²; rounding can make it slightly negative, so it is clamped to 0
        // before the square root.
        double variance = (double)lumaSquaredSum / pixelCount - meanLuma * meanLuma;

        double edgeDensity = (double)edgeCandidatesFound / pixelCount;
        return (Math.Sqrt(Math.Max(0, variance)), edgeDensity, bucketCount);
    }

    /// <summary>
    /// Compute motion ratio by comparing current sampled pixels against the
    /// retained previous frame, using MotionSampleStride/MotionChangeThreshold.
    /// Returns 0.0 on the first frame (no previous frame retained yet) or
    /// when the retained frame's dimensions differ from the current frame
    /// (treated as "cannot compare" rather than every pixel counting as a
    /// change).
    /// </summary>
    private double TryComputeMotion(byte[] current, int width, int height)
    {
        // The first call after construction, Reset or a size change reports no motion, so it can't
        // classify as Video.
        if (_previousFrameBuffer == null)
            return 0.0;

        if (_previousWidth != width || _previousHeight != height)
            return 0.0;

        int stride = width * 4;
        int sampleStride = MotionSampleStride;
        int changeThreshold = MotionChangeThreshold;
        int compared = 0;
        int changed = 0;
        // Bound previous-frame reads by its logical length, not the rented
        // array's rounded-up backing length.
        int previousLength = _previousFrameLength;

        for (int y = 0; y < height; y += sampleStride)
        {
            int rowOffset = y * stride;
            for (int x = 0; x < width; x += sampleStride)
            {
                int i = rowOffset + x * 4;
                // previousLength is the exact byte count copied in, so rented bytes past it are
                // never read.
                if (i + 2 >= current.Length || i + 2 >= previousLength)
                    break;

                int diff = Math.Abs(current[i + 0] - _previousFrameBuffer[i + 0])
                         + Math.Abs(current[i + 1] - _previousFrameBuffer[i + 1])
                         + Math.Abs(current[i + 2] - _previousFrameBuffer[i + 2]);
                if (diff > changeThreshold)
                    changed++;
                compared++;
            }
        }

        return compared > 0 ? (double)changed / compared : 0.0;
    }

    /// <summary>Decision tree over the computed statistics.</summary>
    private ContentType DecideType(double variance, double edgeDensity, double motionRatio, int bucketCount)
    {
        // Rule 1: Low variance + few colors = Solid (blank screens, black screens)
        if (variance < SolidVarianceThreshold && bucketCount < 8)
            return ContentType.Solid;

        // Rule 2: Enough changed pixels since the previous frame = Video
        if (motionRatio > VideoMotionThreshold)
            return ContentType.Video;

        // Rule 3: High edge density + low motion = Text (terminals, IDEs, docs)
        if (edgeDensity > TextEdgeDensityThreshold)
            return ContentType.Text;

        // Rule 4: High color variety + low edge density = Photo (photos, renders)
        if (bucketCount > PhotoColorBucketThreshold && edgeDensity < PhotoMaxEdgeDensity)
            return ContentType.Photo;

        // Rule 5: Moderate edges + structure = UI (menus, browsers, docked panes)
        if (edgeDensity > 0.05 && motionRatio < VideoMotionThreshold)
            return ContentType.UI;

        // Fallback: Can't confidently classify
        return ContentType.Mixed;
    }
}
