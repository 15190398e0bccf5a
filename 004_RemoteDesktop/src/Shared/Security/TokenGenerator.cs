using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Shared.Security;

/// <summary>Cryptographically secure random tokens, base64url-encoded.</summary>
public static class TokenGenerator
{
    /// 32 random bytes.
    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string NewId() => Base64Url(RandomNumberGenerator.GetBytes(16));

    public static string NewNonce() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// SHA-256 of the token, so the hash can be stored instead of the token itself.
    public static byte[] Hash(string token) => SHA256.HashData(Encoding.UTF8.GetBytes(token));

    public static bool Matches(string token, byte[] expectedHash)
    {
        // Null or empty input returns false before hashing; the comparison takes the same time
        // wherever the bytes differ.
        if (token is null || expectedHash is null || expectedHash.Length == 0) return false;
        return CryptographicOperations.FixedTimeEquals(Hash(token), expectedHash);
    }

    /// <summary>
    /// 32 bytes encode to 44 base64 characters with one '=' pad, 43 after trimming; 16 bytes give
    /// 22.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
