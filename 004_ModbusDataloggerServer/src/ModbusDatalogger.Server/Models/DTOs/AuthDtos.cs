/*
 * Defines the request bodies for sign-in, password change and user creation, each checked by its
 * data annotations, and the user view sent back to the client. That view also says whether sign-in
 * is still waiting for a second factor or for two-factor enrolment.
 */
using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

public class UserInfoDto
{
    public string Id { get; set; } = "";
    public string UserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string Role { get; set; } = "";
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string AuthSource { get; set; } = "Local";
    public bool MfaEnabled { get; set; }
    /// <summary>The password was right; the sign-in waits for the second factor.</summary>
    public bool RequiresMfa { get; set; }
    /// <summary>The sign-in policy wants two-factor authentication and it is not set up yet.</summary>
    public bool MustEnrollMfa { get; set; }
}

public class LoginRequest
{
    [Required, MaxLength(256)] public string UserName { get; set; } = "";
    [Required, MaxLength(256)] public string Password { get; set; } = "";
}

public class ChangePasswordRequest
{
    [Required] public string CurrentPassword { get; set; } = "";
    [Required] public string NewPassword { get; set; } = "";
}

public class CreateUserRequest
{
    [Required, MaxLength(256)] public string UserName { get; set; } = "";
    [MaxLength(100)] public string DisplayName { get; set; } = "";
    [EmailAddress] public string? Email { get; set; }
    /// <summary>
    /// Only the exact strings Admin, Operator or Viewer match the pattern, and the match is
    /// case-sensitive, so "admin" fails validation; when a request leaves the role out, it stays
    /// Viewer.
    /// </summary>
    [Required, RegularExpression("^(Admin|Operator|Viewer)$")] public string Role { get; set; } = "Viewer";
    [Required] public string Password { get; set; } = "";
}
