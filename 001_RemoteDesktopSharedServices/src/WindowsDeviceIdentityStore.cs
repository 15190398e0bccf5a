/*
 * Loads or creates a device keypair, stored as a fixed header followed by a DPAPI-encrypted JSON
 * record holding base64 public and private keys. The constructor fixes the path and DPAPI scope,
 * creates the directory and, for the default service path, restricts its ACL. LoadOrCreate reads
 * an existing file or writes a new keypair through a flushed temporary file and a non-overwriting
 * move, then reads back whatever is on disk. LoadExisting checks the header, decrypts, parses and
 * proves the keys belong together by signing a random challenge, zeroing its buffers on every
 * exit.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Shared.Services;

/// <summary>
/// Windows DPAPI-backed device identity store. An agent running as SYSTEM persists under its
/// LocalMachine protection scope, independently of viewer credentials. An elevated interactive
/// session may explicitly select ProgramData so the approved viewer and service share one sender
/// identity on the same machine. A standard interactive viewer keeps its identity under its own
/// CurrentUser profile.
/// </summary>
public sealed class WindowsDeviceIdentityStore : IDeviceIdentityStore
{
    /// <summary>
    /// Written into the JSON record; LoadExisting rejects any other value.
    /// </summary>
    private const int FormatVersion = 1;
    private const string IdentityFileName = "device_identity.v1.dat";
    /// <summary>
    /// Compared byte for byte on load; a file no longer than this is rejected.
    /// </summary>
    private static readonly byte[] Header = "QUATELOR-DEVICE-IDENTITY-V1\n"u8.ToArray();
    /// <summary>
    /// Used by both Protect and Unprotect; a mismatch makes decryption fail with
    /// CryptographicException, reported as InvalidDataException.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("QUATELOR.RemoteDesktop.DeviceIdentity.v1");

    private readonly string _path;
    private readonly DataProtectionScope _scope;
    /// <summary>
    /// Serializes LoadOrCreate only within this instance; other instances on the same path are
    /// handled by the non-overwriting move.
    /// </summary>
    private readonly object _gate = new();

    public WindowsDeviceIdentityStore(bool serviceOwned, string? customPath = null)
    {
        _scope = serviceOwned ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            // A custom path is not ACL-restricted, since RestrictToPrivilegedAccounts runs only
            // for the default service path.
            _path = Path.GetFullPath(customPath);
        }
        else
        {
            var root = Environment.GetFolderPath(serviceOwned
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData);
            _path = Path.Combine(root, "QUATELOR", "RemoteDesktop", "State", IdentityFileName);
        }

        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Identity path must have a parent directory.", nameof(customPath));
        Directory.CreateDirectory(directory);
        if (serviceOwned && string.IsNullOrWhiteSpace(customPath))
            RestrictToPrivilegedAccounts(directory);
    }

    private static void RestrictToPrivilegedAccounts(string directory)
    {
        var security = new DirectorySecurity();
        // Disables inheritance and drops inherited rules, so only LocalSystem and Administrators
        // keep access, with FullControl inherited by files and subfolders. The ACL is reapplied on
        // every construction.
        security.SetAccessRuleProtection(true, false);
        foreach (var sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sidType, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        new DirectoryInfo(directory).SetAccessControl(security);
    }

    public DeviceIdentity LoadOrCreate()
    {
        lock (_gate)
        {
            // An existing file is never regenerated; load failures propagate to the caller.
            if (File.Exists(_path))
                return LoadExisting();

            // The generated object is disposed; the caller receives a fresh identity loaded from
            // disk.
            using var generated = DeviceIdentity.Generate();
            byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(new PersistedIdentity
            {
                Version = FormatVersion,
                PublicKey = Convert.ToBase64String(generated.PublicKey),
                PrivateKey = Convert.ToBase64String(generated.ExportPrivateKey())
            });
            byte[] encrypted = ProtectedData.Protect(plaintext, OptionalEntropy, _scope);
            byte[] file = new byte[Header.Length + encrypted.Length];
            Header.CopyTo(file, 0);
            encrypted.CopyTo(file, Header.Length);

            // A unique name beside the target keeps the move on one volume, and CreateNew fails
            // instead of reusing a leftover file.
            string temp = $"{_path}.tmp.{Guid.NewGuid():N}";
            try
            {
                // WriteThrough and Flush(true) push the bytes to disk before the rename, so a
                // crash never leaves a partial identity file.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(file);
                    stream.Flush(true);
                }
                try
                {
                    // overwrite false keeps a file that another process wrote first; an
                    // IOException with no target present still propagates.
                    File.Move(temp, _path, overwrite: false);
                }
                catch (IOException) when (File.Exists(_path))
                {
                    // Another immutable service instance completed first. Use the winner rather
                    // than replacing its identity and creating a new persistent agent ID.
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(encrypted);
                CryptographicOperations.ZeroMemory(file);
                // After a lost race this deletes the unused copy; after a successful move there is
                // nothing to delete.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { /* best-effort cleanup only */ }
            }

            // Reloading makes winners and losers of a race return the same on-disk identity,
            // checked the same way.
            return LoadExisting();
        }
    }

    private DeviceIdentity LoadExisting()
    {
        byte[] file = File.ReadAllBytes(_path);
        byte[]? plaintext = null;
        byte[]? privateKey = null;
        try
        {
            if (file.Length <= Header.Length || !file.AsSpan(0, Header.Length).SequenceEqual(Header))
                throw new InvalidDataException("Device identity has an invalid or unsupported header.");

            Span<byte> encrypted = file.AsSpan(Header.Length);
            // Any scope or entropy mismatch surfaces here as CryptographicException.
            plaintext = ProtectedData.Unprotect(encrypted.ToArray(), OptionalEntropy, _scope);
            var payload = JsonSerializer.Deserialize<PersistedIdentity>(plaintext)
                ?? throw new InvalidDataException("Device identity payload is empty.");
            if (payload.Version != FormatVersion ||
                string.IsNullOrWhiteSpace(payload.PublicKey) ||
                string.IsNullOrWhiteSpace(payload.PrivateKey))
                throw new InvalidDataException("Device identity payload is incomplete or unsupported.");

            byte[] publicKey = Convert.FromBase64String(payload.PublicKey);
            privateKey = Convert.FromBase64String(payload.PrivateKey);
            DeviceIdentity identity = DeviceIdentity.FromKeyPair(publicKey, privateKey);

            // Verify the keypair material before exposing the DPAPI-protected identity.
            byte[] challenge = RandomNumberGenerator.GetBytes(32);
            try
            {
                // Signs a random 32-byte challenge and checks it against the stored public key; on
                // mismatch the identity is disposed before throwing.
                if (!DeviceIdentity.Verify(identity.Sign(challenge), challenge, publicKey))
                {
                    identity.Dispose();
                    throw new InvalidDataException("Device identity keypair does not match.");
                }
            }
            finally { CryptographicOperations.ZeroMemory(challenge); }
            return identity;
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("Device identity could not be loaded safely.", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Device identity could not be loaded safely.", ex);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Device identity could not be loaded safely.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(file);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (privateKey is not null) CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>
    /// JSON shape of the decrypted record; empty defaults let the blank-key check catch missing
    /// fields.
    /// </summary>
    private sealed class PersistedIdentity
    {
        public int Version { get; init; }
        public string PublicKey { get; init; } = string.Empty;
        public string PrivateKey { get; init; } = string.Empty;
    }
}
