/*
 * Activates and releases a device licence by posting the licence code and device identity as JSON
 * to the relay, using one short-lived HttpClient from NetworkDefaults per call. An activation
 * answer becomes a LicenseStatus, whose state string drives both Ok and the user text from
 * Problem. A release answer reduces to a single flag.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;

namespace RemoteDesktop.Core.Transport;

/// <summary>Lisans isteğinde gönderilen cihaz kimliği (kimlik, tür, ad).</summary>
public sealed record LicenseDevice(string Id, string Kind, string Name)
{
    /// <summary>
    /// Values for Kind, sent unchanged as the Tur field of the request.
    /// </summary>
    public const string Pc = "pc";
    public const string Mobile = "mobile";
}

/// <summary>Cihazın lisans durumu; Problem durum koduna karşılık gelen metni verir.</summary>
public sealed record LicenseStatus(string State, string? Customer, DateTimeOffset? ExpiresUtc)
{
    public bool Ok => State == "ok";

    /// <summary>
    /// Returns null for "ok" and for any state not listed, so callers only get text for known
    /// failures; "throttled" is also produced locally by ActivateAsync on HTTP 429.
    /// </summary>
    public static string? Problem(string state) => state switch
    {
        "invalid" => Texts.LicenseInvalid,
        "expired" => Texts.LicenseExpired,
        "revoked" => Texts.LicenseRevoked,
        "device" => Texts.LicenseDeviceTaken,
        "throttled" => Texts.LicenseThrottled,
        _ => null,
    };
}

/// <summary>Röle lisans istemcisi (/lisans/*, düz HTTP POST).</summary>
public static class LicenseClient
{
    /// <summary>
    /// The web defaults of System.Net.Http.Json write these properties camelCased and read answers
    /// case-insensitively, so the wire field names follow the property names.
    /// </summary>
    private sealed record Request(string Kod, string Cihaz, string Tur, string Ad);
    private sealed record Answer(string Durum, string? Musteri, DateTimeOffset? Bitis);
    private sealed record ReleaseAnswer(bool Birakildi);

    public static async Task<LicenseStatus> ActivateAsync(string relayUrl, string code, LicenseDevice device, CancellationToken ct)
    {
        using var http = NetworkDefaults.CreateHttpClient(TimeSpan.FromSeconds(15));
        // The leading slash makes the path absolute, so it replaces any path on the base URI
        // instead of being appended to it.
        using var response = await http.PostAsJsonAsync(
            new Uri(MeetingInviteClient.HttpBase(relayUrl), "/lisans/etkinlestir"),
            new Request(code.Trim(), device.Id, device.Kind, device.Name), ct).ConfigureAwait(false);
        // Checked before EnsureSuccessStatusCode so a rate limit returns a "throttled" status
        // instead of throwing; every other non-success code throws HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new LicenseStatus("throttled", null, null);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<Answer>(ct).ConfigureAwait(false);
        // A JSON null answer yields "invalid", so State is never null.
        return new LicenseStatus(answer?.Durum ?? "invalid", answer?.Musteri, answer?.Bitis);
    }

    public static async Task<bool> ReleaseAsync(string relayUrl, string code, LicenseDevice device, CancellationToken ct)
    {
        using var http = NetworkDefaults.CreateHttpClient(TimeSpan.FromSeconds(15));
        using var response = await http.PostAsJsonAsync(
            new Uri(MeetingInviteClient.HttpBase(relayUrl), "/lisans/birak"),
            new Request(code.Trim(), device.Id, device.Kind, device.Name), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<ReleaseAnswer>(ct).ConfigureAwait(false);
        // A null answer counts as not released.
        return answer?.Birakildi ?? false;
    }
}
