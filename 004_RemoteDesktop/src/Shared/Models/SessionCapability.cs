namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Per-session capability flags granted by the agent at session negotiation.
/// The hub may further restrict what a viewer can do mid-session — this is the
/// authoritative ceiling for what the client may request.
/// </summary>
[Flags]
public enum SessionCapability
{
    /// <summary>
    /// Each capability is one bit so a grant is a bitwise OR, e.g. View | Control = 3; new flags
    /// must take an unused bit.
    /// </summary>
    None             = 0,
    View             = 1 << 0,
    Control          = 1 << 1,
    ClipboardRead    = 1 << 2,
    ClipboardWrite   = 1 << 3,
    TransferFiles    = 1 << 4,
    Audio            = 1 << 5,
    SecureAttention  = 1 << 6,
    /// <summary>
    /// The highest bit here is 1 &lt;&lt; 7, so every combination fits in 0..255.
    /// </summary>
    BlankScreen      = 1 << 7,
}

/// <summary>
/// What state the agent host is in. Viewers render this as a hint after the
/// stream freezes — if the host just locked / hit UAC / went to a
/// screensaver, the stream stops producing fresh frames.
///
/// Wire format is the integer value. New values go at the END of the enum so
/// older binaries keep the prior set's integer values. Older viewers that
/// don't know about a new value treat it as Normal.
/// </summary>
public enum SystemState
{
    /// <summary>
    /// Normal is 0, which is also the fallback for unknown values and the default of an unset
    /// field.
    /// </summary>
    Normal = 0,
    Locked = 1,
    SecureDesktop = 2,
    LoginScreen = 3,
    /// <summary>User has gone AFK and the screensaver is engaged. Distinct
    /// from Locked because the workstation is still mapped, just paused.</summary>
    ScreenSaver = 4,
    /// <summary>Platform notifications are inactive, and no trustworthy native
    /// shell/lock distinction is currently available.</summary>
    Unknown = 99,
}
