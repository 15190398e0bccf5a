/*
 * Gives each meeting permission its display label in a fixed listing order, and encodes strings
 * and integers big-endian into a byte list for the meeting protocol. WriteString and ReadString
 * share a two-byte length prefix, so bytes written by one are read back by the other. It also
 * declares the exception and the join-request record that meeting operations share.
 */
using System.Buffers.Binary;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Meeting;

/// How a <see cref="MeetingPermission" /> reads, taken from the centralized texts.
public static class MeetingPermissionNames
{
    /// <summary>
    /// The order in which permissions are listed.
    /// </summary>
    public static readonly MeetingPermission[] Order = [ MeetingPermission.Microphone, MeetingPermission.Camera, MeetingPermission.Screen, MeetingPermission.Chat ];

    /// <summary>
    /// Any value other than microphone, camera or screen falls to the chat label, including a
    /// combination of several permissions.
    /// </summary>
    public static string Label(MeetingPermission permission)
        => permission switch
        {
            MeetingPermission.Microphone => Texts.MeetingAllowMicrophone,
            MeetingPermission.Camera => Texts.MeetingAllowCamera,
            MeetingPermission.Screen => Texts.MeetingAllowScreen,
            _ => Texts.MeetingAllowChat,
        };
}

/// Big-endian field encoding for the meeting sub-protocol.
public static class MeetingWire
{
    /// <summary>
    /// Writes a two-byte big-endian length and then the UTF-8 bytes, so "héllo" becomes 00 06 and
    /// six bytes. Text longer than 65535 UTF-8 bytes is truncated to its first 65535 bytes.
    /// </summary>
    public static void WriteString(List<byte> target, string value)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
        int count = Math.Min(bytes.Length, ushort.MaxValue);
        target.Add((byte)(count >> 8));
        target.Add((byte)count);
        target.AddRange(bytes.AsSpan(0, count).ToArray());
    }

    /// <summary>
    /// Reads the prefix that WriteString writes, decodes that many bytes and moves offset past
    /// both. A buffer too short for the prefix or the text throws instead of returning partial
    /// text.
    /// </summary>
    public static string ReadString(ReadOnlySpan<byte> source, ref int offset)
    {
        int count = BinaryPrimitives.ReadUInt16BigEndian(source[offset..]);
        offset += 2;
        string value = System.Text.Encoding.UTF8.GetString(source.Slice(offset, count));
        offset += count;
        return value;
    }

    /// <summary>
    /// Appends the most significant byte first, so 0x01020304 becomes 01 02 03 04.
    /// </summary>
    public static void WriteUInt32(List<byte> target, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);

        foreach (byte b in bytes)
            target.Add(b);
    }

    /// <summary>
    /// Only the low 16 bits are kept, high byte first, so 300 gives 01 2C.
    /// </summary>
    public static void WriteUInt16(List<byte> target, int value)
    {
        target.Add((byte)(value >> 8));
        target.Add((byte)value);
    }
}

/// A meeting operation that could not be completed, with a code naming the reason.
public sealed class MeetingException(string code, string message) : Exception(message)
{
    /// <summary>
    /// A reason code carried alongside the exception's message.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// A visitor's request to join a meeting, identified by its slot and name.
/// </summary>
public sealed record MeetingKnock(int Slot, string Name);
