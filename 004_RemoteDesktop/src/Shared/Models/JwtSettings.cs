namespace RemoteDesktop.Shared.Models;

public class JwtSettings
{
    /// <summary>
    /// Current primary HS256 signing key.
    /// </summary>
    public string Secret { get; set; } = string.Empty;

    /// <summary>
    /// Previous signing key accepted during validation only until grace expiry.
    /// </summary>
    public string PreviousSecret { get; set; } = string.Empty;

    public string Issuer { get; set; } = "RemoteDesktop.Server";
    public string Audience { get; set; } = "RemoteDesktop.Client";
    /// <summary>
    /// Access tokens are short-lived, so keep this value small compared with the refresh lifetime
    /// in days.
    /// </summary>
    public int AccessTokenExpirationMinutes { get; set; } = 15;
    public int RefreshTokenExpirationDays { get; set; } = 7;

    /// <summary>
    /// Hours between key rotations (0 disables rotation).
    /// </summary>
    public int KeyRotationIntervalHours { get; set; }
}
