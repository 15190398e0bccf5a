/*
 * Carries one video frame's sequence number, key-frame flag, size and bytes.
 */
namespace RemoteDesktop.Core.Meeting;

public sealed record MeetingVideo(uint Sequence, bool KeyFrame, int Width, int Height, byte[] Data);
