namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Roles of users
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Ordered by privilege, so numeric comparisons between roles depend on this order.
    /// </summary>
    User = 0,
    Operator = 1,
    Admin = 2
}
