namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Compatibility shim for older code that checked for remote command execution.
/// The current operator console supports input, clipboard, audio, and file transfer —
/// not remote shell — so this policy is intentionally fixed to "disabled".
/// </summary>
public static class RemoteCommandPolicy
{
    /// <summary>
    /// Kept as a constant so every refusal reports the same text.
    /// </summary>
    public const string DisabledReason = "Remote command execution is disabled by release security policy.";

    /// <summary>
    /// Command execution is permanently disabled in this build — the viewer has
    /// no shell-command UI path. A readonly field rather than a constant keeps
    /// callers' conditionals from turning into dead-code warnings.
    /// </summary>
    public static readonly bool IsExecutionEnabled = false;
}
