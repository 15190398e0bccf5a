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
/// DPAPI-protected set of controller identity public keys the local user has approved on this
/// agent. Same file and locking design as <see cref="WindowsTrustedPeerIdentityStore"/>, keyed by
/// the key itself: a controller is trusted when its key is in the set.
/// </summary>
public sealed class TrustedControllerIdentityStore
{
    private const int FormatVersion = 1;
    private const int IdentityPublicKeySize = 32; // Ed25519
    private const string StoreFileName = "trusted_controller_identities.v1.dat";

    private static readonly byte[] Header =
        "QUATELOR-TRUSTED-CONTROLLERS-V1\n"u8.ToArray();
    private static readonly byte[] OptionalEntropy =
        Encoding.UTF8.GetBytes("QUATELOR.RemoteDesktop.TrustedControllers.v1");
    private static readonly ConcurrentDictionary<string, object> PathGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _path;
    private readonly object _gate;
    private readonly string _mutexName;
    private readonly DataProtectionScope _protectionScope;

    public TrustedControllerIdentityStore(bool serviceOwned, string? customPath = null)
    {
        _protectionScope = serviceOwned
            ? DataProtectionScope.LocalMachine
            : DataProtectionScope.CurrentUser;
        Protect = plaintext => ProtectedData.Protect(plaintext, OptionalEntropy, _protectionScope);
        Unprotect = sealedBytes => ProtectedData.Unprotect(sealedBytes, OptionalEntropy, _protectionScope);
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            _path = Path.GetFullPath(customPath);
        }
        else
        {
            var root = Environment.GetFolderPath(serviceOwned
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData);
            _path = Path.Combine(root, "QUATELOR", "RemoteDesktop", "State", StoreFileName);
        }
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Trust store path must have a parent directory.", nameof(customPath));
        Directory.CreateDirectory(directory);
        _gate = PathGates.GetOrAdd(_path, _ => new object());
        byte[] pathHash = SHA256.HashData(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()));
        _mutexName = "Local\\QUATELOR.RemoteDesktop.TrustedControllers." + Convert.ToHexString(pathHash);
    }

    /// <summary>
    /// How the set is sealed on disk: DPAPI for this user or this machine. Tests off Windows, which
    /// has no DPAPI, seal it another way.
    /// </summary>
    internal Func<byte[], byte[]> Protect { get; init; }
    internal Func<byte[], byte[]> Unprotect { get; init; }

    public bool IsTrusted(byte[] identityPublicKey)
    {
        ArgumentNullException.ThrowIfNull(identityPublicKey);
        if (identityPublicKey.Length != IdentityPublicKeySize) return false;
        lock (_gate)
        {
            using var crossProcessLock = AcquireCrossProcessLock();
            return Load().Keys.Any(k => CryptographicOperations.FixedTimeEquals(DecodeAndValidateKey(k), identityPublicKey));
        }
    }

    /// <summary>
    /// Adds the key to the set (a key already there stays). False for a key that is not an
    /// Ed25519 public key.
    /// </summary>
    public bool Trust(byte[] identityPublicKey)
    {
        ArgumentNullException.ThrowIfNull(identityPublicKey);
        if (identityPublicKey.Length != IdentityPublicKeySize) return false;
        lock (_gate)
        {
            using var crossProcessLock = AcquireCrossProcessLock();
            var store = Load();
            if (store.Keys.Any(k => CryptographicOperations.FixedTimeEquals(DecodeAndValidateKey(k), identityPublicKey)))
                return true;
            store.Keys.Add(Convert.ToBase64String(identityPublicKey));
            Save(store);
            return true;
        }
    }

    private IDisposable AcquireCrossProcessLock()
    {
        var mutex = new Mutex(false, _mutexName);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }
        if (!acquired)
        {
            mutex.Dispose();
            throw new IOException("Timed out waiting for exclusive access to the trusted-controller store.");
        }
        return new MutexLease(mutex);
    }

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

    private ControllerTrustStore Load()
    {
        if (!File.Exists(_path))
            return new ControllerTrustStore();

        byte[] file = File.ReadAllBytes(_path);
        byte[]? plaintext = null;
        try
        {
            if (file.Length <= Header.Length || !file.AsSpan(0, Header.Length).SequenceEqual(Header))
                throw new InvalidDataException("Trusted-controller store has an invalid or unsupported header.");

            plaintext = Unprotect(file.AsSpan(Header.Length).ToArray());
            var parsed = JsonSerializer.Deserialize<ControllerTrustStore>(plaintext)
                ?? throw new InvalidDataException("Trusted-controller store is empty.");
            if (parsed.Version != FormatVersion || parsed.Keys is null)
                throw new InvalidDataException("Trusted-controller store version is unsupported.");
            foreach (var key in parsed.Keys)
                DecodeAndValidateKey(key);
            return parsed;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        {
            throw new InvalidDataException("Trusted-controller store could not be loaded safely.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(file);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private void Save(ControllerTrustStore store)
    {
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(store);
        byte[] encrypted = Protect(plaintext);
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

    private static byte[] DecodeAndValidateKey(string encoded)
    {
        byte[] bytes = Convert.FromBase64String(encoded);
        if (bytes.Length != IdentityPublicKeySize)
            throw new InvalidDataException("Trusted-controller identity key has an invalid length.");
        return bytes;
    }

    private sealed class ControllerTrustStore
    {
        public int Version { get; init; } = FormatVersion;
        public List<string> Keys { get; init; } = new();
    }
}
