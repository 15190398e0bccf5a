/*
 * Splits one H.264 access unit into NAL units, recording for each its offset, length and type. It
 * also flags whether any unit is an IDR slice, an SPS or a PPS. ParseAnnexB finds 3- or 4-byte
 * start codes, ParseAvcc walks 4-byte big-endian length prefixes, and ParseAuto chooses between
 * them. Offsets point at the NAL header byte, just past the start code or prefix, and lengths
 * include that header. Results hold only positions into the caller's buffer, not copies of the
 * bytes.
 */
namespace RemoteDesktop.Shared.Video;

public static class H264AccessUnitParser
{
    /// <summary>
    /// Type is the low five bits of the header byte. For example, header 0x65 gives 5, an IDR
    /// slice, and 0x67 gives 7, an SPS.
    /// </summary>
    public readonly struct NalUnit
    {
        public readonly int Offset;

        public readonly int Length;

        public readonly byte Type;

        public readonly byte HeaderByte;

        public bool IsKeyFrameSlice => Type == NalIdr;

        public bool IsParameterSet
        {
            get
            {
                if (Type != NalSps)
                {
                    return Type == NalPps;
                }
                return true;
            }
        }

        public NalUnit(int offset, int length, byte headerByte)
        {
            Offset = offset;
            Length = length;
            HeaderByte = headerByte;
            Type = (byte)(headerByte & 0x1F);
        }
    }

    /// <summary>
    /// TotalPayloadBytes sums unit lengths without start codes or prefixes; ParseAuto relies on
    /// this to test whether an AVCC parse used the whole buffer.
    /// </summary>
    public readonly struct ParseResult
    {
        public readonly IReadOnlyList<NalUnit> Nals;

        public readonly bool ContainsKeyframe;

        public readonly bool ContainsSps;

        public readonly bool ContainsPps;

        public readonly int TotalPayloadBytes;

        public ParseResult(IReadOnlyList<NalUnit> nals, bool containsKeyframe, bool containsSps, bool containsPps, int totalPayloadBytes)
        {
            Nals = nals;
            ContainsKeyframe = containsKeyframe;
            ContainsSps = containsSps;
            ContainsPps = containsPps;
            TotalPayloadBytes = totalPayloadBytes;
        }
    }

    public const byte NalIdr = 5;

    public const byte NalNonIdr = 1;

    public const byte NalSps = 7;

    public const byte NalPps = 8;

    public const byte NalAud = 9;

    public const byte NalSei = 6;

    public static ParseResult ParseAnnexB(ReadOnlySpan<byte> accessUnit)
    {
        List<NalUnit> nals = new List<NalUnit>(8);
        int keyframe = 0;
        int sps = 0;
        int pps = 0;
        int totalPayloadBytes = 0;
        if (accessUnit.Length < 3)
        {
            return new ParseResult(nals, containsKeyframe: false, containsSps: false, containsPps: false, 0);
        }
        List<(int startCode, int len)> startCodes = new List<(int, int)>();
        int position = 0;
        // The 4-byte code is tested first so its extra zero is not left at the end of the previous
        // unit. Scanning resumes right after each code, so a code's bytes never start another
        // match.
        while (position + 3 <= accessUnit.Length)
        {
            if (position + 4 <= accessUnit.Length && accessUnit[position] == 0 && accessUnit[position + 1] == 0 && accessUnit[position + 2] == 0 && accessUnit[position + 3] == 1)
            {
                startCodes.Add((position + 4, 4));
                position += 4;
            }
            else if (accessUnit[position] == 0 && accessUnit[position + 1] == 0 && accessUnit[position + 2] == 1)
            {
                startCodes.Add((position + 3, 3));
                position += 3;
            }
            else
            {
                position++;
            }
        }
        if (startCodes.Count == 0)
        {
            return new ParseResult(nals, containsKeyframe: false, containsSps: false, containsPps: false, 0);
        }
        for (int i = 0; i < startCodes.Count; i++)
        {
            int start = startCodes[i].Item1;
            // A unit ends where the next start code begins, or at the buffer end. Example: a
            // 4-byte code at 0 and a 3-byte code at 20 give the first unit offset 4 and length 16.
            int length = ((i + 1 < startCodes.Count) ? (startCodes[i + 1].Item1 - startCodes[i + 1].Item2) : accessUnit.Length) - start;
            // Adjacent start codes give length 0 and are skipped, which also keeps the header read
            // within the buffer.
            if (length > 0)
            {
                byte headerByte = accessUnit[start];
                NalUnit nal = new NalUnit(start, length, headerByte);
                nals.Add(nal);
                totalPayloadBytes += length;
                if (nal.Type == NalIdr)
                {
                    keyframe = 1;
                }
                if (nal.Type == NalSps)
                {
                    sps = 1;
                }
                if (nal.Type == NalPps)
                {
                    pps = 1;
                }
            }
        }
        return new ParseResult(nals, keyframe == 1, sps == 1, pps == 1, totalPayloadBytes);
    }

