namespace RemoteDesktop.Shared.Video;

/// <summary>
/// 3_670_016 = 3.5 × 1024 × 1024 bytes.
/// </summary>
public static class FrameTransportLimits
{
    // Parity with the server ingest limit and the browser client's
    // 3.5 MiB fullscreen reassembly budget.
    public const int MaxRelayFrameBytes = 3_670_016;
}
