namespace RemoteDesktop.Shared.Protocol;

/// <summary>Kind of file sent with chat.</summary>
public enum ChatFileKind
{
    /// <summary>An image.</summary>
    Image,
}

/// <summary>
/// These strings are the names messages travel under; a rename must be made on every side that
/// sends or reads it.
/// </summary>
public static class MessageTypes
{
    /// Protocol version.
    public const string ProtocolVersion = "1";

    public const string ServerHello       = "server.hello";
    public const string Ping              = "ping";
    public const string Pong              = "pong";
    public const string Error             = "error";

    public const string ClientRegister    = "client.register";
    public const string ClientRegistered  = "client.registered";
    public const string ClientSetPassword      = "client.setPassword";
    public const string ClientPasswordChanged  = "client.passwordChanged";

    public const string ConsentRequest    = "consent.request";
    public const string ConsentShown      = "consent.shown";
    public const string ConsentResponse   = "consent.response";
    public const string ConsentCancelled  = "consent.cancelled";

    public const string AdminHello        = "admin.hello";
    public const string AdminReady        = "admin.ready";
    /// <summary>
    /// Both carry the admin. prefix even though their constant names drop it.
    /// </summary>
    public const string ConnectRequest    = "admin.connectRequest";
    public const string CancelRequest     = "admin.cancelRequest";

    public const string RequestSent          = "request.sent";
    public const string RequestAwaitingConsent = "request.awaitingConsent";
    public const string RequestDeclined      = "request.declined";
    public const string SessionStarted       = "session.started";

    public const string SignalOffer       = "signal.offer";
    public const string SignalAnswer      = "signal.answer";
    public const string SignalCandidate   = "signal.candidate";

    /// <summary>
    /// SessionEnd and SessionEnded differ only by a suffix; keep them apart when matching.
    /// </summary>
    public const string SessionConnected  = "session.connected";
    public const string SessionEnd        = "session.end";
    public const string SessionEnded      = "session.ended";

    /// <summary>A party's request to resume a session it dropped.</summary>
    public const string SessionResume     = "session.resume";

    /// <summary>The answer to a resumption.</summary>
    public const string SessionResumed    = "session.resumed";

    /// <summary>
    /// A datagram for the peer, forwarded through the server.
    /// </summary>
    public const string SessionRelay      = "session.relay";
}
