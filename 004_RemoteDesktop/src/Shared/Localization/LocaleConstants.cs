namespace RemoteDesktop.Shared.Localization;

using System.Collections.Generic;

/// <summary>
/// Language/locale constants shared by both client branches and server-side
/// request localization. Kept dependency-free so it can be linked into the
/// Avalonia client without dragging in System.ComponentModel.Annotations.
/// </summary>
public static class LocaleConstants
{
    /// <summary>
    /// Languages with a real translation bundle. Hebrew stays the baseline.
    /// </summary>
    public static readonly IReadOnlyList<string> Supported = new[] { "he", "en" };

    /// <summary>
    /// Locale planned for a later pass. Not offered as selectable languages yet.
    /// </summary>
    public static readonly IReadOnlyList<string> Planned = new[] { "ar", "fr", "ru" };

    /// <summary>
    /// Languages that render right-to-left.
    /// </summary>
    public static readonly IReadOnlySet<string> RightToLeft = new HashSet<string>(StringComparer.Ordinal)
    {
        "he",
        "ar"
    };

    /// <summary>
    /// Returns true when <paramref name="language"/> is one of the supported locales.
    /// </summary>
    public static bool IsSupported(string? language)
    {
        // Blank input is rejected here because Normalize would return null.
        if (string.IsNullOrWhiteSpace(language))
            return false;
        // Normalizes first, so "EN-gb" counts as supported.
        return Supported.Contains(Normalize(language));
    }

    /// <summary>
    /// Returns true when <paramref name="language"/> should be laid out RTL.
    /// </summary>
    public static bool IsRtl(string? language)
    {
        // Blank input is treated as left-to-right.
        if (string.IsNullOrWhiteSpace(language))
            return false;
        // "ar" is RTL even though it is not yet supported, so layout can be set ahead of
        // translations.
        return RightToLeft.Contains(Normalize(language));
    }

    /// <summary>
    /// Normalizes a locale tag to its lower-cased primary subtag, e.g. "en-US" -> "en".
    /// Returns null for null/blank input so callers can decide on a user-default fallback.
    /// </summary>
    public static string? Normalize(string? language)
    {
        // Null marks "no preference" for callers, unlike the Default fallback in
        // ResolveToSupported.
        if (string.IsNullOrWhiteSpace(language))
            return null;
        // Invariant lower-casing keeps results independent of the current culture, e.g. "EN"
        // becomes "en".
        var trimmed = language.Trim().ToLowerInvariant();
        // Splits on the first dash only; underscores are kept, so "en_US" stays "en_US" and is
        // unsupported.
        var dash = trimmed.IndexOf('-');
        // A leading dash, as in "-x", gives index 0 and the whole trimmed string is returned.
        return dash > 0 ? trimmed[..dash] : trimmed;
    }

    /// <summary>
    /// Resolves a candidate language to one of the supported language strings,
    /// falling back to <see cref="Default"/> for anything unknown.
    /// </summary>
    public static string ResolveToSupported(string? candidate)
    {
        // Null or blank input goes straight to Default, since Normalize returns null.
        var normalized = Normalize(candidate);
        // Always returns a supported value, e.g. "fr-FR" becomes "fr", which is unsupported, so
        // "he" is returned.
        return normalized is not null && Supported.Contains(normalized)
            ? normalized
            : Default;
    }

    /// <summary>
    /// Fallback language applied when nothing else is configured.
    /// Hebrew stays the default until English review is complete.
    /// </summary>
    public const string Default = "he";
}
