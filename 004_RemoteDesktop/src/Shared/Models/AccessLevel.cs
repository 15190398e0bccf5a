namespace RemoteDesktop.Shared.Models;

/// <summary>
/// What the admin may do once the customer grants access.
/// </summary>
public enum AccessLevel
{
    /// <summary>Viewing only.</summary>
    ViewOnly,
    /// <summary>Full control of the mouse and keyboard.</summary>
    FullControl,
    /// <summary>A text conversation only — no screen and no control of anything.</summary>
    ChatOnly,
    /// <summary>No session, so no access.</summary>
    None
}
