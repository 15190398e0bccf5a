/*
 * Checks untrusted audio frame metadata and payload size before anything decodes or routes the
 * audio. TryDecode works on raw wire fields plus a base64 string and yields the decoded bytes.
 * TryValidate checks an already-built AudioFrame against the session it should belong to. Both run
 * the shared TryValidateMetadata first and stop at the first failed check. The short reason code
 * set through Reject identifies that check.
 */
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Shared metadata bounds applied before decoding or routing untrusted audio.
/// The Opus contract accepts mono/stereo sample rates 8k-48k and
/// 10/20/40/60/120ms frames. PCM keeps 8k-192k sample rates and 1-120ms frames.
/// </summary>
public static class AudioFramePolicy
{
    public const int MaxSessionIdLength = 128;
    /// <summary>
    /// The cap applies to the decoded byte count in TryDecode and to frame.Data length in
    /// TryValidate.
    /// </summary>
    public const int MaxEncodedPayloadBytes = 64 * 1024; // 64KB
    /// <summary>
    /// Timestamps are rejected when they are further than this from the caller's clock in either
    /// direction.
    /// </summary>
    public static readonly TimeSpan MaxTimestampSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Only these exact Opus values pass, so 44100 is rejected for Opus but accepted for PCM.
    /// </summary>
    private static readonly HashSet<int> OpusSampleRates = new() { 8000, 12000, 16000, 24000, 48000 };
    private static readonly HashSet<int> OpusDurationsMs = new() { 10, 20, 40, 60, 120 };

    public static bool TryDecode(
        string sessionId,
        long sequenceNumber,
        int sampleRate,
        int channels,
        string codec,
        string? dataBase64,
        long timestampUnixMs,
        int durationMs,
        DateTimeOffset now,
        out byte[] payload,
        out string reason)
    {
        // The out values are set first, so every early false return leaves an empty payload.
        payload = Array.Empty<byte>();
        reason = string.Empty;

        // A null expected session means any non-blank session id of up to 128 characters passes
        // here.
        if (!TryValidateMetadata(sessionId, null, sequenceNumber, sampleRate, channels, codec, timestampUnixMs, durationMs, now, out reason))
        {
            return false;
        }

        // Base64 expands approximately 4:3, so reject only provably oversized
        // encoded strings before calling the allocating framework decoder.
        if (string.IsNullOrEmpty(dataBase64) || (dataBase64.Length & 3) != 0)
        {
            // Length & 3 is the length modulo four, so a 6-character string fails here, as do null
            // and empty input.
            return Reject("invalid_payload", out reason);
        }

        int estimatedBytes;
        try
        {
            // Example: "AAE=" has length 4 and one pad character, so the estimate is 4 / 4 * 3 - 1
            // = 2 bytes.
            int padding = dataBase64.EndsWith("==", StringComparison.Ordinal) ? 2
                : dataBase64.EndsWith('=') ? 1
                : 0;
            // Checked arithmetic turns an int overflow into the catch below, which reports
            // oversized_payload.
            estimatedBytes = checked((dataBase64.Length / 4 * 3) - padding);
        }
        catch (OverflowException)
        {
            return Reject("oversized_payload", out reason);
        }

        if (estimatedBytes <= 0)
        {
            return Reject("invalid_payload", out reason);
        }
        // Example: 87384 characters give 65538 bytes before padding; "==" brings this to 65536,
        // which passes, while no padding fails.
        if (estimatedBytes > MaxEncodedPayloadBytes)
        {
            return Reject("oversized_payload", out reason);
        }

        // The estimate includes base64 whitespace/padding slack, so allocate
        // exactly the measured capacity and resize after strict validation.
        var bytes = new byte[estimatedBytes];
        // TryFromBase64String returns false for malformed input and for output that would not fit
        // the buffer.
        if (!Convert.TryFromBase64String(dataBase64, bytes, out int written) ||
            written <= 0 || written > MaxEncodedPayloadBytes)
        {
            return Reject("invalid_payload", out reason);
        }
        // The buffer is trimmed only when fewer bytes were written, so the payload length always
        // equals the decoded count.
        if (written != bytes.Length)
        {
            Array.Resize(ref bytes, written);
        }

        payload = bytes;
        return true;
    }

