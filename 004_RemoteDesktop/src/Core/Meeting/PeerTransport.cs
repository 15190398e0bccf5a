/*
 * Presents one room participant as a transport. Outgoing frames get a 'P' prefix and go through
 * the room's urgent queue to that slot. Incoming frames arrive through Deliver from whoever reads
 * the room and wait in an unbounded channel.
 */
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Meeting;

/// <summary>Toplantı bağlantısı üzerinden tek bir katılımcıya giden ve ondan gelen kanal.</summary>
internal sealed class PeerTransport : ITransport, System.IAsyncDisposable
{
    readonly RoomConnection _room;
    readonly int _peer;
    readonly Channel<byte[]> _incoming;

    public PeerTransport(RoomConnection room, int peer)
    {
        _room = room;
        _peer = peer;
        _incoming = Channel.CreateUnbounded<byte[]>();
    }

    public string Description => $"toplanti/{_peer}";

    public void Deliver(byte[] frame) => _incoming.Writer.TryWrite(frame);

    public void Complete() => _incoming.Writer.TryComplete();

    public ValueTask SendAsync(System.ReadOnlyMemory<byte> frame, CancellationToken ct)
    {
        var data = new byte[1 + frame.Length];
        data[0] = (byte)'P';
        frame.Span.CopyTo(data.AsSpan(1));
        // Not droppable, so the frame is never refused under backlog; the cast keeps only the
        // slot's low byte.
        _room.Send((byte)_peer, data);
        return ValueTask.CompletedTask;
    }

    public async ValueTask<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        try
        {
            return await _incoming.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // Once the channel is completed and emptied, null signals the peer is gone.
            return null;
        }
    }

    public ValueTask DisposeAsync()
    {
        Complete();
        return ValueTask.CompletedTask;
    }
}
