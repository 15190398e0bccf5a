// Stand-in for SIPSorcery's RTCDataChannel (SIPSorcery is not served here). A channel is a stream
// number on the peers' TCP connection (SctpAssociation); every channel is reliable and ordered,
// whatever RTCDataChannelInit asks for.
using System.Text;

namespace SIPSorcery.Net;

public enum RTCDataChannelState { connecting, open, closed }

/// <summary>Payload protocol identifiers of WebRTC data channels (RFC 8831).</summary>
public enum DataChannelPayloadProtocols { WebRTC_String = 51, WebRTC_Binary = 53 }

public class RTCDataChannelInit
{
    public bool? ordered { get; set; }
    public ushort? maxRetransmits { get; set; }
}

public class RTCDataChannel
{
    private SctpAssociation? _association;
    private ushort _stream;
    private long _buffered;
    private readonly object _gate = new();

    internal RTCDataChannel(string label) { this.label = label; }

    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;
    /// <summary>Bytes handed to send and not yet written to the TCP connection.</summary>
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);

    public event Action? onopen;
    public event Action? onclose;
    public event Action<string>? onerror;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(string message) => Send(DataChannelPayloadProtocols.WebRTC_String, Encoding.UTF8.GetBytes(message));
    public void send(byte[] data) => send(data, 0, data.Length);
    public void send(byte[] data, int offset, int count) => Send(DataChannelPayloadProtocols.WebRTC_Binary, data.AsSpan(offset, count));

    /// <summary>Closes this channel on both peers; onclose fires here and on the other side.</summary>
    public void close()
    {
        if (readyState == RTCDataChannelState.closed) return;
        _association?.Enqueue(null, SctpAssociation.Frame(SctpAssociation.Kind.Close, _stream, Array.Empty<byte>()));
        Ended(null);
    }

    private void Send(DataChannelPayloadProtocols protocol, ReadOnlySpan<byte> payload)
    {
        // Like a real data channel, sending on a channel that is not open throws.
        if (readyState != RTCDataChannelState.open || _association is null)
            throw new InvalidOperationException($"Data channel '{label}' is not open.");
        Interlocked.Add(ref _buffered, payload.Length);
        _association.Enqueue(this, SctpAssociation.Frame((SctpAssociation.Kind)protocol, _stream, payload));
    }

    internal void Bind(SctpAssociation association, ushort stream) { _association = association; _stream = stream; }
    internal void Written(int payloadLength) => Interlocked.Add(ref _buffered, -payloadLength);
    internal void RaiseOpen() => onopen?.Invoke();
    internal void Received(DataChannelPayloadProtocols protocol, byte[] data) => onmessage?.Invoke(this, protocol, data);

    /// <summary>Marks the channel closed and, once and if <paramref name="raise"/>, raises onerror
    /// (if given) and onclose.</summary>
    internal void Ended(string? error, bool raise = true)
    {
        lock (_gate)
        {
            if (readyState == RTCDataChannelState.closed) return;
            readyState = RTCDataChannelState.closed;
        }
        if (!raise) return;
        if (error is not null) onerror?.Invoke(error);
        onclose?.Invoke();
    }
}
