namespace RemoteDesktop.Shared.Security;

/// <summary>
/// The downgrade gate applied when a P2P client request carries no
/// X-RD-Encryption header. The request may only be served WITHOUT
/// end-to-end encryption when encryption is not required; in a
/// required-encryption session a header-less client without a cipher
/// must be refused.
///
/// Pure, side-effect-free and platform-independent so the anti-downgrade
/// truth table is shared and unit-testable.
/// </summary>
public static class P2PEncryptionGate
{
    // hasCipher: a derived cipher exists for THIS exact session (the caller
    // resolves the session's own cipher and passes it in).
    // requireEncryption: the server's RequiresClientEncryption flag. Block
    // exactly when encryption is required and there is no cipher.
    public static bool ShouldBlock(bool requireEncryption, bool hasCipher)
        => requireEncryption && !hasCipher;
}