    public static bool TryValidate(AudioFrame? frame, string expectedSessionId, DateTimeOffset now, out string reason)
    {
        if (frame is null)
        {
            return Reject("missing_frame", out reason);
        }

        // Enum values are mapped to wire names so the same string check applies; an unmapped value
        // becomes null and fails as invalid_codec.
        string? protocolCodec = frame.Codec switch
        {
            AudioCodec.PCM => "pcm",
            AudioCodec.Opus => "opus",
            _ => null
        };

        if (!TryValidateMetadata(
            frame.SessionId,
            expectedSessionId,
            frame.SequenceNumber,
            frame.SampleRate,
            frame.Channels,
            protocolCodec,
            frame.Timestamp,
            frame.DurationMs,
            now,
            out reason))
        {
            return false;
        }

        if (frame.Data is null || frame.Data.Length == 0 || frame.Data.Length > MaxEncodedPayloadBytes)
        {
            // Null Data makes the comparison false, so a missing payload reports invalid_payload
            // rather than oversized_payload.
            return Reject(frame.Data?.Length > MaxEncodedPayloadBytes ? "oversized_payload" : "invalid_payload", out reason);
        }

        return true;
    }

    /// <summary>
    /// The checks run in a fixed order, so a frame with several faults reports only the first one.
    /// </summary>
    private static bool TryValidateMetadata(
        string? sessionId,
        string? expectedSessionId,
        long sequenceNumber,
        int sampleRate,
        int channels,
        string? codec,
        long timestampUnixMs,
        int durationMs,
        DateTimeOffset now,
        out string reason)
    {
        // The session match is ordinal and case-sensitive, and it applies only when an expected id
        // is given.
        if (string.IsNullOrWhiteSpace(sessionId) ||
            sessionId.Length > MaxSessionIdLength ||
            (expectedSessionId is not null && !string.Equals(sessionId, expectedSessionId, StringComparison.Ordinal)))
        {
            return Reject("invalid_session", out reason);
        }
        if (sequenceNumber <= 0)
        {
            return Reject("invalid_sequence", out reason);
        }
        // Both codecs are limited to mono or stereo.
        if (channels is < 1 or > 2)
        {
            return Reject("invalid_channels", out reason);
        }

        // Codec names match case-insensitively, so "OPUS" is accepted.
        bool isOpus = string.Equals(codec, "opus", StringComparison.OrdinalIgnoreCase);
        bool isPcm = string.Equals(codec, "pcm", StringComparison.OrdinalIgnoreCase);
        if (!isOpus && !isPcm)
        {
            return Reject("invalid_codec", out reason);
        }
        // The PCM range is inclusive, so 8000 and 192000 both pass.
        if ((isOpus && !OpusSampleRates.Contains(sampleRate)) ||
            (isPcm && (sampleRate < 8000 || sampleRate > 192000)))
        {
            return Reject("invalid_sample_rate", out reason);
        }
        if ((isOpus && !OpusDurationsMs.Contains(durationMs)) ||
            (isPcm && (durationMs < 1 || durationMs > 120)))
        {
            return Reject("invalid_duration", out reason);
        }

        DateTimeOffset timestamp;
        try
        {
            // This throws for values outside the range DateTimeOffset can represent, and the throw
            // is reported as invalid_timestamp.
            timestamp = DateTimeOffset.FromUnixTimeMilliseconds(timestampUnixMs);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Reject("invalid_timestamp", out reason);
        }
        // Duration() takes the absolute gap, so a timestamp 6 minutes in the future fails like one
        // 6 minutes old.
        if ((timestamp - now).Duration() > MaxTimestampSkew)
        {
            return Reject("stale_timestamp", out reason);
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Reject always returns false, so callers can set the reason and exit with a single return
    /// statement.
    /// </summary>
    private static bool Reject(string value, out string reason)
    {
        reason = value;
        return false;
    }
}
