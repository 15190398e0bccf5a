// Stand-in for SIPSorcery's SCTP association (SIPSorcery is not served here). No SCTP: the data
// channels of two peers travel over one TCP connection as frames [kind:1][stream:2][length:4][payload]
// (big-endian), so TCP keeps them reliable and in order. Kinds: Hello (the check that opens the
// connection), Open (a channel's label, sent by the side that created it), Close, and the two payload
// protocols of channel messages.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace SIPSorcery.Net;

public class RTCSctpTransport
{
    /// <summary>The association over the peers' TCP connection; null until it is up.</summary>
    public SctpAssociation? RTCSctpAssociation { get; internal set; }
}

public class SctpAssociation
{
    internal enum Kind : byte { Hello = 1, Open = 2, Close = 3, String = 51, Binary = 53 }
    private const int HeaderLength = 7;

    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly Channel<(RTCDataChannel? Owner, byte[] Frame)> _queue =
        Channel.CreateUnbounded<(RTCDataChannel?, byte[])>(new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentDictionary<ushort, RTCDataChannel> _channels = new();
    private readonly Action<RTCDataChannel> _onRemoteChannel;
    private readonly Action _onEnded;
    private readonly Task _writer;
    private int _nextStream;

    internal SctpAssociation(TcpClient client, bool controlling, Action<RTCDataChannel> onRemoteChannel, Action onEnded)
    {
        _client = client;
        _stream = client.GetStream();
        // The two sides number their channels apart: the offering side even, the answering side odd.
        _nextStream = controlling ? 0 : 1;
        _onRemoteChannel = onRemoteChannel;
        _onEnded = onEnded;
        _writer = WriteLoop();
    }

    /// <summary>Opens channels created on this side (and not closed meanwhile): their Open frames are
    /// queued and all are open before onopen fires for each.</summary>
    internal void Open(IEnumerable<RTCDataChannel> created)
    {
        var channels = created.Where(dc => dc.readyState == RTCDataChannelState.connecting).ToList();
        foreach (var dc in channels)
        {
            var stream = (ushort)(Interlocked.Add(ref _nextStream, 2) - 2);
            dc.Bind(this, stream);
            _channels[stream] = dc;
            Enqueue(null, Frame(Kind.Open, stream, Encoding.UTF8.GetBytes(dc.label)));
            dc.readyState = RTCDataChannelState.open;
        }
        foreach (var dc in channels) dc.RaiseOpen();
    }

    /// <summary>Starts delivering the other side's frames.</summary>
    internal void Start() => _ = ReadLoop();

    internal void Enqueue(RTCDataChannel? owner, byte[] frame) => _queue.Writer.TryWrite((owner, frame));

    /// <summary>Writes out what is queued (for at most a second), then ends the TCP connection.</summary>
    internal void Close()
    {
        _queue.Writer.TryComplete();
        Task.WhenAny(_writer, Task.Delay(1000)).ContinueWith(_ => _client.Dispose(), TaskScheduler.Default);
    }

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var (owner, frame) in _queue.Reader.ReadAllAsync())
            {
                await _stream.WriteAsync(frame);
                owner?.Written(frame.Length - HeaderLength);
            }
        }
        catch (Exception) { _client.Dispose(); } // the read loop then reports the end
    }

    private async Task ReadLoop()
    {
        string? error = null;
        try
        {
            while (await ReadFrameAsync(_stream, CancellationToken.None) is { } f)
            {
                if (f.Kind == Kind.Open)
                {
                    var opened = new RTCDataChannel(Encoding.UTF8.GetString(f.Payload)) { readyState = RTCDataChannelState.open };
                    opened.Bind(this, f.Stream);
                    _channels[f.Stream] = opened;
                    _onRemoteChannel(opened);
                    opened.RaiseOpen();
                }
                else if (_channels.TryGetValue(f.Stream, out var dc) && dc.readyState == RTCDataChannelState.open)
                {
                    if (f.Kind == Kind.Close) dc.Ended(null);
                    else if (f.Kind is Kind.String or Kind.Binary) dc.Received((DataChannelPayloadProtocols)f.Kind, f.Payload);
                }
            }
        }
        catch (Exception ex) { error = ex.Message; }
        _client.Dispose();
        // Channels still open learn of the end first, then the peer connection.
        foreach (var dc in _channels.Values) dc.Ended(error);
        _onEnded();
    }

    internal static byte[] Frame(Kind kind, ushort stream, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[HeaderLength + payload.Length];
        frame[0] = (byte)kind;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1), stream);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(3), payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderLength));
        return frame;
    }

    /// <summary>Reads one frame; null when the connection ends between frames.</summary>
    internal static async Task<(Kind Kind, ushort Stream, byte[] Payload)?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[HeaderLength];
        if (await stream.ReadAtLeastAsync(header, HeaderLength, throwOnEndOfStream: false, ct) < HeaderLength) return null;
        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(3))];
        await stream.ReadExactlyAsync(payload, ct);
        return ((Kind)header[0], BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1)), payload);
    }
}
