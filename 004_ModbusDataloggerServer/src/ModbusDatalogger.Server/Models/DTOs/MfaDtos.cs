using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>
/// TOTP MFA. Second-factor code at /login from the user's authenticator app.
/// When <see cref="RecoveryCode"/> is true, <see cref="Code"/> is one of the
/// one-time recovery codes, not a fresh authenticator code.
/// </summary>
public class MfaLoginRequest
{
    [Required, MaxLength(32)] public string Code { get; set; } = "";
    public bool RecoveryCode { get; set; }
}

/// <summary>Just an authenticator-app code, for /enroll and /disable.</summary>
public class MfaCodeRequest
{
    [Required, MaxLength(16)] public string Code { get; set; } = "";
}
