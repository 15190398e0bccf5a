namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Parameters passed to the peer-verification gate after the key exchange
/// has produced the shared secret, the handshake transcript hash, and the
/// short-authentication-string used for manual out-of-band verification.
/// </summary>
/// <param name="SessionId">Unique ID for the pairing session.</param>
/// <param name="Fingerprint">sha256 hex of the raw pubkey — the trust store's dedup key.</param>
/// <param name="Sas">
/// 7-digit Short Authentication String derived from the transcript via
/// <c>HandshakeTranscript.DeriveSas</c>; empty/null when unavailable.
/// </param>
/// <param name="IsInitiator">True when this side created the encrypted session.</param>
/// <param name="IdentityPublicKey">The peer's identity public key bytes.</param>
public sealed record PeerVerificationRequest(
    string SessionId,
    string Fingerprint,
    string Sas,
    bool IsInitiator,
    byte[] IdentityPublicKey);
