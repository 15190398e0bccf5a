/*
 * One received room message; text messages have From -1 and no Payload.
 */
namespace RemoteDesktop.Core.Meeting;

/// <summary>Odadan gelen tek mesaj: ya metin ya da göndereni ve bayraklarıyla ikili veri.</summary>
public readonly record struct RoomEvent(string? Text, int From, byte Flags, byte[]? Payload)
{
    public bool IsText => Text != null;
}
