using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Prüft SDP und Kandidaten, bevor sie an die Gegenstelle gehen – über den
/// Server genauso wie lokal. Der Server ist nicht vertrauenswürdig.
/// </summary>
public static class SdpPolicy
{
    public const int MaxSdpLength = 16 * 1024;
    public const int MaxCandidateLength = 1024;

    /// <summary>
    /// Erlaubte Medienzeilen: nur WebRTC-Datenverbindungen. Kein Audio, kein Video.
    /// </summary>
    public static bool IsSdpAllowed(string sdp, out string reason, IReadOnlyCollection<string>? relayAddresses = null)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(sdp)) { reason = "SDP leer"; return false; }
        // The length is counted in UTF-16 chars, not bytes.
        if (sdp.Length > MaxSdpLength) { reason = "SDP zu groß"; return false; }

        bool hasDataChannel = false;
        // Splitting on '\n' and trimming '\r' accepts both CRLF and LF line endings.
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');

            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                // The trailing space is required, so a line such as "m=applicationX" counts as
                // another media type.
                if (line.StartsWith("m=application ", StringComparison.Ordinal))
                    hasDataChannel = true;
                else
                {
                    reason = "Nur Datenkanäle erlaubt (keine Audio-/Videomedien)";
                    return false;
                }
                continue;
            }

            if (line.StartsWith("a=candidate:", StringComparison.Ordinal))
            {
                // Stripping "a=" gives the same "candidate:..." form that standalone candidates
                // are checked in.
                if (!IsCandidateAllowed(line["a=".Length..], out reason, relayAddresses))
                    return false;
            }
        }

        if (!hasDataChannel) { reason = "Kein Datenkanal im SDP"; return false; }
        return true;
    }

    private static readonly HashSet<string> AllowedCandidateTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "host", "srflx", "prflx"
    };

    public static bool IsCandidateAllowed(string candidate, out string reason, IReadOnlyCollection<string>? relayAddresses = null)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(candidate)) { reason = "Kandidat leer"; return false; }
        if (candidate.Length > MaxCandidateLength) { reason = "Kandidat zu groß"; return false; }

        var type = GetCandidateType(candidate);
        if (type is null) { reason = "Kandidatentyp fehlt"; return false; }

        // Relay is decided before the type list. Without a relay list, a relay candidate falls
        // through and is rejected, because "relay" is not in AllowedCandidateTypes.
        if (type.Equals("relay", StringComparison.OrdinalIgnoreCase) &&
            relayAddresses is { Count: > 0 })
        {
            var addr = GetCandidateAddress(candidate);
            // Exact string match against the configured addresses, case-insensitive; no name
            // resolution.
            if (addr != null && relayAddresses.Contains(addr, StringComparer.OrdinalIgnoreCase))
                return true;
            reason = "Relay-Kandidat gehört nicht zum Belleza-Relay";
            return false;
        }

        if (!AllowedCandidateTypes.Contains(type))
        {
            reason = $"Kandidatentyp '{type}' hier nicht erlaubt";
            return false;
        }

        return true;
    }

    /// <summary>Adresse ist das fünfte Feld im ICE-Kandidat-String (nach der Foundation).</summary>
    public static string? GetCandidateAddress(string candidate)
    {
        var parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 4 ? parts[4] : null;
    }

    public static string? GetCandidateType(string candidate)
    {
        var parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The bound stops at Length - 1, so a trailing "typ" with no value yields null.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (parts[i].Equals("typ", StringComparison.OrdinalIgnoreCase))
                return parts[i + 1];
        }
        return null;
    }

    /// <summary>
    /// Lässt nur stun: und stuns: zu. TURN-Server gehören in die Relay-Liste.
    /// </summary>
    public static string[] ValidateIceServers(IEnumerable<string> urls)
    {
        var result = new List<string>();
        // A null sequence is treated as empty; blank entries are skipped.
        foreach (var raw in urls ?? Array.Empty<string>())
        {
            var url = raw.Trim();
            if (url.Length == 0) continue;

            // TURN is checked before the stun prefix so that it gets its own message.
            if (url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "TURN-Server gehören nicht in die STUN-Liste. Der Relay wird unter Signaling:Relay konfiguriert.");
            }

            if (!url.StartsWith("stun:", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("stuns:", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Ungültiger ICE-Server '{url}'. Nur stun: ist erlaubt.");
            }

            result.Add(url);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Lässt die Relay-Liste zu: turn:host:port mit optionalem ?transport=tcp.
    /// </summary>
    public static string[] ValidateRelayServers(IEnumerable<string> urls)
    {
        var result = new List<string>();
        foreach (var raw in urls ?? Array.Empty<string>())
        {
            var url = raw.Trim();
            if (url.Length == 0) continue;

            // Only the prefix is checked: "turns:" is rejected here, and host and port are not
            // parsed.
            if (!url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Ungültiger Relay-Server '{url}'. Erwartet wird turn:host:port (optional ?transport=tcp).");
            }
            result.Add(url);
        }
        return result.ToArray();
    }
}
