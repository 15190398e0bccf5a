namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Carries whole binary frames in both directions; ReceiveAsync returns null once the other side
/// is gone.
/// </summary>
public interface ITransport : IAsyncDisposable
{
    string Description { get; }
    ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct);
    ValueTask<byte[]?> ReceiveAsync(CancellationToken ct);
}
