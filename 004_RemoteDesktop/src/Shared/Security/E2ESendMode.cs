namespace RemoteDesktop.Shared.Security;

/// <summary>
/// How the client should send an outbound message once E2E encryption has been
/// negotiated. This enum lets each call site declare its required policy
/// without re-implementing the encryption-fallback logic.
/// </summary>
public enum E2ESendMode
{
    /// <summary>
    /// Encrypt if the current session is in <see cref="EncryptionState.Established"/>,
    /// otherwise fall back to plaintext. Used for messages where blocking on
    /// handshake would be a worse user experience than dropping E2E protection
    /// (pre-handshake bootstrap rails like clipboard-settings exchange).
    /// </summary>
    Encrypted,

    /// <summary>
    /// Encrypt if <see cref="EncryptionState.Established"/>; otherwise drop the
    /// call. The caller is expected to buffer the message in their own queue and
    /// retry once <see cref="EncryptionState.Established"/> fires.
    /// Used for sensitive traffic that MUST NOT travel plaintext — input,
    /// audio, clipboard, file chunks.
    /// </summary>
    Hold,

    /// <summary>
    /// Always send raw, even after E2E is established. Reserved for legitimate
    /// plaintext traffic by design: heartbeat/keepalive ticks, key-exchange
    /// messages themselves during handshake, server-error notifications, and
    /// pre-handshake RPCs.
    /// </summary>
    Plaintext,
}
