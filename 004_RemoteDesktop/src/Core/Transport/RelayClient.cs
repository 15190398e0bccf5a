/*
 * Opens a WebSocket to the relay and reads short text lines until the relay reports a pairing. The
 * query string carries the role, session id, client version, platform and an optional licence.
 * BuildUri normalises the address; when no scheme is given, it uses ws for localhost or IP
 * literals and wss for any other host. ConnectAsync answers AUTH? with OrganizerAuth, reports
 * READY through a callback and turns an ERR line into a RelayException with a readable message. On
 * PAIRED the same socket goes to WebSocketTransport, which owns it from then on.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Relay sunucusuna düşük seviye bağlantı kurar ve eşleşmeyi bekler:
///   * Rol bayrağı: "host" = desteklenen bilgisayar, "viewer" = destek veren.
///   * KeepAlive: boşta kalan bağlantı ağ tarafından düşürülmesin diye 20 sn.
///   * Eşleşmeden önce yalnızca kısa metin satırları (PAIRED, AUTH?, READY, ERR) okunur.
/// </summary>
public static class RelayClient
{
    public const string RoleHost = "host";
    public const string RoleViewer = "viewer";

    /// <summary>"/ws" uç noktasının URI'si: ws(s)://HOST[:PORT]/ws?role=..&id=..&v=..&os=..[&lic=..]. "v" istemcinin sürümü. Şema verilmemişse adres literali için ws://, diğerleri için wss:// kullanılır.</summary>
    public static Uri BuildUri(string relayUrl, string role, string sessionId, string? licenseKey = null)
    {
        // Trailing slashes are removed so that appending /ws never gives a double slash; null
        // becomes empty and fails the check below.
        var raw = (relayUrl ?? string.Empty).Trim().TrimEnd('/');
        if (raw.Length == 0) throw new ArgumentException("Relay adresi bos olamaz.", nameof(relayUrl));
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) raw = "ws://" + raw[7..];
        else if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) raw = "wss://" + raw[8..];
        else if (!raw.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !raw.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            raw = (IsAddressLiteral(HostOf(raw)) ? "ws://" : "wss://") + raw;
        // Platform is one of four fixed lowercase words and needs no escaping. The licence is
        // appended trimmed, and only when it has non-space characters.
        var id = $"role={Uri.EscapeDataString(role)}&id={Uri.EscapeDataString(sessionId)}&v={Uri.EscapeDataString(Branding.Version)}&os={Platform}";
        if (!string.IsNullOrWhiteSpace(licenseKey)) id += "&lic=" + Uri.EscapeDataString(licenseKey.Trim());
        return new Uri(raw + "/ws?" + id);
    }

    public static string Platform =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsAndroid() ? "android" : OperatingSystem.IsIOS() ? "ios" : "other";

    /// <summary>Relay'in "AUTH?" sorusuna verilen satır: lisans (varsa cihaz kimliğiyle) ve oda anahtarı, her alan URL-kodlanmış ve boşluksuz. Lisans yoksa cihaz alanları da gönderilmez.</summary>
    public static string OrganizerAuth(string? licenseKey, string? roomKey, LicenseDevice? device)
    {
        // Field order is fixed: lic, dev, kind, name, key. Licence " ABC " with no device or room
        // key gives "AUTH lic=ABC"; with neither value the line is just "AUTH ".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            parts.Add("lic=" + Uri.EscapeDataString(licenseKey.Trim()));
            if (device != null)
            {
                parts.Add("dev=" + Uri.EscapeDataString(device.Id));
                parts.Add("kind=" + Uri.EscapeDataString(device.Kind));
                parts.Add("name=" + Uri.EscapeDataString(device.Name));
            }
        }
        // The room key is tested with IsNullOrEmpty, so unlike the licence a whitespace-only key
        // is still sent.
        if (!string.IsNullOrEmpty(roomKey)) parts.Add("key=" + Uri.EscapeDataString(roomKey));
        return "AUTH " + string.Join('&', parts);
    }

    /// <summary>Adresin host kısmı: [v6]:port, host:port veya host biçimlerinden host'u ayıklar.</summary>
    private static string HostOf(string authority)
    {
        var rest = authority;
        var cut = rest.IndexOf('/');
        if (cut >= 0) rest = rest[..cut];
        // A bracketed IPv6 host is returned without brackets: "[::1]:9000" gives "::1", which
        // IPAddress.TryParse accepts.
        if (rest.StartsWith('['))
        {
            var end = rest.IndexOf(']');
            return end > 1 ? rest[1..end] : rest; // Bozuk v6 adresi: olduğu gibi döner.
        }
        var colon = rest.IndexOf(':');
        return colon < 0 ? rest : rest[..colon];
    }

    /// <summary>LAN testi gibi düz IP/localhost adresleri için şema verilmemişse yanlışlıkla wss:// üretilmesin diye literal ise ws://.</summary>
    private static bool IsAddressLiteral(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || System.Net.IPAddress.TryParse(host, out _);

    /// <param name="onReady">"READY" alındığında (PAIRED'dan ÖNCE) çağrılır.</param>
    public static async Task<ITransport> ConnectAsync(string relayUrl, string role, string sessionId, CancellationToken ct, string? licenseKey = null, Action? onReady = null, string? supportLicense = null, LicenseDevice? device = null)
    {
        var uri = BuildUri(relayUrl, role, sessionId, licenseKey);
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        NetworkDefaults.Configure(socket);

        try
        {
            await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
            string? initial;
            // PAIRED returns, AUTH? and READY are handled and reading goes on, ERR breaks out, and
            // other lines are ignored. A close, or a line over 4096 bytes, yields null and an
            // IOException.
            while (true)
            {
                initial = await ReceiveTextAsync(socket, ct).ConfigureAwait(false);
                if (initial == null) throw new IOException("Relay baglantisi esleme tamamlanmadan kapandi.");
                // The socket is handed over undisposed; its Description is the relay's host name.
                if (initial.StartsWith("PAIRED", StringComparison.Ordinal)) return new WebSocketTransport(socket, uri.Host);
                // The reply uses supportLicense, not the licenseKey already in the query string,
                // and never a room key.
                if (initial == "AUTH?")
                {
                    // Lisanslı relay organizörden lisansını istiyor.
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(OrganizerAuth(supportLicense, roomKey: null, device))), WebSocketMessageType.Text, true, ct)
                        .ConfigureAwait(false);
                    continue;
                }
                if (initial.StartsWith("READY", StringComparison.Ordinal))
                {
                    onReady?.Invoke();
                    continue;
                }
                if (initial.StartsWith("ERR ", StringComparison.Ordinal)) break; // aşağıda kullanıcı dostu çeviri
            }
            var raw = initial;
            // Only ERR lines reach here, so "ERR NOHOST" gives the code "NOHOST", kept raw
            // alongside its translation.
            var reason = raw[4..].Trim();
            throw new RelayException(reason, TranslateError(reason));
        }
        catch
        {
            // Any failure, cancellation included, disposes the socket before rethrowing, so a
            // caller only owns it through a returned transport.
            try { socket.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Unknown codes are shown raw after a generic prefix.
    /// </summary>
    private static string TranslateError(string code) => code switch
    {
        "NOHOST" => "Bu destek numarasi ile bekleyen bir bilgisayar yok. Musterinizin uygulamayi acik tuttugundan emin olun.",
        "INUSE" => "Bu destek numarasi su anda baska bir oturumda kullaniliyor.",
        "BADID" => "Destek numarasi gecersiz.",
        "BUSY" => "Sunucu su anda dolu, biraz sonra tekrar deneyin.",
        "THROTTLED" => "Cok fazla basarisiz deneme yapildi. Birkac dakika sonra tekrar deneyin.",
        "QUOTA" => "Bu numaranin gunluk veri siniri doldu. Yarin tekrar baglanabilirsiniz; sinirsiz kullanim icin kurumsal lisans gerekiyor.",
        "LICENSE_EXPIRED" => "Lisans suresi dolmus.",
        "LICENSE_INVALID" => "Lisans anahtari gecersiz.",
        "LICENSE_REQUIRED" => "Bu sunucu lisans anahtari gerektiriyor.",
        "OUTDATED" => "Bu surum artik desteklenmiyor. Guncel surumu indirip tekrar deneyin.",
        "MULTI_LICENSE" => Texts.RelayMultiLicense,
        "FULL" => Texts.RelayFull,
        _ => "Relay hatasi: " + code,
    };

    /// <summary>Metin satırı al (yalnızca eşleşme öncesi sinyalleşmede). 4096 baytı aşan mesajda null döner.</summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
    {
        // Fragments are decoded only once complete, so a UTF-8 character split across fragments
        // stays intact; the size check follows each append, so 4096 bytes pass and 4097 fail.
        var buffer = new byte[1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (ms.Length > 4096) return null; // Bu aşamada yalnızca kısa etiketler geçerli.
            if (r.EndOfMessage) break;
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
