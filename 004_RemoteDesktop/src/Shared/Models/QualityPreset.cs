namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Video quality presets
/// </summary>
public enum QualityPreset
{
    /// <summary>
    /// Auto is 0, so an unset or default value means Auto.
    /// </summary>
    Auto = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Ultra = 4
}
