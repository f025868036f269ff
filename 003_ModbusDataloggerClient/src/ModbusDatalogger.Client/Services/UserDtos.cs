/*
 * Shapes for the user accounts and their requests, API keys and browser push subscriptions.
 * UserInfo shows the account state, including its password and MFA flags. The create and update
 * requests carry only the fields each one may change.
 */
namespace ModbusDatalogger.Client.Services;

public class UserInfo
{
    public string Id { get; set; } = "";
    public string UserName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? Role { get; set; }
    public bool IsActive { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public bool MustChangePassword { get; set; }
    public bool MustEnrollMfa { get; set; }
    public bool RequiresMfa { get; set; }
    public bool MfaEnabled { get; set; }
    /// <summary>
    /// Accounts are Local unless the server names another source.
    /// </summary>
    public string AuthSource { get; set; } = "Local";
}

public class CreateUserRequest
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// A new user is a Viewer unless a role is given.
    /// </summary>
    public string Role { get; set; } = "Viewer";
}

public class UpdateUserRequest
{
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? Role { get; set; }
    /// <summary>
    /// IsActive and MustChangePassword are plain bools, so each update sends them and they cannot
    /// be left out.
    /// </summary>
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
}

public class CreatedApiKey
{
    /// <summary>
    /// Key carries the new key's text.
    /// </summary>
    public string Key { get; set; } = "";
}

public class PushSubscription
{
    public string Endpoint { get; set; } = "";
    /// <summary>
    /// P256dh and Auth are the browser's Web Push encryption key and auth secret for this endpoint.
    /// </summary>
    public string P256dh { get; set; } = "";
    public string Auth { get; set; } = "";
    /// <summary>
    /// Only alarms of High priority or above are pushed by default.
    /// </summary>
    public string MinPriority { get; set; } = "High";
}
