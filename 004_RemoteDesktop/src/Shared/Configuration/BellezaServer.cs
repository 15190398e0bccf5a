namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// The address belleza connects to.
/// </summary>
public static class BellezaServer
{
    public const string Url = "wss://relay.example/ws";

    /// <summary>
    /// The address used when the name in <see cref="Url"/> will not resolve.
    /// </summary>
    public const string FallbackAddress = "203.0.113.10";

    /// <summary>
    /// The only address belleza falls back to, and only for the endpoint
    /// <see cref="Url"/> names.
    /// </summary>
    /// <returns>The fallback address for <paramref name="uri"/>, or null
    /// if the fallback does not apply to it.</returns>
    public static System.Net.IPAddress? FallbackFor(System.Uri uri)
    {
        // Only an address equal to Url gets the fallback, so a test server chosen through Resolve
        // never does.
        if (uri != new System.Uri(Url))
        {
            return null;
        }

        return System.Net.IPAddress.Parse(FallbackAddress);
    }

    /// <summary>
    /// Stands for the process arguments where a host passes them another way (the tests do).
    /// </summary>
    internal static string[]? CommandLine { get; set; }

    /// <summary>
    /// The address belleza connects to, optionally overridden on the command line
    /// with <c>--testserver</c> followed by a ws or wss address.
    /// </summary>
    /// <param name="args">Command-line arguments. Defaults to the process
    /// arguments.</param>
    /// <returns>
    /// The address to connect to, and whether the connection may use the
    /// unencrypted scheme. That is only the case for a test server given as
    /// a ws address; it is never taken against the configured address.
    /// </returns>
    public static (System.Uri Uri, bool AllowCleartext) Resolve(string[]? args = null)
    {
        var source = args ?? CommandLine ?? System.Environment.GetCommandLineArgs();
        // Only the first --testserver counts.
        var index = System.Array.IndexOf(source, "--testserver");
        // A flag with no value after it, an unparsable value or any other scheme falls back to the
        // configured address instead of failing.
        if (index >= 0 && index + 1 < source.Length
            && System.Uri.TryCreate(source[index + 1], System.UriKind.Absolute, out var custom)
            && (custom.Scheme == "ws" || custom.Scheme == "wss"))
        {
            // A wss test server still requires encryption.
            return (custom, custom.Scheme == "ws");
        }

        return (new System.Uri(Url), AllowCleartext: false);
    }
}
