using Sodium;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Service for managing end-to-end encryption using libsodium
/// </summary>
public class EncryptionService : IDisposable
{
    private readonly object _stateLock = new object();
    private KeyPair _keyPair = null!;
    private byte[]? _sharedSecret;
    private byte[]? _remotePublicKey;
    private bool _isInitialized;
    private bool _disposed = false;

    /// <summary>
    /// Get the local public key
    /// </summary>
    public byte[] PublicKey => _keyPair?.PublicKey ?? Array.Empty<byte>();

    /// <summary>
    /// Check if encryption has been established
    /// </summary>
    public bool IsEncryptionEstablished => _sharedSecret != null;

    /// <summary>
    /// Get the remote public key (null if not established).
    /// </summary>
    public byte[]? RemotePublicKey => _remotePublicKey;

    /// <summary>
    /// Initialize key pair generation
    /// </summary>
    public void Initialize()
    {
        lock (_stateLock)
        {
            if (_isInitialized)
            {
                return;
            }
            _keyPair = PublicKeyBox.GenerateKeyPair();
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Complete key exchange with remote public key
    /// </summary>
    public bool CompleteKeyExchange(byte[] remotePublicKey)
    {
        lock (_stateLock)
        {
            if (!_isInitialized || _keyPair == null)
            {
                throw new InvalidOperationException("EncryptionService not initialized");
            }

            if (remotePublicKey == null || remotePublicKey.Length != 32)
            {
                throw new ArgumentException("Invalid remote public key (must be 32 bytes)", nameof(remotePublicKey));
            }

            try
            {
                _remotePublicKey = remotePublicKey;

                // Compute shared secret using ECDH (Curve25519)
                _sharedSecret = ScalarMult.Mult(_keyPair.PrivateKey, remotePublicKey);

                // Reject a weak (all-zero) shared secret from a small-order public key
                if (IsAllZero(_sharedSecret))
                {
                    Array.Clear(_sharedSecret, 0, _sharedSecret.Length);
                    _sharedSecret = null;
                    _remotePublicKey = null;
                    return false;
                }

                // Derive a stronger shared key using BLAKE2b
                var context = System.Text.Encoding.UTF8.GetBytes("QUATELOR-RemoteDesktop-E2E-v1");
                var combined = new byte[_sharedSecret.Length + context.Length];
                Buffer.BlockCopy(_sharedSecret, 0, combined, 0, _sharedSecret.Length);
                Buffer.BlockCopy(context, 0, combined, _sharedSecret.Length, context.Length);

                _sharedSecret = GenericHash.Hash(combined, null, 32);

                return true;
            }
            catch (Exception)
            {
                _sharedSecret = null;
                _remotePublicKey = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Encrypt data using XChaCha20-Poly1305 (AEAD with large nonce).
    /// XChaCha20's 24-byte nonce makes random-nonce reuse statistically negligible.
    /// </summary>
    public byte[] Encrypt(byte[] plaintext)
    {
        byte[] sharedSecret;
        lock (_stateLock)
        {
            if (_sharedSecret == null)
            {
                throw new InvalidOperationException("Encryption not established - complete key exchange first");
            }
            sharedSecret = (byte[])_sharedSecret.Clone();
        }

        // XChaCha20-Poly1305 AEAD — encrypt with the secret key,
        // prefixing the 24-byte nonce so the decryptor can reconstruct it.
        var nonce = SecretAeadXChaCha20Poly1305.GenerateNonce();
        var encrypted = SecretAeadXChaCha20Poly1305.Encrypt(
            plaintext, nonce, sharedSecret, null);

        // Result: [Nonce (24 bytes)][Encrypted Data + MAC]
        var result = new byte[nonce.Length + encrypted.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
        Buffer.BlockCopy(encrypted, 0, result, nonce.Length, encrypted.Length);

        return result;
    }

    /// <summary>
    /// Encrypt data with Additional Authenticated Data (AEAD).
    ///
    /// <paramref name="additionalData"/> is bound into the Poly1305 tag — any
    /// change to AAD post-encrypt invalidates the tag — but is NOT encrypted.
    ///
    /// Receiver MUST call <see cref="Decrypt(byte[], byte[])"/> with the same
    /// AAD bytes.
    /// </summary>
    public byte[] Encrypt(byte[] plaintext, byte[]? additionalData)
    {
        byte[] sharedSecret;
        lock (_stateLock)
        {
            if (_sharedSecret == null)
            {
                throw new InvalidOperationException("Encryption not established - complete key exchange first");
            }
            sharedSecret = (byte[])_sharedSecret.Clone();
        }

        var nonce = SecretAeadXChaCha20Poly1305.GenerateNonce();
        var encrypted = SecretAeadXChaCha20Poly1305.Encrypt(
            plaintext, nonce, sharedSecret, additionalData);

        var result = new byte[nonce.Length + encrypted.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
        Buffer.BlockCopy(encrypted, 0, result, nonce.Length, encrypted.Length);

        return result;
    }

    /// <summary>
    /// Decrypt data encrypted with XChaCha20-Poly1305.
    /// </summary>
    /// <exception cref="SodiumLibraryException">Thrown when MAC verification fails (tampered/corrupted data)</exception>
    public byte[] Decrypt(byte[] encryptedData)
    {
        byte[] sharedSecret;
        lock (_stateLock)
        {
            if (_sharedSecret == null)
            {
                throw new InvalidOperationException("Encryption not established - complete key exchange first");
            }
            sharedSecret = (byte[])_sharedSecret.Clone();
        }

        if (encryptedData.Length < 40) // Minimum: 24 (nonce) + 16 (Poly1305 MAC) + 0 data
        {
            throw new ArgumentException("Invalid encrypted data (too short)");
        }

        // Extract nonce (first 24 bytes for XChaCha20)
        var nonce = new byte[24];
        var encrypted = new byte[encryptedData.Length - 24];
        Buffer.BlockCopy(encryptedData, 0, nonce, 0, 24);
        Buffer.BlockCopy(encryptedData, 24, encrypted, 0, encrypted.Length);

        return SecretAeadXChaCha20Poly1305.Decrypt(encrypted, nonce, sharedSecret, null);
    }

    /// <summary>
    /// Variant of <see cref="Decrypt(byte[])"/> that verifies AAD against the
    /// payload's Poly1305 tag. Pair with <see cref="Encrypt(byte[],byte[])"/>
    /// on the wire.
    /// </summary>
    public byte[] Decrypt(byte[] encryptedData, byte[]? additionalData)
    {
        byte[] sharedSecret;
        lock (_stateLock)
        {
            if (_sharedSecret == null)
            {
                throw new InvalidOperationException("Encryption not established - complete key exchange first");
            }
            sharedSecret = (byte[])_sharedSecret.Clone();
        }

        if (encryptedData.Length < 40)
        {
            throw new ArgumentException("Invalid encrypted data (too short)");
        }

        var nonce = new byte[24];
        var encrypted = new byte[encryptedData.Length - 24];
        Buffer.BlockCopy(encryptedData, 0, nonce, 0, 24);
        Buffer.BlockCopy(encryptedData, 24, encrypted, 0, encrypted.Length);

        return SecretAeadXChaCha20Poly1305.Decrypt(encrypted, nonce, sharedSecret, additionalData);
    }

    /// <summary>
    /// Decrypt data and return false instead of throwing on auth failure.
    /// </summary>
    public bool TryDecrypt(byte[] encryptedData, out byte[]? plaintext)
    {
        plaintext = null;
        try
        {
            plaintext = Decrypt(encryptedData);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Constant-time check that all bytes in the array are zero.
    /// This avoids early-exit timing side-channels that could leak key material.
    /// </summary>
    private static bool IsAllZero(byte[] data)
    {
        int acc = 0;
        for (int i = 0; i < data.Length; i++)
        {
            acc |= data[i];
        }
        return acc == 0;
    }

    /// <summary>
    /// Reset encryption state
    /// </summary>
    public void Reset()
    {
        lock (_stateLock)
        {
            // Zero out sensitive key material before releasing references
            if (_sharedSecret != null)
            {
                Array.Clear(_sharedSecret, 0, _sharedSecret.Length);
                _sharedSecret = null;
            }
            _remotePublicKey = null;
            if (_keyPair != null)
            {
                if (_keyPair.PrivateKey != null)
                {
                    Array.Clear(_keyPair.PrivateKey, 0, _keyPair.PrivateKey.Length);
                }
                _keyPair = null;
            }
            _isInitialized = false;
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        Reset();
        // Zero out the private key on dispose
        if (_keyPair != null)
        {
            if (_keyPair.PrivateKey != null)
            {
                Array.Clear(_keyPair.PrivateKey, 0, _keyPair.PrivateKey.Length);
            }
            _keyPair = null;
        }
        _isInitialized = false;
        GC.SuppressFinalize(this);
    }
}
