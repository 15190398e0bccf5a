/*
 * Frame-gating verdict: deliver, request keyframe, plus two millisecond values defaulting to -1.
 */
namespace RemoteDesktop.Shared.Video
{
    public readonly record struct FrameGateDecision(
        bool Deliver,
        bool RequestKeyFrame,
        long RecoveredAfterMs = -1,
        long FailedOpenAfterMs = -1);
}
