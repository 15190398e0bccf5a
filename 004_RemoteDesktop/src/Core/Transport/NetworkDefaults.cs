/*
 * Centralises network setup: the process-wide default proxy gets the system's default credentials
 * once, and both relay WebSockets and small HTTP clients go through that proxy. Describe walks an
 * exception's inner chain to build one readable error line.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Ağ davranışının tek merkezi:
///   - Sistem proxy'si varsayılan kimlik bilgileriyle kullanılır (HttpClient.DefaultProxy →
///     Credentials + WebSocket Options.Proxy).
///   - Küçük HTTP çağrıları için ortak HttpClient fabrikası.
///   - Hata, iç istisna zinciri ve socket/HTTP kodu ile okunur metne çevrilir.
/// Apply idempotenttir.
/// </summary>
public static class NetworkDefaults
{
    private static int _applied;

    /// <summary>Varsayılan proxy'ye sistem kimlik bilgilerini bir kez atar.</summary>
    public static void Apply()
    {
        // Exchange sets the flag atomically, so only the first caller on any thread reaches the
        // assignment; later calls return at once even if that first attempt threw.
        if (Interlocked.Exchange(ref _applied, 1) != 0)
        {
            return;
        }
        try
        {
            // Changes the shared HttpClient.DefaultProxy for the whole process, which also affects
            // clients created elsewhere.
            HttpClient.DefaultProxy.Credentials = CredentialCache.DefaultCredentials;
        }
        catch
        {
            // ortam değiştirilemediyse yerel sistem ayarları kendi yoluyla korunur
        }
    }

    /// <summary>Yeni relay WebSocket bağlantılarında proxy ayarlarının çalışması için tek giriş.</summary>
    public static void Configure(ClientWebSocket socket)
    {
        // Apply runs first so the proxy handed to the socket already carries the credentials.
        Apply();
        try
        {
            socket.Options.Proxy = HttpClient.DefaultProxy;
        }
        catch
        {
            // proxy atanamadıysa soketin varsayılanı kalır
        }
    }

    /// <summary>Küçük HTTP çağrıları (lisans, davet, durum) için proxy kimlik bilgili tek fabrika.</summary>
    public static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        Apply();
        // A new handler is created per call, and disposeHandler true ties its lifetime to the
        // returned client, so callers must dispose the client, as LicenseClient and PresenceClient
        // do with using.
        var handler = new HttpClientHandler
        {
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        };
        return new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
    }

    /// <summary>
    /// İstisna zincirindeki iletileri (socket kodu, HTTP durum kodu, SSL) tekrarsız birleştirir;
    /// ileti yoksa istisna türünün adını döner.
    /// </summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? inner = ex; inner != null; inner = inner.InnerException)
        {
            string message = inner switch
            {
                SocketException se => $"{se.Message} [{se.SocketErrorCode}]",
                HttpRequestException he when he.StatusCode is { } code => $"{he.Message} [HTTP {(int)code}]",
                AuthenticationException ae => "SSL: " + ae.Message,
                _ => inner.Message,
            };
            message = message.Trim();
            // Empty messages and exact repeats are dropped; e.g. an HttpRequestException wrapping
            // a SocketException with code ConnectionRefused gives "outer message → inner message
            // [ConnectionRefused]".
            if (message.Length > 0 && !parts.Contains(message))
            {
                parts.Add(message);
            }
        }
        // If every message was empty, this falls back to the outermost exception's type name.
        return parts.Count > 0 ? string.Join(" → ", parts) : ex.GetType().Name;
    }
}
