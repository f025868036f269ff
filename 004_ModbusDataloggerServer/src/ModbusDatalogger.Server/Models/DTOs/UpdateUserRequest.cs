using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>Lets an admin change another user's display name, email, role or active status
/// without deleting them. All fields are optional; only the fields present in the request
/// body change.</summary>
public class UpdateUserRequest
{
    [MaxLength(100)] public string? DisplayName { get; set; }
    [EmailAddress] public string? Email { get; set; }
    [RegularExpression("^(Admin|Operator|Viewer)$")] public string? Role { get; set; }
    public bool? IsActive { get; set; }     // false = disable sign-in (the row is kept)
    public bool? MustChangePassword { get; set; }
}
