/*
 * Cuts a continuous stream of 20 ms microphone frames into speech segments with a two-state
 * machine, and hands each kept segment on as a WAV byte array. Outside speech, quiet frames pass
 * through a small rolling pre-roll queue; the first frame at or above the speech level opens a
 * segment seeded with that pre-roll. Inside a segment every frame is appended, counting speech
 * frames and the current run of quiet ones, until enough trailing silence or the length cap calls
 * Finish. Finish resets all state and raises Utterance only when the segment held enough real
 * speech; Flush closes a segment left open when capture stops.
 */
using System.Buffers.Binary;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Cuts a continuous microphone stream into sentence-sized speech segments.
/// Every 20 ms mixer frame is measured with the same level scale the speaker
/// indicator uses; a short pre-roll keeps the quiet part of the first word, and
/// a run of silence closes the segment. Segments that are too short (a single
/// keyboard click, a cough) are thrown away so the provider is never asked to
/// transcribe noise, and a hard length cap forces a cut while somebody talks
/// without pausing. Pure logic — no clock, no audio device — so it is testable.
/// </summary>
public sealed class CaptionSegmenter
{
    /// <summary>
    /// The WAV header written by ToWav takes its sample rate from here, and 320 samples at 16 kHz
    /// is one 20 ms frame.
    /// </summary>
    public const int SampleRate = 16_000;
    public const int FrameSamples = 320;

    /// <summary>Level from which a frame counts as speech.</summary>
    public const int SpeechLevel = 8;

    /// <summary>Frames kept from before speech starts: 10 × 20 ms = 200 ms.</summary>
    public const int PreRollFrames = 10;

    /// <summary>Silence that ends a sentence: 35 × 20 ms = 700 ms.</summary>
    public const int EndSilenceFrames = 35;

    /// <summary>Shorter bursts are ignored: 20 × 20 ms = 400 ms of actual speech.</summary>
    public const int MinSpeechFrames = 20;

    /// <summary>Longest segment before a forced cut: 750 × 20 ms = 15 s.</summary>
    public const int MaxFrames = 750;

    /// <summary>
    /// Used only while outside a segment, and trimmed so it never holds more than PreRollFrames
    /// entries.
    /// </summary>
    private readonly Queue<short[]> _preRoll = new();
    private readonly List<short[]> _frames = new();
    private int _speechFrames;
    /// <summary>
    /// Counts consecutive quiet frames; any speech frame sets it back to zero, so only an unbroken
    /// pause ends a segment.
    /// </summary>
    private int _silence;
    private bool _inside;

    /// <summary>A complete segment, already encoded as mono 16-bit WAV.</summary>
    public event Action<byte[]>? Utterance;

    public void Feed(ReadOnlySpan<short> frame)
    {
        // The caller's buffer is reused every frame, so copy before keeping it.
        var level = MeetingMixer.LevelOf(frame);
        var frameCopy = frame.ToArray();
        // On the mixer's scale a level of 8 needs an average absolute amplitude of at least 240,
        // because LevelOf divides the average by 30.
        var speaking = level >= SpeechLevel;

        if (!_inside)
        {
            if (!speaking)
            {
                _preRoll.Enqueue(frameCopy);
                while (_preRoll.Count > PreRollFrames) _preRoll.Dequeue();
                return;
            }
            _inside = true;
            // The pre-roll goes in first and the triggering frame is appended further down, so the
            // segment stays in time order.
            foreach (var pre in _preRoll) _frames.Add(pre);
            _preRoll.Clear();
            // Pre-roll frames are quiet and are not counted as speech.
            _speechFrames = 0;
            _silence = 0;
        }

        _frames.Add(frameCopy);
        if (speaking)
        {
            _speechFrames++;
            _silence = 0;
        }
        else
        {
            _silence++;
        }

        // The cap counts pre-roll and silence too: 10 pre-roll frames plus 740 more force a cut. A
        // segment ended by silence keeps its trailing 700 ms in the WAV.
        if (_silence >= EndSilenceFrames || _frames.Count >= MaxFrames)
            Finish();
    }

    /// <summary>
    /// Closes a segment that is still open when capture stops (hang-up, mute),
    /// so the last words of a sentence are not lost.
    /// </summary>
    public void Flush()
    {
        if (_inside) Finish();
        _preRoll.Clear();
    }

    private void Finish()
    {
        // Only frames at or above SpeechLevel count, so a 2 s segment with 15 loud frames is still
        // thrown away.
        var worthTranscribing = _speechFrames >= MinSpeechFrames;
        var collected = _frames.ToArray();
        _frames.Clear();
        _inside = false;
        _speechFrames = 0;
        _silence = 0;
        // State is reset before the event fires, so the next Feed always starts outside a segment.
        if (worthTranscribing) Utterance?.Invoke(ToWav(collected));
    }

    public static byte[] ToWav(IReadOnlyList<short[]> frames)
    {
        // Two bytes per sample: a full 750-frame segment is 750 × 320 × 2 = 480,000 data bytes.
        var dataBytes = frames.Sum(f => f.Length) * 2;
        var wav = new byte[44 + dataBytes];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size is the file length minus the 8 bytes of "RIFF" and this field itself,
        // hence 36 plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataBytes);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);   // PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);   // mono
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        // Byte rate is 16,000 samples × 2 bytes = 32,000 per second for mono 16-bit audio.
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);   // block align
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);  // bits per sample
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataBytes);

        // Samples follow the 44-byte header back to back, frame after frame, little-endian.
        var offset = 44;
        foreach (var frame in frames)
            foreach (var sample in frame)
            {
                BinaryPrimitives.WriteInt16LittleEndian(span[offset..], sample);
                offset += 2;
            }
        return wav;
    }
}
