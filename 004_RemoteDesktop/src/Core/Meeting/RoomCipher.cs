/*
 * Holds the room's shared AES-GCM key plus the key it replaced, each tagged with an epoch. SetKey
 * rotates the pair under one lock and restarts the send counter. IsAhead reads the epoch from a
 * frame header to tell whether that frame needs a key not yet installed. Nonces combine the sender
 * slot with a counter, and the associated data binds epoch and slot.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Toplantı odasının ortak AES-GCM anahtarı. Yeni anahtar gelince eskisi
/// <see cref="Grace"/> kadar daha tutulur.
/// </summary>
public sealed class RoomCipher : System.IDisposable
{
    const int TagSize = 16;
    const int HeaderSize = 13;
    static readonly System.TimeSpan Grace = System.TimeSpan.FromSeconds(5);

    readonly object _gate = new();
    readonly Dictionary<(int, uint), ulong> _lastSeen = new();
    Key? _current;
    Key? _previous;
    ulong _sendCounter;

    public bool HasKey
    {
        get { lock (_gate) return _current != null; }
    }

    public uint Epoch
    {
        get { lock (_gate) return _current?.Epoch ?? 0; }
    }

    /// <summary>
    /// 32 random bytes, the only length SetKey accepts.
    /// </summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    public void SetKey(uint epoch, byte[] material)
    {
        if (material.Length != 32) throw new System.ArgumentException("Anahtar 32 bayt olmali.");
        lock (_gate)
        {
            // A repeated epoch changes nothing, so the send counter keeps running.
            if (_current != null && _current.Epoch == epoch) return;
            // Only one older key is kept; a rotation disposes the one before the previous.
            _previous?.Dispose();
            _previous = _current;
            if (_previous != null) _previous.RetireUtc = System.DateTime.UtcNow + Grace;
            _current = new Key(epoch, material);
            _sendCounter = 0;
        }
        // Once a new key is installed, the caller's array is wiped and must not be reused.
        CryptographicOperations.ZeroMemory(material);
    }

    /// <summary>Çerçeve elimizdekinden yeni bir anahtarla mı şifrelenmiş?</summary>
    public bool IsAhead(System.ReadOnlySpan<byte> frame)
    {
        // A frame needs the 'R' marker plus room for the 13-byte header and the 16-byte tag;
        // anything shorter or unmarked is never ahead.
        if (frame.Length < HeaderSize + TagSize || frame[0] != (byte)'R') return false;
        uint epoch = BinaryPrimitives.ReadUInt32BigEndian(frame[1..]);
        lock (_gate)
            return _current == null || epoch > _current.Epoch;
    }

    static void Nonce(System.Span<byte> nonce, int slot, ulong counter)
    {
        // The 12-byte nonce is the slot in bytes 0–3 and the counter in bytes 4–11.
        BinaryPrimitives.WriteUInt32BigEndian(nonce, (uint)slot);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], counter);
    }

    static void Associated(System.Span<byte> associated, uint epoch, int slot)
    {
        BinaryPrimitives.WriteUInt32BigEndian(associated, epoch);
        associated[4] = (byte)slot;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _current?.Dispose();
            _previous?.Dispose();
            _current = null;
            _previous = null;
        }
    }

    private sealed class Key : System.IDisposable
    {
        public Key(uint epoch, byte[] material)
        {
            Epoch = epoch;
            Aes = new AesGcm(material, TagSize);
            RetireUtc = System.DateTime.MaxValue;
        }

        public uint Epoch { get; }
        public AesGcm Aes { get; }
        public System.DateTime RetireUtc { get; set; }

        public void Dispose() => Aes.Dispose();
    }
}
