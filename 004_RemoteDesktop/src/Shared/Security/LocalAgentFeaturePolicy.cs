using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Platform-independent enforcement for the feature toggles in
/// <see cref="AgentModeSettings"/>: lets a running session check local
/// policy instead of trusting the advertised capability list alone.
/// </summary>
public static class LocalAgentFeaturePolicy
{
    /// <returns>
    /// <see langword="true"/> when the local policy still allows the
    /// capability. Capabilities without a local toggle are always allowed.
    /// </returns>
    public static bool Allows(AgentModeSettings settings, SessionCapability capability)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return capability switch
        {
            SessionCapability.Audio => settings.AllowAudio,
            SessionCapability.ClipboardRead or SessionCapability.ClipboardWrite => settings.AllowClipboard,
            SessionCapability.TransferFiles => settings.AllowFileTransfer,
            _ => true
        };
    }

    /// <summary>
    /// Audio subscriptions are admitted only when the operator allows the
    /// feature AND a platform source exists.
    /// </summary>
    public static bool SupportsAudio(
        AgentModeSettings settings,
        bool directCaptureAvailable,
        bool sessionBridgeAvailable)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.AllowAudio && (directCaptureAvailable || sessionBridgeAvailable);
    }

    /// <summary>
    /// Keeps clipboard support off when local policy denies it.
    /// </summary>
    public static bool SupportsClipboard(
        AgentModeSettings settings,
        bool clipboardAvailable)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.AllowClipboard && clipboardAvailable;
    }
}
