/*
 * Wraps an Ed25519 signing key pair from libsodium's PublicKeyAuth. An instance is either
 * generated fresh or rebuilt from stored key bytes, and it then signs messages. The static Verify
 * and Fingerprint methods need no instance. Dispose zeroes the private key array, and
 * ExportPrivateKey and Sign throw after that.
 */
using System.Globalization;
using System.Text;
using Sodium;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Ed25519 persistent identity for one remote-desktop device.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly KeyPair _signingKeyPair;
    private bool _disposed;

    /// <summary>
    /// A clone is returned so callers cannot alter the stored key; this getter does not check for
    /// disposal.
    /// </summary>
    public byte[] PublicKey => (byte[])_signingKeyPair.PublicKey.Clone();

    private DeviceIdentity(KeyPair keyPair)
    {
        _signingKeyPair = keyPair;
    }

    public static DeviceIdentity Generate()
    {
        return new DeviceIdentity(PublicKeyAuth.GenerateKeyPair());
    }

    /// <summary>
    /// The inputs are cloned, so the caller may clear its own arrays afterwards without affecting
    /// this identity.
    /// </summary>
    public static DeviceIdentity FromKeyPair(byte[] publicKey, byte[] privateKey)
    {
        if (publicKey is null) throw new ArgumentNullException(nameof(publicKey));
        if (privateKey is null) throw new ArgumentNullException(nameof(privateKey));
        if (publicKey.Length != 32) throw new ArgumentException("Ed25519 public key must be 32 bytes", nameof(publicKey));
        if (privateKey.Length != 64) throw new ArgumentException("Ed25519 private key must be 64 bytes", nameof(privateKey));

        return new DeviceIdentity(new KeyPair((byte[])publicKey.Clone(), (byte[])privateKey.Clone()));
    }

    /// <summary>Exports the 64-byte Ed25519 private key for secure storage.</summary>
    public byte[] ExportPrivateKey()
    {
        ThrowIfDisposed();
        return (byte[])_signingKeyPair.PrivateKey.Clone();
    }

    public byte[] Sign(byte[] message)
    {
        ThrowIfDisposed();
        if (message is null) throw new ArgumentNullException(nameof(message));
        return PublicKeyAuth.SignDetached(message, _signingKeyPair.PrivateKey);
    }

    /// <summary>
    /// Null input, wrong lengths and any library exception all yield false instead of throwing.
    /// </summary>
    public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
    {
        if (signature is null || message is null || publicKey is null)
            return false;
        if (signature.Length != 64 || publicKey.Length != 32)
            return false;

        try
        {
            return PublicKeyAuth.VerifyDetached(signature, message, publicKey);
        }
        catch
        {
            return false;
        }
    }

    public static string Fingerprint(byte[] publicKey, int displayBytes = 8)
    {
        if (publicKey is null) throw new ArgumentNullException(nameof(publicKey));
        if (displayBytes is < 4 or > 16) throw new ArgumentOutOfRangeException(nameof(displayBytes));

        // The key is hashed to 16 bytes with libsodium's generic hash, and only the first
        // displayBytes bytes are shown.
        var hash = GenericHash.Hash(publicKey, (byte[]?)null, 16);
        var sb = new StringBuilder(displayBytes * 2 + displayBytes / 2);
        for (int i = 0; i < displayBytes; i++)
        {
            // A space goes before every second byte, so 8 bytes print as "XXXX XXXX XXXX XXXX" in
            // 19 characters.
            if (i > 0 && i % 2 == 0) sb.Append(' ');
            sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(DeviceIdentity));
    }

    public void Dispose()
    {
        // A repeated Dispose call does nothing.
        if (_disposed) return;
        _disposed = true;
        if (_signingKeyPair?.PrivateKey is not null)
            Array.Clear(_signingKeyPair.PrivateKey, 0, _signingKeyPair.PrivateKey.Length);
        GC.SuppressFinalize(this);
    }
}
