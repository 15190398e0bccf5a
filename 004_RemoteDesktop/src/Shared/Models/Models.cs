namespace RemoteDesktop.Shared.Models;

public sealed record RelayRequestPayload(int Gen);
// Offer and answer are the same message shape. The receiving peer decides what
// to do with it depending on what it already has.
public sealed record SdpPayload(string Sdp, int Gen = 0);

public sealed record SessionResumePayload(bool NeedP2P);

public sealed record SessionResumedPayload(int Gen, bool Renegotiate, RelayInfo? Relay = null);

public sealed record IceCandidatePayload(string Candidate, string SdpMid, ushort SdpMLineIndex);

public sealed record SessionEndPayload(ErrorCode Reason);

public sealed record SessionEndedPayload(string SessionId, ErrorCode Reason);

public sealed record ErrorPayload(ErrorCode Code, string Message, string? RequestId = null);

/// <summary>Texts for the statuses, in the current language (<see cref="Localization.Loc"/>). Next to the enums so that a new status cannot be forgotten.</summary>
public static class StatusTexts
{
    /// <summary>What is written to the status line.</summary>
    public static string Text(this AdminStatus s) => Localization.Loc.T("status.admin." + s);

    /// <summary>
    /// The key is built from the member name, so renaming a ClientStatus member means renaming its
    /// key in every language list, or the key itself is shown.
    /// </summary>
    public static string Text(this ClientStatus s) => Localization.Loc.T("status.client." + s);
}

public static class AccessTexts
{
    /// <summary>
    /// Any level other than FullControl and ChatOnly, including values outside the enum, is
    /// labelled as view access.
    /// </summary>
    public static string Text(this AccessLevel a) => Localization.Loc.T(a switch
    {
        AccessLevel.FullControl => "access.full",
        AccessLevel.ChatOnly => "access.chat",
        _ => "access.view",
    });

    /// <summary>Whether the caller gets the screen in view</summary>
    public static bool SharesScreen(this AccessLevel a) => a != AccessLevel.ChatOnly;
}
