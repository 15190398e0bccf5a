/*
 * Mixes the participants' microphone packets into one 16 kHz playback stream. Receive decodes each
 * packet, files it in that participant's AdaptivePlayout and tracks arrival gaps; Mix pulls one
 * due packet from each buffer, sums them and clamps once. Level and Stats read the same per-peer
 * state, and one lock guards the peer table and scratch buffers between the receive loop and the
 * audio worker.
 */
using System.Diagnostics;
using RemoteDesktop.Core.Audio;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Mixes every other participant's microphone into the single playback stream
/// the device actually has. Each peer gets its own adaptive buffer; their PCM is
/// summed in 32 bits and clipped once. A peer that stopped sending, or one that
/// never sent at all, contributes exactly nothing — no zero padding, no buffer
/// hold — so silence never joins the mix. Thread-safe: packets arrive on the
/// receive loop, the playout loop lives on the audio worker.
/// </summary>
public sealed class MeetingMixer
{
    public const int SampleRate = 16_000;
    /// <summary>
    /// 16,000 / 50 = 320 samples, which is 640 bytes of 16-bit PCM.
    /// </summary>
    public const int Samples = SampleRate / 50;          // one 20 ms packet
    public const int PcmBytes = Samples * 2;

    /// <summary>Longer silence than this starts a peer fresh instead of spinning a dry buffer.</summary>
    private const int RestartAfterMs = 300;
    private const int PrimePackets = 4;

    private readonly Dictionary<int, Peer> _peers = new();
    private readonly object _gate = new();
    /// <summary>
    /// One clock for all peers, used both for gap measurement and for the level timeout.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// _decoded and _peerPacket are reused on every call and only touched while _gate is held.
    /// </summary>
    private readonly short[] _decoded = new short[Samples];
    private readonly short[] _mixSamples = new short[Samples];
    private readonly int[] _mixAccumulator = new int[Samples];
    private readonly byte[] _peerPacket = new byte[PcmBytes];

    public void Receive(int slot, byte codec, uint sequence, byte[] data)
    {
        var pcm = new byte[PcmBytes];           // one packet is 640 bytes — not worth renting
        lock (_gate)
        {
            int count;
            // Codec 0 is µ-law, 1 is ADPCM; any other value drops the packet.
            if (codec == 0)
            {
                // Every µ-law byte carries one sample; anything beyond one packet
                // is ignored.
                count = Math.Min(data.Length, Samples);
                MuLaw.Decode(data.AsSpan(0, count), _decoded);
            }
            else if (codec == 1) count = Adpcm.Decode(data, _decoded);
            else return;
            if (count <= 0) return;
            // Decoded samples beyond one packet are cut off, and a short packet leaves the rest of
            // pcm as zeros.
            Buffer.BlockCopy(_decoded, 0, pcm, 0, Math.Min(count, Samples) * 2);

            var now = _clock.ElapsedMilliseconds;
            // A new peer starts with LastPacketMs 0, so its first gap is the time since the mixer
            // started, and past 300 ms that means a Reset.
            if (!_peers.TryGetValue(slot, out var peer))
            {
                peer = new Peer();
                _peers[slot] = peer;
            }
            var gap = now - peer.LastPacketMs;
            // A packet 450 ms after the previous one restarts the buffer; one 120 ms late only
            // raises MaxGapMs if that is the largest gap so far.
            if (gap > RestartAfterMs) peer.Playout.Reset();
            else if (gap > peer.MaxGapMs) peer.MaxGapMs = gap;      // the loss/jitter window since the last Stats()
            peer.LastPacketMs = now;
            peer.Playout.Add((int)sequence, pcm);
        }
    }

    public void Remove(int slot)
    {
        // Buffered audio of a removed peer is discarded; a later packet from the same slot creates
        // a fresh peer.
        lock (_gate) _peers.Remove(slot);
    }

    /// <summary>The peer's current sound level 0–100, 0 when nothing is heard any more.</summary>
    public int Level(int slot)
    {
        lock (_gate)
        {
            if (!_peers.TryGetValue(slot, out var peer)) return 0;
            // Reads 0 once the last packet is over 300 ms old, whatever Mix last stored.
            return _clock.ElapsedMilliseconds - peer.LastPacketMs > RestartAfterMs ? 0 : peer.Level;
        }
    }

    /// <summary>
    /// Renders one packet of whatever is buffered into <paramref name="destination"/>,
    /// mixed to 16 bits. Returns false when no peer had anything due — the device
    /// keeps its own buffer untouched in that case, so silence is genuinely silent.
    /// </summary>
    public bool Mix(byte[] destination)
    {
        Array.Clear(_mixAccumulator);
        var any = false;
        lock (_gate)
        {
            foreach (var peer in _peers.Values)
            {
                // A peer with nothing due adds nothing to the sum and reads as silent.
                if (!peer.Playout.Render(_peerPacket)) { peer.Level = 0; continue; }
                any = true;
                Buffer.BlockCopy(_peerPacket, 0, _mixSamples, 0, PcmBytes);
                peer.Level = LevelOf(_mixSamples);
                // Summed in 32 bits and clamped once below: 30,000 + 10,000 gives 40,000, then
                // 32,767.
                for (var i = 0; i < Samples; i++) _mixAccumulator[i] += _mixSamples[i];
            }
            if (!any) return false;
            for (var i = 0; i < Samples; i++)
                _mixSamples[i] = (short)Math.Clamp(_mixAccumulator[i], short.MinValue, short.MaxValue);
            // Copies at most one packet; a longer destination keeps its remaining bytes, a shorter
            // one gets only the first part.
            Buffer.BlockCopy(_mixSamples, 0, destination, 0, Math.Min(destination.Length, PcmBytes));
        }
        return true;
    }

    public List<PeerStats> Stats()
    {
        lock (_gate)
        {
            var stats = _peers.Select(p => new PeerStats(p.Key, p.Value.Playout.DepthAverage,
                p.Value.Playout.Target, p.Value.Playout.Ratio,
                p.Value.Playout.Underruns, p.Value.Playout.Dropped, p.Value.MaxGapMs)).ToList();
            // Each Stats call therefore reports the longest gap since the previous call.
            foreach (var peer in _peers.Values) peer.MaxGapMs = 0;   // a new sampling window from here on
            return stats;
        }
    }

    public static int LevelOf(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0) return 0;
        long sum = 0;
        // The int cast keeps Math.Abs from overflowing on -32,768.
        foreach (var sample in samples) sum += Math.Abs((int)sample);
        // Average absolute amplitude → 0..100 with a comfortable headroom.
        return Math.Min(100, (int)(sum / samples.Length) / 30);
    }

    private sealed class Peer
    {
        /// <summary>
        /// Each peer gets its own buffer sized to one packet, created with PrimePackets.
        /// </summary>
        public readonly AdaptivePlayout Playout = new(Samples, PrimePackets);
        public long LastPacketMs;
        public int Level;
        public long MaxGapMs;               // longest packet gap since the last Stats() call
    }

    /// <summary>
    /// One row per peer; MaxGapMs is the largest gap since the previous Stats call, in
    /// milliseconds.
    /// </summary>
    public readonly record struct PeerStats(int Slot, double Depth, int Target, double Ratio,
        int Underruns, int Dropped, long MaxGapMs);
}
