/*
 * Plain data classes for two-factor setup and code verification, recovery-code regeneration and
 * forgot-password requests; only the email field carries validation attributes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RemoteDesktop.Shared.Models;

public class Enable2FARequest
{
    public string Password { get; set; } = string.Empty;
}

public class TwoFactorSetupResponse
{
    public bool Success { get; set; }
    public string? Secret { get; set; }
    public string? QrCodeUri { get; set; }
    public string? ManualEntryKey { get; set; }
    public List<string>? RecoveryCodes { get; set; }
    public string? QrCodeImage { get; set; }
}

public class Verify2FARequest
{
    public string Code { get; set; } = string.Empty;
    public string? Secret { get; set; }
}

public class RegenerateRecoveryCodesRequest
{
    public string Password { get; set; } = string.Empty;
}

public class RecoveryCodesResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<string>? RecoveryCodes { get; set; }
    /// <summary>
    /// Kept apart from RecoveryCodes, which may be null, so a count can be reported without
    /// returning the codes.
    /// </summary>
    public int RemainingCodesCount { get; set; }
}

public class ForgotPasswordRequest
{
    /// <summary>
    /// Wherever data annotations are validated, an empty value, more than 256 characters or a
    /// malformed address is rejected.
    /// </summary>
    [Required]
    [MaxLength(256)]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;
}
