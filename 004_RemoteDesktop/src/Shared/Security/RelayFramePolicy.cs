namespace RemoteDesktop.Shared.Security;

public static class RelayFramePolicy
{
    /// <summary>Rejects zero or oversized frame payloads before cast/unwrap.</summary>
    public static bool IsPayloadSizeAllowed(int payloadLength) =>
        payloadLength > 0 && payloadLength <= Video.FrameTransportLimits.MaxRelayFrameBytes;
}
