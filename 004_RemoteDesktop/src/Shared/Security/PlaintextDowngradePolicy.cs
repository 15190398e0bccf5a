namespace RemoteDesktop.Shared.Security;

/// <summary>
/// When the peer still accepts unauthenticated frames after secure handshake failure,
/// we refuse further plaintext once the session was established as encrypted.
/// </summary>
public static class PlaintextDowngradePolicy
{
    public static bool ShouldAcceptIncomingPlaintext(bool requireEncryption, bool sessionEverSecure)
    {
        // Required encryption refuses plaintext even before any secure session existed.
        if (requireEncryption)
            return false;
        // Once secure, plaintext stays refused for the session.
        return !sessionEverSecure;
    }
}
