namespace RemoteDesktop.Shared.Models;

public enum ErrorCode
{
    /// <summary>
    /// None is first, so a default ErrorCode means no error; append new codes so existing ones keep
    /// their numbers.
    /// </summary>
    None,
    InvalidIdFormat,
    IdNotFound,
    CustomerOffline,
    Declined,
    ConsentTimeout,
    CustomerEnded,
    AdminEnded,
    P2PFailed,
    ConnectionLost,
    ServerUnreachable,
    TokenExpired,
    TokenInvalid,
    DuplicateRequest,
    SessionAlreadyActive,
    RateLimited,
    Unauthorized,
    InvalidMessage,
    ReplayDetected,
    SessionExpired,
    PolicyViolation,
    RequestCancelled,
    ServerShutdown,
    WrongPassword,
    TooManyWrongPasswords,
    NameRequired,
    /// <summary>This build is past its date.</summary>
    Expired,
    /// <summary>The session gave way to a newer one.</summary>
    AnotherSessionStarted,
    /// <summary>The server has suspended this admin's service.</summary>
    ServiceSuspended
}
