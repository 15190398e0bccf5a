namespace RemoteDesktop.Shared.Localization;

/// <summary>
/// Minimal Accept-Language helper (server login screen only). Prefers supported languages
/// in header order. Not full RFC 4647 — fine for the supported languages.
/// </summary>
public static class AcceptLanguageParser
{
    /// <summary>
    /// Caps work on long or hostile headers; only the first 10 comma-separated tags are examined.
    /// </summary>
    private const int MaxTagsParsed = 10;

    /// <summary>
    /// Parses a raw Accept-Language header and returns the first supported language in
    /// header order (ignoring q-weights except document order). Returns null when none match.
    /// </summary>
    public static string? PickSupported(string? header)
    {
        // Null, empty or whitespace-only headers give null, so the caller picks its own fallback.
        if (string.IsNullOrWhiteSpace(header))
            return null;

        // Empty entries are dropped and whitespace is trimmed, so "he, ,en" yields two tags.
        var parts = header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parsed = 0;
        foreach (var part in parts)
        {
            // Counts every entry examined, matched or not, so an 11th tag is never read even if
            // supported.
            if (parsed++ >= MaxTagsParsed)
                break;
            // Drops the ";q=" part; weights are ignored, so "fr,en;q=0.1,he;q=0.9" returns "en".
            var tag = part.Split(';', 2)[0];
            // Reduces "en-US" to "en"; "*" normalizes to "*" and is not supported, so it is
            // skipped.
            var normalized = LocaleConstants.Normalize(tag);
            if (normalized is not null && LocaleConstants.IsSupported(normalized))
                return normalized;
        }
        // No supported tag among the first ten, so the caller decides on its own default.
        return null;
    }
}
