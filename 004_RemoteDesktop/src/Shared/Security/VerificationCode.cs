using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// The SAS (short authentication string). Both sides derive the same 6 digits from the two
/// identity fingerprints, independent of their order, and compare them.
/// </summary>
public static class VerificationCode
{
    public static string Compute(string fingerprintA, string fingerprintB)
    {
        var a = Normalize(fingerprintA);
        var b = Normalize(fingerprintB);
        // Canonical order (argument order isn't trusted).
        var pair = string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Belleza-SAS-v1|" + pair));
        // First four hash bytes, big-endian, modulo one million; D6 keeps leading zeros, so 42
        // becomes "000 042".
        var n = BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000;
        var num = n.ToString("D6");
        return num[..3] + " " + num[3..];
    }

    private static string Normalize(string fp) => fp.Trim().ToUpperInvariant();
}
