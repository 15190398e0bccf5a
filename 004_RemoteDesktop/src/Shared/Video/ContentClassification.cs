using System;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// Immutable snapshot of a frame's classification.
/// </summary>
public sealed class ContentClassification
{
    /// <summary>
    /// Primary content category.
    /// </summary>
    public required ContentType DominantType { get; init; }

    /// <summary>
    /// Edge density: fraction of sampled pixels whose difference to the horizontal neighbor is above EdgeContrastThreshold.
    /// </summary>
    public required double EdgeDensity { get; init; }

    /// <summary>
    /// Standard deviation of sampled per-pixel luminance (0.0 = flat).
    /// </summary>
    public required double LuminanceStdDev { get; init; }

    /// <summary>
    /// [Obsolete] Use LuminanceStdDev instead. Retained only for backward
    /// compatibility with anything still reading the old name — the value is
    /// the std-dev, not the variance, despite the name.
    /// </summary>
    [Obsolete("Renamed to LuminanceStdDev. This value is the std-dev, not variance.")]
    public double LuminanceVariance => LuminanceStdDev;

    /// <summary>
    /// Fraction of sampled pixels that changed color from the previous frame
    /// (0.0 = identical, 1.0 = completely different), compared against a
    /// per-instance retained previous frame.
    /// </summary>
    public required double MotionRatio { get; init; }

    /// <summary>
    /// Count of unique quantized color buckets sampled (high = photo/complex UI, low = solid/simple graphics).
    /// </summary>
    public required int UniqueColorBucketCount { get; init; }
}
