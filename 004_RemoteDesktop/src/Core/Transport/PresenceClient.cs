/*
 * Asks the relay which device ids are waiting or busy by posting them to an HTTP endpoint derived
 * from the relay's WebSocket address. QueryAsync always returns an entry for every requested id.
 * Each starts at Unknown and moves to Offline, Waiting or Busy only after a successful, parseable
 * reply. Any failure, including cancellation, leaves the Unknown map. RelayException carries a
 * relay error code alongside its message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Liste canlılığı sorgusu: rölenin "/durum" HTTP ucuna kimlikleri gönderir; yanıt bekleyen
/// ve meşgul kimlikleri listeler, geri kalanlar çevrimdışı sayılır.
/// </summary>
public static class PresenceClient
{
    /// <summary>
    /// Only the first MaxIds ids go into the request body.
    /// </summary>
    public const int MaxIds = 100;

    private sealed class Response
    {
        [JsonPropertyName("bekleyen")] public string[]? Bekleyen { get; set; }
        [JsonPropertyName("mesgul")] public string[]? Mesgul { get; set; }
    }

    public static Uri BuildUri(string relayUrl)
    {
        var ws = RelayClient.BuildUri(relayUrl, "viewer", "0", null);
        // Only scheme, path and query are replaced, so host and port come from the WebSocket URI;
        // wss maps to https and every other scheme to http.
        var b = new UriBuilder(ws)
        {
            Scheme = ws.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
            Path = "/durum",
            Query = string.Empty,
        };
        if ((b.Scheme == "https" && b.Port == 443) || (b.Scheme == "http" && b.Port == 80))
        {
            b.Port = -1;
        }
        return b.Uri;
    }

    /// <summary>Ağ/yanıt hatasında tüm kimlikler "belirsiz" kalır.</summary>
    public static async Task<IReadOnlyDictionary<string, PresenceState>> QueryAsync(
        string relayUrl,
        IReadOnlyList<string> ids,
        CancellationToken ct)
    {
        // Ordinal comparison makes ids case-sensitive, and duplicate ids collapse into one entry.
        var result = new Dictionary<string, PresenceState>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            result[id] = PresenceState.Unknown;
        }
        // No request is sent for an empty list.
        if (ids.Count == 0)
        {
            return result;
        }
        try
        {
            using var http = NetworkDefaults.CreateHttpClient(TimeSpan.FromSeconds(10));
            var body = new { ids = ids.Take(MaxIds).ToArray() };
            using var response = await http.PostAsJsonAsync(BuildUri(relayUrl), body, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return result;
            }
            var parsed = await response.Content.ReadFromJsonAsync<Response>(ct).ConfigureAwait(false);
            if (parsed is null)
            {
                return result;
            }
            // Offline is set only once a reply has parsed, so an id absent from both lists is
            // reported offline rather than unknown.
            foreach (var id in ids.Take(MaxIds))
            {
                result[id] = PresenceState.Offline;
            }
            foreach (var id in parsed.Bekleyen ?? [])
            {
                // Ids the relay returns that were not asked for are ignored.
                if (result.ContainsKey(id))
                {
                    result[id] = PresenceState.Waiting;
                }
            }
            // Busy is applied after Waiting, so an id in both lists ends as Busy.
            foreach (var id in parsed.Mesgul ?? [])
            {
                if (result.ContainsKey(id))
                {
                    result[id] = PresenceState.Busy;
                }
            }
        }
        catch
        {
            // ağ/yanıt hatası: belirsiz kaldı
        }
        return result;
    }
}

/// <summary>Rölenin bildirdiği hata; Code makine kodunu, Message kullanıcı metnini taşır.</summary>
public sealed class RelayException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers catching IOException also receive relay errors.
    /// </summary>
    public RelayException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
