/*
 * Accepts an update URL only if it is absolute HTTPS and either matches the server URL's scheme,
 * host and port or has a host in the allow set.
 */
namespace RemoteDesktop.Shared.Security;

public static class UpdateUrlValidator
{
    public static readonly IReadOnlyList<string> DefaultAllowedDownloadHosts = ["downloads.quatelor.io"];

    public static bool IsUrlAllowed(string? downloadUrl, string? serverUrl, ISet<string> allowedHosts)
    {
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var download)) return false;
        if (!string.Equals(download.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        // A missing or unparsable server URL falls through to the allow-set check. An unwritten
        // port counts as the scheme default.
        if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var server)
            && string.Equals(server.Scheme, download.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(server.Host, download.Host, StringComparison.OrdinalIgnoreCase)
            && server.Port == download.Port)
            return true;

        // How hosts compare here depends on the comparer the set was built with.
        return allowedHosts.Contains(download.Host);
    }
}
