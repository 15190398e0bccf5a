/*
 * Allows self-signed certificates only when requested: non-release builds allow them outright,
 * while release builds also need the exact opt-in token.
 */
namespace RemoteDesktop.Shared.Security;

public static class SelfSignedPolicy
{
    public const string ReleaseOptInToken = "I_UNDERSTAND_THE_RISK";
    public const string EnvVarName = "QUATELOR_ALLOW_SELF_SIGNED";

    public static bool Resolve(bool requested, bool isReleaseBuild, string? envOptIn)
    {
        if (!requested) return false;
        if (!isReleaseBuild) return true;
        // Ordinal and case-sensitive, so null or different casing fails.
        return string.Equals(envOptIn, ReleaseOptInToken, StringComparison.Ordinal);
    }
}
