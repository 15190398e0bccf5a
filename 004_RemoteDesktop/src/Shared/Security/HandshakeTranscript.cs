using System.Globalization;
using System.Text;
using Sodium;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Deterministic transcript hash + SAS (Short Authentication String) derivation
/// for the v2 key-exchange protocol.
///
/// The transcript binds together everything both peers must agree on:
///
///   1. Domain separator (constant string "QUATELOR-KX-v2-transcript")
///   2. Session ID (defends against cross-session replay)
///   3. Initiator's pubkey (the side that sent the first message)
///   4. Responder's pubkey (the side that replied)
///   5. Initiator's nonce
///   6. Responder's nonce
///
/// Length-prefixed encoding (lp(field) = u32_le(len) || bytes) removes ambiguity
/// between concatenation boundaries.
///
/// The SAS is the first 8 bytes of the BLAKE2b-256 transcript hash, read as a
/// big-endian integer modulo 10^digits and zero-padded. 7 digits give about
/// 23 bits of entropy.
///
/// The transcript hash itself can be signed by long-term identity keys
/// (see <see cref="BuildSignaturePreimage"/>) so a MITM at the key-exchange
/// layer cannot substitute its own pubkeys without invalidating the
/// signatures.
/// </summary>
public static class HandshakeTranscript
{
    /// <summary>
    /// Canonical domain separator. Both peers must use it byte-for-byte.
    /// </summary>
    public const string DomainSeparator = "QUATELOR-KX-v2-transcript";

    /// <summary>
    /// Output length in bytes (BLAKE2b-256).
    /// </summary>
    public const int TranscriptHashLength = 32;

    /// <summary>
    /// Default number of digits in the SAS. Centralised so changing it here
    /// keeps both ends in sync.
    /// </summary>
    public const int DefaultSasDigits = 7;

    /// <summary>
    /// Compute the BLAKE2b-256 transcript hash that BOTH peers must arrive at
    /// independently for the SAS (and the signatures over it) to verify.
    ///
    /// Order matters — both peers must use the same field order.
    /// </summary>
    public static byte[] Compute(
        string sessionId,
        byte[] initiatorPublicKey,
        byte[] responderPublicKey,
        byte[] initiatorNonce,
        byte[] responderNonce)
    {
        if (sessionId == null) throw new ArgumentNullException(nameof(sessionId));
        if (initiatorPublicKey == null) throw new ArgumentNullException(nameof(initiatorPublicKey));
        if (responderPublicKey == null) throw new ArgumentNullException(nameof(responderPublicKey));
        if (initiatorNonce == null) throw new ArgumentNullException(nameof(initiatorNonce));
        if (responderNonce == null) throw new ArgumentNullException(nameof(responderNonce));

        var ms = new MemoryStream();
        AppendField(ms, Encoding.UTF8.GetBytes(DomainSeparator));
        AppendField(ms, Encoding.UTF8.GetBytes(sessionId));
        AppendField(ms, initiatorPublicKey);
        AppendField(ms, responderPublicKey);
        AppendField(ms, initiatorNonce);
        AppendField(ms, responderNonce);

        return GenericHash.Hash(ms.ToArray(), null, TranscriptHashLength);
    }

    /// <summary>
    /// Convert a transcript hash to a human-readable SAS.
    ///
    /// Uses the first 8 bytes of the hash as a big-endian uint64 modulo
    /// 10^digits, then zero-padded to digits.
    /// </summary>
    public static string DeriveSas(byte[] transcriptHash, int digits = DefaultSasDigits)
    {
        if (transcriptHash == null) throw new ArgumentNullException(nameof(transcriptHash));
        if (transcriptHash.Length < 8)
            throw new ArgumentException("Transcript hash too short to derive SAS", nameof(transcriptHash));
        if (digits < 1 || digits > 18)
            throw new ArgumentOutOfRangeException(nameof(digits), "SAS digits must be 1..18");

        // Big-endian uint64 of the first 8 bytes, then mod 10^digits.
        ulong acc = 0;
        for (int i = 0; i < 8; i++)
        {
            acc = (acc << 8) | transcriptHash[i];
        }

        ulong mod = 1;
        for (int i = 0; i < digits; i++) mod *= 10;

        ulong sas = acc % mod;
        return sas.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }

    // Domain separator for the signature payload. SEPARATE from the
    // transcript domain so a signature is unambiguously scoped to
    // "signing the transcript hash".
    public const string SignatureDomain = "QUATELOR-KX-v2-signature";

    // Roles encoded into the signature preimage. Initiator is the peer
    // that sent the first key-exchange request (has nonce1); responder is
    // the peer that sent the KeyExchangeResponse (has nonce2). The role
    // string is part of what's signed so a signature cannot be reflected
    // back as if it came from the other role.
    public const string RoleInitiator = "initiator";
    public const string RoleResponder = "responder";

    /// <summary>
    /// Build the bytes that peers sign with their long-term identity private key.
    ///
    /// Layout: lp("QUATELOR-KX-v2-signature") || lp(role) || lp(transcriptHash)
    /// where lp(field) = u32_le(len(field)) || field.
    /// </summary>
    public static byte[] BuildSignaturePreimage(string role, byte[] transcriptHash)
    {
        if (role == null) throw new ArgumentNullException(nameof(role));
        if (transcriptHash == null) throw new ArgumentNullException(nameof(transcriptHash));
        if (role != RoleInitiator && role != RoleResponder)
            throw new ArgumentException($"Unknown role '{role}'", nameof(role));

        var ms = new MemoryStream();
        AppendField(ms, Encoding.UTF8.GetBytes(SignatureDomain));
        AppendField(ms, Encoding.UTF8.GetBytes(role));
        AppendField(ms, transcriptHash);
        return ms.ToArray();
    }

    /// <summary>
    /// Convenience wrapper that runs <see cref="Compute"/> and then <see cref="DeriveSas"/>.
    /// </summary>
    public static string ComputeSas(
        string sessionId,
        byte[] initiatorPublicKey,
        byte[] responderPublicKey,
        byte[] initiatorNonce,
        byte[] responderNonce,
        int digits = DefaultSasDigits)
    {
        return DeriveSas(Compute(sessionId, initiatorPublicKey, responderPublicKey,
            initiatorNonce, responderNonce), digits);
    }

    private static void AppendField(MemoryStream stream, byte[] field)
    {
        // u32 little-endian length prefix, so field boundaries are unambiguous.
        Span<byte> lenBytes = stackalloc byte[4];
        uint len = (uint)field.Length;
        lenBytes[0] = (byte)(len & 0xff);
        lenBytes[1] = (byte)((len >> 8) & 0xff);
        lenBytes[2] = (byte)((len >> 16) & 0xff);
        lenBytes[3] = (byte)((len >> 24) & 0xff);
        stream.Write(lenBytes);
        stream.Write(field, 0, field.Length);
    }
}