    public static ParseResult ParseAvcc(ReadOnlySpan<byte> accessUnit)
    {
        List<NalUnit> nals = new List<NalUnit>(8);
        int keyframe = 0;
        int sps = 0;
        int pps = 0;
        int totalPayloadBytes = 0;
        int position = 0;
        // Parsing stops at a zero length or a length that runs past the end, keeping the units
        // read so far. A tail shorter than four bytes is ignored.
        while (position + 4 <= accessUnit.Length)
        {
            uint length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(accessUnit.Slice(position, 4));
            position += 4;
            // The long addition keeps a huge prefix from wrapping around int.
            if (length == 0 || position + (long)length > accessUnit.Length)
            {
                break;
            }
            byte headerByte = accessUnit[position];
            NalUnit nal = new NalUnit(position, (int)length, headerByte);
            nals.Add(nal);
            totalPayloadBytes += (int)length;
            if (nal.Type == NalIdr)
            {
                keyframe = 1;
            }
            if (nal.Type == NalSps)
            {
                sps = 1;
            }
            if (nal.Type == NalPps)
            {
                pps = 1;
            }
            position += (int)length;
        }
        return new ParseResult(nals, keyframe == 1, sps == 1, pps == 1, totalPayloadBytes);
    }

    public static ParseResult ParseAuto(ReadOnlySpan<byte> accessUnit)
    {
        // A buffer whose 4-byte length prefixes chain exactly to its end is taken as AVCC, even
        // when a length prefix contains 00 00 01.
        var avcc = ParseAvcc(accessUnit);
        // Each unit costs its length plus 4 prefix bytes; for example, units of 10 and 20 bytes
        // fill exactly 38.
        if (avcc.Nals.Count > 0 && avcc.Nals.Count * 4 + avcc.TotalPayloadBytes == accessUnit.Length)
        {
            return avcc;
        }
        if (LooksLikeAnnexB(accessUnit))
        {
            return ParseAnnexB(accessUnit);
        }
        // When neither format fits, the partial AVCC result is returned, which may be empty.
        return avcc;
    }

    /// <summary>
    /// Only the first 32 bytes are scanned for a start code.
    /// </summary>
    private static bool LooksLikeAnnexB(ReadOnlySpan<byte> accessUnit)
    {
        int limit = Math.Min(accessUnit.Length, 32);
        for (int i = 0; i + 3 <= limit; i++)
        {
            if (accessUnit[i] == 0 && accessUnit[i + 1] == 0 && accessUnit[i + 2] == 1)
            {
                return true;
            }
            if (i + 4 <= limit && accessUnit[i] == 0 && accessUnit[i + 1] == 0 && accessUnit[i + 2] == 0 && accessUnit[i + 3] == 1)
            {
                return true;
            }
        }
        return false;
    }
}
