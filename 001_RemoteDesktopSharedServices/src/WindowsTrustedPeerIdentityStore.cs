/*
 * Keeps a trust-on-first-use map from normalized peer IDs to 32-byte public keys in one
 * DPAPI-encrypted file. Each public operation takes a per-path in-process lock, then a named mutex
 * derived from the path, and only then loads the whole file, so read-modify-write in TrustOrVerify
 * and Forget always sees the latest stored state. Load checks the header, decrypts, parses and
 * validates every entry. Save re-encrypts the whole map and replaces the file from a flushed
 * temporary copy. A stored pin is never replaced; it changes only through Forget or deleting the
 * whole file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace RemoteDesktop.Shared.Services;

/// <summary>
/// DPAPI-protected trust-on-first-use store for remote peer identity public keys.
///
/// A durable persistent peer ID is pinned to the identity public key first seen for it. If
/// the identity key for that ID changes later, the key is not overwritten; an explicit
/// operator-driven reset is required.
/// </summary>
public sealed class WindowsTrustedPeerIdentityStore
{
    private const int FormatVersion = 1;
    /// <summary>
    /// Enforced on incoming keys and on every stored key decoded.
    /// </summary>
    private const int IdentityPublicKeySize = 32; // Ed25519
    /// <summary>
    /// Applies to the ID after normalization.
    /// </summary>
    private const int MaxPersistentIdLength = 256;
    private const string StoreFileName = "trusted_peer_identities.v1.dat";

    private static readonly byte[] Header =
        "QUATELOR-TRUSTED-PEERS-V1\n"u8.ToArray();
    private static readonly byte[] OptionalEntropy =
        Encoding.UTF8.GetBytes("QUATELOR.RemoteDesktop.TrustedPeers.v1");
    /// <summary>
    /// Shared by every instance in the process, so stores on the same path, compared
    /// case-insensitively, share one lock object; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _path;
    private readonly object _gate;
    /// <summary>
    /// The Local\ prefix places the mutex in the current session's namespace.
    /// </summary>
    private readonly string _mutexName;
    private readonly DataProtectionScope _protectionScope;

    /// <summary>
    /// Uses the CurrentUser scope and the default file name.
    /// </summary>
    public WindowsTrustedPeerIdentityStore(string? customPath = null)
        : this(serviceOwned: false, StoreFileName, customPath)
    {
    }

    public WindowsTrustedPeerIdentityStore(
        bool serviceOwned,
        string storeFileName,
        string? customPath = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI peer identity storage requires Windows.");
        if (string.IsNullOrWhiteSpace(storeFileName) ||
            !string.Equals(Path.GetFileName(storeFileName), storeFileName, StringComparison.Ordinal))
            throw new ArgumentException("Trust store file name must be a simple file name.", nameof(storeFileName));

        _protectionScope = serviceOwned
            ? DataProtectionScope.LocalMachine
            : DataProtectionScope.CurrentUser;
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            _path = Path.GetFullPath(customPath);
        }
        else
        {
            var root = Environment.GetFolderPath(serviceOwned
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData);
            _path = Path.Combine(root, "QUATELOR", "RemoteDesktop", "State", storeFileName);
        }
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Trust store path must have a parent directory.", nameof(customPath));
        Directory.CreateDirectory(directory);
        _gate = PathGates.GetOrAdd(_path, _ => new object());
        // Hashing the uppercased path gives a fixed-length name and matches PathGates'
        // case-insensitive keys, so differently cased spellings of one path share one mutex.
        byte[] pathHash = SHA256.HashData(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()));
        _mutexName = "Local\\QUATELOR.RemoteDesktop.TrustedPeers." + Convert.ToHexString(pathHash);
    }

    public byte[]? TryGet(string persistentPeerId)
    {
        string id = NormalizePeerId(persistentPeerId);
        lock (_gate)
        {
            // The lease is disposed at the end of the method, releasing the mutex before the
            // in-process lock is left.
            using var crossProcessLock = AcquireCrossProcessLock();
            // Null when the ID is unknown or no file exists; a corrupt store throws instead.
            return Load().Pins.TryGetValue(id, out string? encoded)
                ? DecodeAndValidateKey(encoded)
                : null;
        }
    }

    /// <summary>
    /// Stores the identity only when no key is already pinned. Returns false on a key mismatch;
    /// callers must reject possible MITM/device impersonation instead of replacing the pin.
    /// </summary>
    public bool TrustOrVerify(string persistentPeerId, byte[] verifiedIdentityPublicKey)
    {
        ArgumentNullException.ThrowIfNull(verifiedIdentityPublicKey);
        // The length is checked before any lock, so a bad key never touches the file.
        if (verifiedIdentityPublicKey.Length != IdentityPublicKeySize)
        {
            throw new ArgumentException(
                "Ed25519 identity public key must be 32 bytes.",
                nameof(verifiedIdentityPublicKey));
        }
        string id = NormalizePeerId(persistentPeerId);
        lock (_gate)
        {
            using var crossProcessLock = AcquireCrossProcessLock();
            var store = Load();
            if (store.Pins.TryGetValue(id, out string? encoded))
            {
                // A known ID is only compared, in fixed time; a different key returns false and
                // leaves the pin unchanged.
                return CryptographicOperations.FixedTimeEquals(
                    DecodeAndValidateKey(encoded),
                    verifiedIdentityPublicKey);
            }

            // The first sighting is saved while both locks are still held, so no other writer can
            // add a pin in between.
            store.Pins[id] = Convert.ToBase64String(verifiedIdentityPublicKey);
            Save(store);
            return true;
        }
    }

    public bool Forget(string persistentPeerId)
    {
        string id = NormalizePeerId(persistentPeerId);
        lock (_gate)
        {
            using var crossProcessLock = AcquireCrossProcessLock();
            var store = Load();
            // An absent ID returns false without rewriting the file.
            if (!store.Pins.Remove(id)) return false;
            Save(store);
            return true;
        }
    }

    public bool ResetStoreAfterExplicitUserConfirmation()
    {
        lock (_gate)
        {
            using var crossProcessLock = AcquireCrossProcessLock();
            if (!File.Exists(_path))
                return false;
            // Removes every pin at once; the next Load sees an empty store.
            File.Delete(_path);
            return true;
        }
    }

    private IDisposable AcquireCrossProcessLock()
    {
        // Each call opens its own handle, and initiallyOwned false means ownership comes only from
        // WaitOne.
        var mutex = new Mutex(false, _mutexName);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
            // Ownership is transferred. A writer may have crashed before an atomic replace, so
            // reload the old store instead of treating abandonment as invalid trust data.
            acquired = true;
        }
        // On a 10-second timeout the handle is disposed and IOException is thrown, so no operation
        // proceeds unlocked.
        if (!acquired)
        {
            mutex.Dispose();
            throw new IOException("Timed out waiting for exclusive access to the trusted-peer store.");
        }
        return new MutexLease(mutex);
    }

    /// <summary>
    /// Releases the mutex once and disposes the handle; Interlocked.Exchange makes a second Dispose
    /// do nothing. ReleaseMutex must run on the acquiring thread, which holds because callers
    /// dispose the lease inside the same synchronous method.
    /// </summary>
    private sealed class MutexLease : IDisposable
    {
        private Mutex? _mutex;
        public MutexLease(Mutex mutex) => _mutex = mutex;

        public void Dispose()
        {
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null) return;
            try { mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); }
        }
    }

    private PeerTrustStore Load()
    {
        // A missing file reads as an empty store at the current version.
        if (!File.Exists(_path))
            return new PeerTrustStore();

        byte[] file = File.ReadAllBytes(_path);
        byte[]? plaintext = null;
        try
        {
            if (file.Length <= Header.Length || !file.AsSpan(0, Header.Length).SequenceEqual(Header))
                throw new InvalidDataException("Trusted-peer store has an invalid or unsupported header.");

            Span<byte> encrypted = file.AsSpan(Header.Length);
            plaintext = ProtectedData.Unprotect(encrypted.ToArray(), OptionalEntropy, _protectionScope);
            var parsed = JsonSerializer.Deserialize<PeerTrustStore>(plaintext)
                ?? throw new InvalidDataException("Trusted-peer store is empty.");
            // Catches a record whose Pins is explicitly null as well as a wrong version.
            if (parsed.Version != FormatVersion || parsed.Pins is null)
                throw new InvalidDataException("Trusted-peer store version is unsupported.");

            // One bad entry fails the whole load rather than being skipped. A bad ID throws
            // ArgumentException, which is not converted, while bad base64 becomes
            // InvalidDataException.
            foreach (var pin in parsed.Pins)
            {
                NormalizePeerId(pin.Key);
                DecodeAndValidateKey(pin.Value);
            }
            return parsed;
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("Trusted-peer store could not be loaded safely.", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Trusted-peer store could not be loaded safely.", ex);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Trusted-peer store could not be loaded safely.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(file);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private void Save(PeerTrustStore store)
    {
        // The whole map is rewritten on every change.
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(store);
        byte[] encrypted = ProtectedData.Protect(plaintext, OptionalEntropy, _protectionScope);
        byte[] file = new byte[Header.Length + encrypted.Length];
        Header.CopyTo(file, 0);
        encrypted.CopyTo(file, Header.Length);

        string temp = $"{_path}.tmp.{Guid.NewGuid():N}";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(file);
                stream.Flush(true);
            }
            // The old file is replaced only after the new bytes are flushed, so a crash mid-write
            // leaves the previous store intact.
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(encrypted);
            CryptographicOperations.ZeroMemory(file);
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch { /* best-effort cleanup only */ }
        }
    }

    private static string NormalizePeerId(string persistentPeerId)
    {
        if (string.IsNullOrWhiteSpace(persistentPeerId))
            throw new ArgumentException("Persistent peer ID is required.", nameof(persistentPeerId));
        // " ab-cd 12 " becomes "ABCD12". Trim then only removes other whitespace, such as tabs at
        // either end.
        string normalized = persistentPeerId
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
        // Length is checked after normalization; control characters inside the ID, such as an
        // embedded tab, are rejected.
        if (normalized.Length > MaxPersistentIdLength ||
            normalized.Length == 0 || normalized.Any(char.IsControl))
            throw new ArgumentException("Persistent peer ID is invalid.", nameof(persistentPeerId));
        return normalized;
    }

    private static byte[] DecodeAndValidateKey(string encoded)
    {
        // Malformed base64 throws FormatException here, which Load turns into
        // InvalidDataException.
        byte[] bytes = Convert.FromBase64String(encoded);
        if (bytes.Length != IdentityPublicKeySize)
            throw new InvalidDataException("Trusted-peer identity key has an invalid length.");
        return bytes;
    }

    private sealed class PeerTrustStore
    {
        /// <summary>
        /// Defaults to the current version, so a new store is saved with it.
        /// </summary>
        public int Version { get; init; } = FormatVersion;
        public Dictionary<string, string> Pins { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
