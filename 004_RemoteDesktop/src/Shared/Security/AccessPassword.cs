using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Shared.Security;

public static class AccessPassword
{
    public const int Length = 9;
    public const int Group = 3;

    public const string Digits = "0123456789";

    /// <summary>
    /// Each of the nine digits is drawn independently and uniformly, giving 10^9 possible
    /// passwords.
    /// </summary>
    public static string New()
    {
        Span<char> s = stackalloc char[Length];
        for (var i = 0; i < Length; i++)
            s[i] = Digits[RandomNumberGenerator.GetInt32(Digits.Length)];
        return new string(s);
    }

    /// Same normalization as customer IDs: uppercase and separators stripped.
    public static string Normalize(string? input) => IdGenerator.Normalize(input);

    /// <summary>
    /// Expects normalized input, so the dashed display form fails the length check.
    /// </summary>
    public static bool IsValid(string? normalized) =>
        normalized is not null && normalized.Length == Length && normalized.All(char.IsAsciiDigit);

    /// Display form: 123-456-789. Anything not 9 characters long passes through as typed.
    public static string Format(string normalized) =>
        normalized.Length == Length
            ? $"{normalized[..Group]}-{normalized[Group..(2 * Group)]}-{normalized[(2 * Group)..]}"
            : normalized;

    /// Keypress formatting for the entry fields: keep only digits, cap at 9,
    /// insert dashes after every third. Returns the formatted text and the caret
    /// position it should land on.
    public static (string Text, int Caret) FormatTyping(string? input, int caret)
    {
        input ??= "";
        caret = Math.Clamp(caret, 0, input.Length);

        // The caret is tracked by digit count, not character index, so dashes or stray characters
        // before it don't move it: "12-34" with caret 5 gives 4.
        var wanted = input[..caret].Count(char.IsAsciiDigit);
        var digits = new string(input.Where(char.IsAsciiDigit).Take(Length).ToArray());
        // Digits past the ninth are dropped, so the caret can't land beyond the last one kept.
        wanted = Math.Min(wanted, digits.Length);

        var sb = new StringBuilder(Length + 2);
        var newCaret = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            if (i is Group or 2 * Group) sb.Append('-');
            sb.Append(digits[i]);
            if (i + 1 == wanted) newCaret = sb.Length;   // right after this digit
        }
        // The caret sits just before a separator we added: hop past it.
        if (newCaret < sb.Length && sb[newCaret] == '-') newCaret++;
        return (sb.ToString(), newCaret);
    }

    /// <summary>PBKDF2 rounds: each guess at the 10^9 passwords costs this many SHA-256 steps.</summary>
    public const int HashIterations = 600_000;

    /// Bound to the ID so the same password hashes differently for each device, and slow, so the
    /// digit space can't be tried through in minutes.
    public static byte[] Hash(string id, string normalized) =>
        Rfc2898DeriveBytes.Pbkdf2(normalized, Encoding.UTF8.GetBytes($"Belleza-PW-v1|{id}"), HashIterations,
            HashAlgorithmName.SHA256, SHA256.HashSizeInBytes);
}
