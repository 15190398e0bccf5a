/*
 * Immutable record of one latency baseline capture, holding its setup context, summary statistics
 * and raw millisecond samples.
 */
namespace RemoteDesktop.Shared.Telemetry;

public sealed record LatencyBaselineReport(
    string Label,
    string TransportType,
    string Codec,
    int Width,
    int Height,
    string ServerUrl,
    string AppVersion,
    long CapturedUnixMs,
    LatencyStats Stats,
    IReadOnlyList<double> RawSamplesMs);
