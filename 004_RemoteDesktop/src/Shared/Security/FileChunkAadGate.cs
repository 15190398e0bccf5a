namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Shared feature gate for calling the AAD-bound <see cref="EncryptionService.Encrypt(byte[], byte[])"/>
/// and <see cref="EncryptionService.Decrypt(byte[], byte[])"/> overloads for file-chunk traffic.
///
/// **Defaults OFF on purpose.** Both peers MUST agree on this gate; otherwise
/// the receiver's AAD reconstruction differs from the sender's and the
/// Poly1305 tag fails to verify on every chunk.
///
/// The gate lives in Shared/Security so both sides read the same definition.
/// </summary>
public static class FileChunkAadGate
{
    /// <summary>
    /// True when the AAD-binding path is enabled via env var
    /// <c>RD_USE_AUTH_FILE_CHUNKS</c> set to "true" (case-insensitive); any
    /// other value (or unset) keeps the legacy non-AAD path. Cached at first read.
    /// </summary>
    public static bool IsEnabled => _enabled.Value;

    private static readonly Lazy<bool> _enabled = new(() =>
        string.Equals(
            Environment.GetEnvironmentVariable("RD_USE_AUTH_FILE_CHUNKS"),
            "true",
            StringComparison.OrdinalIgnoreCase));
}
