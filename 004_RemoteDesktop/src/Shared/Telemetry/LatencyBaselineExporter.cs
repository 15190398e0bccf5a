/*
 * Turns a latency baseline report into CSV text and a file name, without touching disk. ToCsv
 * writes '#'-prefixed key: value lines for metadata and, when stats exist, the summary through
 * Meta, then a header row and one index,latency row per raw sample. BuildFileName joins transport,
 * codec, resolution and capture time into a stem, then Sanitize replaces any character outside the
 * allowed set.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RemoteDesktop.Shared.Telemetry;

/// <summary>
/// Renders a <see cref="LatencyBaselineReport"/> as a bounded CSV artifact
/// (summary + raw samples). Pure — no file/network I/O.
/// </summary>
public static class LatencyBaselineExporter
{
    /// <summary>
    /// Up to three decimals, rounded, trailing zeros dropped: 12.34567 gives 12.346 and 5.0 gives
    /// 5.
    /// </summary>
    private const string NumFmt = "0.###";

    /// <summary>
    /// Builds the CSV: a metadata + summary header (names the transport and records
    /// correlation rate + input match rate as best-effort metrics), then the raw samples.
    /// </summary>
    public static string ToCsv(LatencyBaselineReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Invariant culture keeps '.' as the decimal mark, so a value like 1,5 can never add a
        // column to the comma-separated rows.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        // Metadata + summary block (comment lines)
        sb.Append("# QUATELOR input-to-photon latency baseline\n");
        Meta(sb, "label", report.Label);
        Meta(sb, "transport", report.TransportType);
        Meta(sb, "codec", report.Codec);
        Meta(sb, "resolution", report.Width.ToString(inv) + "x" + report.Height.ToString(inv));
        Meta(sb, "server", report.ServerUrl);
        Meta(sb, "appVersion", report.AppVersion);
        Meta(sb, "capturedUnixMs", report.CapturedUnixMs.ToString(inv));

        sb.Append("# --- summary stats ---\n");
        var s = report.Stats;
        // Null stats produce a single stats line instead of the summary block; the raw samples are
        // still written below it.
        if (s is null)
        {
            Meta(sb, "stats", "null (fewer than 10 correlated samples)");
        }
        else
        {
            Meta(sb, "sampleCount", s.SampleCount.ToString(inv));
            Meta(sb, "p50Ms", s.P50Ms.ToString(NumFmt, inv));
            Meta(sb, "p90Ms", s.P90Ms.ToString(NumFmt, inv));
            Meta(sb, "p95Ms", s.P95Ms.ToString(NumFmt, inv));
            Meta(sb, "p99Ms", s.P99Ms.ToString(NumFmt, inv));
            Meta(sb, "minMs", s.MinMs.ToString(NumFmt, inv));
            Meta(sb, "maxMs", s.MaxMs.ToString(NumFmt, inv));
            Meta(sb, "meanMs", s.MeanMs.ToString(NumFmt, inv));
            Meta(sb, "stdDevMs", s.StdDevMs.ToString(NumFmt, inv));
            Meta(sb, "correlationRatePct", s.CorrelationRate.ToString(NumFmt, inv));
            Meta(sb, "totalInputs", s.TotalInputs.ToString(inv));
            Meta(sb, "totalFrames", s.TotalFrames.ToString(inv));
            Meta(sb, "correlatedFrames", s.CorrelatedFrames.ToString(inv));
            Meta(sb, "correlationWindowMs", s.CorrelationWindowMs.ToString(inv));
            Meta(sb, "matchedInputs", s.MatchedInputs.ToString(inv));
            Meta(sb, "timedOutCount", s.TimedOutCount.ToString(inv));
            Meta(sb, "inputMatchRatePct", s.InputMatchRate.ToString(NumFmt, inv));
        }

        // Header row follows the comment lines; a null sample list leaves only this header, and
        // sample indices start at 0.
        sb.Append("sampleIndex,latencyMs\n");
        var samples = report.RawSamplesMs;
        if (samples is not null)
        {
            for (var i = 0; i < samples.Count; i++)
            {
                sb.Append(i.ToString(inv)).Append(',');
                sb.Append(samples[i].ToString(NumFmt, inv));
                sb.Append('\n');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Default file name for a report CSV (sanitized: only letters, digits, '-', '.', '_').
    /// </summary>
    public static string BuildFileName(LatencyBaselineReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var inv = CultureInfo.InvariantCulture;
        // For transport TCP, codec H264, 1920x1080 and capture time 42, this gives
        // latency-baseline-TCP-H264-1920x1080-42 before sanitizing.
        var stem = $"latency-baseline-{report.TransportType}-{report.Codec}-{report.Width.ToString(inv)}x{report.Height.ToString(inv)}-{report.CapturedUnixMs.ToString(inv)}";
        return Sanitize(stem) + ".csv";
    }

    /// <summary>
    /// Null values become empty text, and CR or LF become spaces, so a value can never start a line
    /// that a reader would take as a sample row.
    /// </summary>
    private static void Meta(StringBuilder sb, string key, string value)
    {
        // Single-line comment values: flatten any embedded newlines defensively.
        var safe = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        sb.Append("# ").Append(key).Append(": ").Append(safe).Append('\n');
    }

    private static string Sanitize(string s)
    {
        var sb = new StringBuilder(s.Length);
        // char.IsLetterOrDigit accepts Unicode letters, so accented letters pass through; anything
        // else, such as a space or slash, becomes '-', so "H 264/x" gives "H-264-x".
        foreach (var c in s)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == 'x' ? c : '-');
        return sb.ToString();
    }
}
