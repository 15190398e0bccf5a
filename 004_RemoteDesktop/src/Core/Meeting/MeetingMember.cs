/*
 * Holds one meeting member's slot, name, version, granted permissions and live camera, microphone,
 * screen-share and raised-hand state. It can also check whether its permissions include a given
 * right.
 */
namespace RemoteDesktop.Core.Meeting;

public sealed class MeetingMember
{
    public int Slot { get; init; }

    public string Name { get; set; } = string.Empty;

    /// What this member may do here.
    public MeetingPermission Permissions { get; set; } = MeetingPermission.All;

    /// <summary>
    /// True only when every bit of the asked permission is set, so asking about a combination needs
    /// all of its parts.
    /// </summary>
    public bool Can(MeetingPermission permission) => (Permissions & permission) == permission;

    /// The application version this member is running.
    public string Version { get; set; } = string.Empty;

    public bool Camera { get; set; }

    public bool Microphone { get; set; }

    public bool Screen { get; set; }

    /// When this member began its screen share, as UTC ticks; 0 while it is not sharing.
    public long ScreenStarted { get; set; }

    /// Whether this member is raising its hand.
    public bool Hand { get; set; }
}
