/*
 * Sends invitation and one-time-code requests to the relay's HTTP endpoints. Every call goes
 * through PostAsync, which posts a JSON body to a path under the relay's HTTP base and returns the
 * parsed reply, or throws MeetingInviteException with a short code. ConfirmCodeAsync pulls the
 * meeting token out of that reply, and SendAsync reads how many mails were sent and whether the
 * account's own copy went out.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// PostAsync also produces NETWORK, UNSUPPORTED, HTTP or whatever string the relay puts in "error".
/// </summary>
public sealed class MeetingInviteException(string code, string message) : Exception(message)
{
    /// <summary>Same codes the invite commands use: SMTP or CODE (mail only), PAYWALL, QUOTA, INVALID.</summary>
    public string Code { get; } = code;
}

/// <summary>
/// Parameters of one invite (or cancel/update) command. Field names spell out
/// the JSON keys the relay expects, so the same names read naturally on both
/// ends.
/// </summary>
public sealed class MeetingInviteRequest
{
    /// <summary>
    /// PostAsJsonAsync without options uses web defaults, so these properties are sent with
    /// camelCase keys.
    /// </summary>
    public DateTimeOffset Start { get; set; }
    public string TimeZone { get; set; }

    public string Token { get; set; } = "";
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public string Password { get; set; } = "";
    public string Subject { get; set; } = "";
    public string OrganizerName { get; set; } = "";
    public string[] Recipients { get; set; } = [];
    public string Language { get; set; } = "en";
    public string Repeat { get; set; } = "";
    public int Minutes { get; set; }
    public int Sequence { get; set; }
    public string Uid { get; set; } = "";
    public bool Cancel { get; set; }
    public bool Release { get; set; }
    public bool CopyToOrganizer { get; set; }
    /// <summary>A lifetime license: prices the invite and serves it to invitees without a server plan.</summary>
    public string? License { get; set; }
}

/// <summary>
/// Talks to the relay's meeting endpoints: single-use invite codes and
/// invitations. HTTPS whenever the relay itself is reached over TLS, so
/// addresses, names and the 6-digit codes then never cross the network in
/// clear text. Endpoints that are not there (an older relay, or one built
/// without SMTP) leave the web meeting working as before; only the mail
/// feature reports itself unavailable.
/// </summary>
public sealed class MeetingInviteClient
{
    /// <summary>
    /// Static, so one client serves every instance and request.
    /// </summary>
    private static readonly HttpClient Http = NetworkDefaults.CreateHttpClient(TimeSpan.FromSeconds(40));
    private readonly Uri _base;

    public MeetingInviteClient(string relayUrl) => _base = HttpBase(relayUrl);

    public static Uri HttpBase(string relayUrl)
    {
        // Only the scheme and authority of the built WebSocket URI are used; its path is dropped
        // so endpoints resolve from the host root.
        var websocket = RelayClient.BuildUri(relayUrl, "x", "000000000");
        return new Uri((websocket.Scheme == "wss" ? "https" : "http") + "://" + websocket.Authority + "/");
    }

    /// <summary>Asks the relay to mail a one-time code to this address.</summary>
    public Task RequestCodeAsync(string email, string language, CancellationToken ct)
        => PostAsync("toplanti/kod", new { mail = email, lang = language }, ct);

    /// <summary>Checks a code typed by the invitee; the answer is the meeting token.</summary>
    public async Task<string> ConfirmCodeAsync(string email, string code, CancellationToken ct)
    {
        var result = await PostAsync("toplanti/kod/onay", new { mail = email, code }, ct).ConfigureAwait(false);
        // Only a non-empty string counts as a token; an empty or missing one becomes a CODE
        // failure.
        if (result.TryGetProperty("token", out var token) && token.GetString() is { Length: > 0 } value) return value;
        throw new MeetingInviteException("CODE", "token yok");
    }

    /// <summary>
    /// Sends the invitation through the relay. The reply carries how many mails
    /// actually left and whether the account's own copy was among them, so the
    /// caller can show an honest result instead of translating a transport
    /// failure into "not sent at all".
    /// </summary>
    public async Task<(int Sent, bool OwnCopy)> SendAsync(MeetingInviteRequest request, CancellationToken ct)
    {
        var result = await PostAsync("toplanti/davet", request, ct).ConfigureAwait(false);
        // A missing or non-integer "sent" counts as zero.
        var sent = result.TryGetProperty("sent", out var count) && count.TryGetInt32(out var number) ? number : 0;
        // The own copy counts as sent unless the reply carries "mail": false; a missing field
        // means true.
        var ownCopy = !result.TryGetProperty("mail", out var flag) || flag.ValueKind != JsonValueKind.False;
        return (sent, ownCopy);
    }

    private async Task<JsonElement> PostAsync(string path, object body, CancellationToken ct)
    {
        HttpResponseMessage response;
        // Transport errors and client timeouts become NETWORK, while a cancellation the caller
        // asked for passes through unchanged.
        try { response = await Http.PostAsJsonAsync(new Uri(_base, path), body, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new MeetingInviteException("NETWORK", ex.Message); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new MeetingInviteException("NETWORK", ex.Message); }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var root = default(JsonElement);
            // An empty or invalid body leaves root undefined; Clone keeps the element usable after
            // the document is gone.
            try { if (text.Length > 0) root = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
            // On success the reply is returned as parsed, possibly undefined.
            if (response.IsSuccessStatusCode) return root;
            // The relay's own "error" code wins; without one, 404 or 405 means the relay lacks the
            // endpoint. A 503 with no body, for example, throws "503 HTTP".
            var code = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var value)
                ? value.GetString() ?? "HTTP"
                : response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed
                    ? "UNSUPPORTED" : "HTTP";
            throw new MeetingInviteException(code, $"{(int)response.StatusCode} {code}");
        }
    }
}
