using System;
using System.Collections.Generic;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// A bounded LRU of recently sent RTP packets keyed by 16-bit sequence number,
/// used to satisfy RFC 4585 Generic NACKs by retransmitting a lost PID plus the
/// lost packets its bitmask (BLP) names.
///
/// Pure bookkeeping (clock/capacity injected) so it round-trips in unit tests
/// absent a peer connection or network. Thread-safe via a single gate — Add
/// runs on the video send path, TryGet on the RTCP feedback path.
///
/// Age is measured against the caller's own millisecond tick (Environment.
/// TickCount64-style), NOT an absolute DateTime deadline.
/// </summary>
public sealed class RtxPacketHistory
{
    /// <summary>
    /// An RTP packet as sent, minus its sequence number (the dictionary key).
    /// Timestamp and Marker are fields rather than parsed-from-Packet so the
    /// RTX retransmit path can repack with a different PT/SSRC/sequence
    /// without reparsing.
    /// </summary>
    public readonly record struct Entry(byte[] Packet, uint Timestamp, int Marker, long TickMs);

    /// <summary>
    /// Entry lifetime in the caller's millisecond tick. TryGet enforces it directly, and Trim
    /// enforces it on each Add.
    /// </summary>
    private readonly int _maxAgeMs;
    private readonly int _capacity;
    private readonly Dictionary<ushort, Entry> _map;
    /// <summary>
    /// Insertion log used for eviction. It can hold more records than _map has keys, because
    /// re-adding a sequence number enqueues a second record for the same key.
    /// </summary>
    private readonly Queue<(ushort Seq, long TickMs)> _order;
    private readonly object _gate = new();

    /// <param name="maxAgeMs">
    /// Hard ceiling on entry lifetime, in the caller's millisecond tick. 500 ms
    /// is generous relative to typical RTT + NACK round-trip.
    /// </param>
    public RtxPacketHistory(int maxAgeMs = 500, int capacity = 4096)
    {
        // Zero or negative limits are rejected. A zero capacity would make Trim evict every entry
        // on the same Add that inserted it.
        if (maxAgeMs <= 0) throw new ArgumentOutOfRangeException(nameof(maxAgeMs));
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _maxAgeMs = maxAgeMs;
        _capacity = capacity;
        _map = new Dictionary<ushort, Entry>(capacity);
        _order = new Queue<(ushort, long)>(capacity);
    }

    public int Count { get { lock (_gate) { return _map.Count; } } }

    /// <param name="timestamp">RTP timestamp of <paramref name="packet"/>.</param>
    /// <param name="marker">Marker bit (0/1) of <paramref name="packet"/>.</param>
    public void Add(ushort seq, byte[] packet, uint timestamp, int marker, long nowTickMs)
    {
        if (packet == null) throw new ArgumentNullException(nameof(packet));
        lock (_gate)
        {
            // A repeated sequence number, such as after the 16-bit counter wraps at 65536,
            // replaces the older entry instead of keeping both.
            _map[seq] = new Entry(packet, timestamp, marker, nowTickMs);
            _order.Enqueue((seq, nowTickMs));
            // Eviction runs only here, so with no Adds, expired entries stay in the map until the
            // next send.
            Trim(nowTickMs);
        }
    }

    public bool TryGet(ushort seq, long nowTickMs, out Entry entry)
    {
        lock (_gate)
        {
            // The age is checked again on read, because Trim runs only on Add and an expired entry
            // can still be in the map. With the default 500 ms, an entry added at tick 1000 is
            // returned up to tick 1500 and refused at 1501.
            if (_map.TryGetValue(seq, out var found) && nowTickMs - found.TickMs <= _maxAgeMs)
            {
                entry = found;
                return true;
            }
        }
        entry = default;
        return false;
    }

    private void Trim(long nowTickMs)
    {
        // Pop expired or over-capacity entries. The queue carries the tick alongside
        // the key so the stale-key check still detects a same-key reinsert after the
        // older tick has aged out.
        while (_order.Count > 0)
        {
            var head = _order.Peek();
            // Capacity is measured on distinct keys, not queue records. Popping a stale duplicate
            // record removes nothing and the loop continues.
            var overCap = _map.Count > _capacity;
            var expired = nowTickMs - head.TickMs > _maxAgeMs;
            if (!overCap && !expired) break;
            _order.Dequeue();
            // The entry is removed only when the ticks match. Otherwise this record belongs to an
            // older insert of the same sequence number, and the newer entry must survive.
            if (_map.TryGetValue(head.Seq, out var f) && f.TickMs == head.TickMs)
                _map.Remove(head.Seq);
        }
    }

    /// <summary>
    /// RFC 4585 Generic NACK FCI → the seq list the receiver is missing. The
    /// lost PID plus each bit set in the 16-bit BLP.
    /// </summary>
    public static IReadOnlyList<ushort> ExpandNack(ushort pid, ushort blp)
    {
        // At most 17 entries: the PID plus 16 BLP bits.
        var lost = new List<ushort>(1 + 16) { pid };
        for (var i = 0; i < 16; i++)
        {
            // Bit i means PID+i+1 was lost, and the ushort cast wraps. For example, pid 100 with
            // blp 0x0005 gives 100, 101, 103, and pid 65535 with bit 0 set gives 65535, 0.
            if ((blp & (1 << i)) != 0)
                lost.Add((ushort)(pid + i + 1));
        }
        return lost;
    }
}
