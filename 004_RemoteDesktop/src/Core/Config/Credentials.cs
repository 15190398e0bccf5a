/*
 * Generates session IDs and passwords with the cryptographic RandomNumberGenerator, and formats
 * and checks session IDs.
 */
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Config;

public static partial class Credentials
{
    /// <summary>
    /// 32 characters, without l, o, 0 or 1.
    /// </summary>
    const string PasswordAlphabet = "abcdefghijkmnpqrstuvwxyz23456789";

    public static string NewSessionId()
    {
        Span<char> chars = stackalloc char[9];
        // The first digit is 1 to 9, so an ID never starts with 0, and nine digits give
        // 900,000,000 possible IDs.
        chars[0] = (char)('1' + RandomNumberGenerator.GetInt32(9));
        for (var i = 1; i < chars.Length; i++)
        {
            chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }
        return new string(chars);
    }

    public static string NewPassword(int length = 6)
    {
        // The length is clamped to 4..64, so 2 becomes 4 and 100 becomes 64, which also bounds the
        // stack allocation. The default of 6 gives 32^6, about 1.07 billion passwords.
        Span<char> chars = stackalloc char[Math.Clamp(length, 4, 64)];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = PasswordAlphabet[RandomNumberGenerator.GetInt32(PasswordAlphabet.Length)];
        }
        return new string(chars);
    }

    public static string FormatSessionId(string sessionId)
    {
        var n = Normalize(sessionId);
        // Example: 123456789 becomes 123 456 789. A value of any other length comes back
        // normalized but ungrouped.
        return n.Length != 9 ? n : $"{n[..3]} {n.Substring(3, 3)} {n[6..]}";
    }

    public static bool IsValidSessionId(string value)
    {
        return Normalize(value).Length == 9;
    }
}
