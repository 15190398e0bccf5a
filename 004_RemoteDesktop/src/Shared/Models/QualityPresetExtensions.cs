namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Video quality presets for adaptive streaming.
/// </summary>
public static class QualityPresetExtensions
{
    /// <summary>
    /// Parses the viewer/wire spelling back to an enum value, defaulting to Auto.
    /// </summary>
    public static QualityPreset Parse(string? value) => value?.ToLowerInvariant() switch
    {
        "auto" => QualityPreset.Auto,
        "low" => QualityPreset.Low,
        "medium" => QualityPreset.Medium,
        "high" => QualityPreset.High,
        "ultra" => QualityPreset.Ultra,
        _ => QualityPreset.Auto
    };

    /// <summary>
    /// The lowercase spelling used on the wire and in client preferences.
    /// </summary>
    public static string ToWireString(this QualityPreset preset) => preset switch
    {
        QualityPreset.Auto => "auto",
        QualityPreset.Low => "low",
        QualityPreset.Medium => "medium",
        QualityPreset.High => "high",
        QualityPreset.Ultra => "ultra",
        _ => "auto"
    };
}
