namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Reason an agent registration was refused
/// </summary>
public enum AgentRegistrationErrorCode
{
    None = 0,
    InvalidRequest = 1,
    IncompatibleVersion = 2,
    IdentityCollision = 3,
    MissingCredential = 4,
    InvalidCredential = 5,
    LockedOut = 6,
    PersistenceFailure = 7,
    ServerUnavailable = 8
}
