using System.Security.Cryptography;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// The 6-character customer ID. Non-ambiguous alphabet (no 0/O/1/I) so it can be
/// read aloud or typed reliably.
/// </summary>
public static class IdGenerator
{
    /// <summary>
    /// 32 symbols, so six positions give 32^6 = 1,073,741,824 IDs.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    public const int Length = 6;

    public static string NewCustomerId()
    {
        var chars = new char[Length];
        for (var i = 0; i < Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    /// <summary>User input normalization: uppercase, strips spaces and the optional dash.</summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        // Only cleans up the input; characters outside the alphabet survive here and are rejected
        // by IsValid.
        return new string(input.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
    }

    public static bool IsValid(string? id)
    {
        if (id is null || id.Length != Length) return false;
        // The comparison is case-sensitive, so lowercase input fails unless normalized first.
        foreach (var c in id)
            if (Alphabet.IndexOf(c) < 0) return false;
        return true;
    }
}
