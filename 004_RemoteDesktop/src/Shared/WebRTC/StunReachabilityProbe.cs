using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Lightweight RFC 5389 outbound-UDP reachability probe.
/// Sends a 20-byte Binding Request and waits for a success response matching transaction.
/// Used by the agent before rendering the WebRTC answer to decide whether the
/// createAnswer output should keep <c>host &lt;srflx&gt; &lt;relay&gt;</c> candidates
/// (UDP reachable) or be rewritten to <c>typ relay</c>-only.
/// </summary>
public static class StunReachabilityProbe
{
    /// <summary>
    /// STUN magic cookie per RFC 5389 §6.
    /// </summary>
    private static readonly byte[] MagicCookie = { 0x21, 0x12, 0xA4, 0x42 };

    /// <summary>
    /// The 16-bit message types are written big-endian as bytes 0–1 of the header.
    /// </summary>
    private const ushort BindingRequestType = 0x0001;
    private const ushort BindingSuccessType = 0x0101;

    /// <summary>Builds a 20-byte RFC 5389 Binding Request.</summary>
    public static byte[] BuildBindingRequest(byte[] transactionId)
    {
        if (transactionId == null || transactionId.Length != 12)
            throw new ArgumentException("STUN transaction id must be exactly 12 bytes.", nameof(transactionId));
        // Bytes 2–3, the attribute length, stay zero because the request carries no attributes.
        var header = new byte[20];
        header[0] = 0x00; // message type high
        header[1] = 0x01; // message type low (Binding Request)
        Array.Copy(MagicCookie, 0, header, 4, 4);
        Array.Copy(transactionId, 0, header, 8, 12);
        return header;
    }

    /// <summary>
    /// Returns true if payload is a STUN Binding Success carrying the magic
    /// cookie and the given transaction id.
    /// </summary>
    public static bool IsBindingSuccessForTransaction(byte[] response, int length, byte[] transactionId)
    {
        // length must cover the full 20-byte header before any index below is read.
        if (response == null || length < 20) return false;
        if (transactionId == null || transactionId.Length != 12) return false;
        // Message type is big-endian in bytes 0–1. Only 0x0101 passes, so error responses count as
        // failure.
        var messageType = (ushort)((response[0] << 8) | response[1]);
        if (messageType != BindingSuccessType) return false;

        for (var i = 0; i < 4; i++)
        {
            if (response[4 + i] != MagicCookie[i]) return false;
        }

        // The transaction id has to match, so a stray datagram or the reply to another probe is
        // not taken as success.
        for (var i = 0; i < 12; i++)
        {
            if (response[8 + i] != transactionId[i]) return false;
        }

        return true;
    }

    /// <summary>
    /// Parses a STUN URL of the form stun:host[:port] or stuns:host[:port].
    /// Defaults to port 3478.
    /// </summary>
    public static bool TryParseStunUrl(string stunUrl, out string host, out int port)
    {
        host = string.Empty;
        // int.TryParse below writes 0 on failure, so the default is reassigned after it rather
        // than relying on this line.
        port = 3478;
        if (string.IsNullOrWhiteSpace(stunUrl)) return false;

        var s = stunUrl.Trim();
        // Only the scheme prefix is stripped. A "turn:" URL is left as it is and its scheme
        // becomes part of the host.
        if (s.StartsWith("stun:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5);
        else if (s.StartsWith("stuns:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(6);

        // Strip transport query (e.g. ?transport=udp).
        var qIdx = s.IndexOf('?');
        if (qIdx >= 0) s = s.Substring(0, qIdx);

        // The last colon splits host from port. For example, "stun:example.org:19302" gives host
        // "example.org" and port 19302.
        var colon = s.LastIndexOf(':');
        if (colon < 0)
        {
            host = s;
            return host.Length > 0;
        }

        host = s.Substring(0, colon);
        var portStr = s.Substring(colon + 1);
        // A missing, non-numeric or out-of-range port falls back to 3478, and the URL still counts
        // as parsed.
        if (!int.TryParse(portStr, out port) || port <= 0 || port > 65535) port = 3478;
        return host.Length > 0;
    }

    /// <summary>
    /// Performs a single STUN Binding Request and returns true if a success
    /// response is received within <paramref name="timeoutMs"/>.
    /// </summary>
    public static async Task<bool> ProbeAsync(string stunUrl, int timeoutMs = 2000, CancellationToken cancellationToken = default)
    {
        if (!TryParseStunUrl(stunUrl, out var host, out var port)) return false;

        try
        {
            var transactionId = new byte[12];
            // A fresh random id per probe lets the response filter tell this probe's reply apart
            // from others.
            RandomNumberGenerator.Fill(transactionId);
            var request = BuildBindingRequest(transactionId);

            using var udp = new UdpClient();
            await udp.SendAsync(request, request.Length, host, port).ConfigureAwait(false);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeoutMs);

            // Non-matching datagrams are ignored and the loop keeps waiting until the shared
            // deadline.
            while (!timeoutCts.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Both the timeout and caller cancellation end up here as a plain false.
                    return false;
                }

                if (IsBindingSuccessForTransaction(result.Buffer, result.Buffer.Length, transactionId))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // Socket/DNS/network failures during the probe — caller decides
            // whether to downgrade based on the boolean outcome.
            return false;
        }
    }

    /// <summary>
    /// Probes a list of STUN urls in parallel and returns true if any succeed.
    /// </summary>
    public static async Task<bool> ProbeAnyAsync(IEnumerable<string> stunUrls, int timeoutMs = 2000, CancellationToken cancellationToken = default)
    {
        // A null list or one with only blank entries yields false without any network activity.
        var urls = stunUrls?.Where(u => !string.IsNullOrWhiteSpace(u)).ToList() ?? new();
        if (urls.Count == 0) return false;
        if (cancellationToken.IsCancellationRequested) return false;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // All probes share one linked token, so a single Cancel stops every one still running.
        var probes = urls.Select(u => ProbeAsync(u, timeoutMs, linked.Token)).ToList();

        try
        {
            while (probes.Count > 0)
            {
                var done = await Task.WhenAny(probes).ConfigureAwait(false);
                probes.Remove(done);
                // ProbeAsync turns every failure into false, so awaiting a finished probe here
                // does not throw. Only the first true short-circuits.
                if (await done.ConfigureAwait(false)) return true;
            }

            return false;
        }
        finally
        {
            // Cancel in-flight siblings once a success returns.
            linked.Cancel();
        }
    }
}
