/*
 * Admin-only endpoints read and save the sign-in policy, and try a directory sign-in against
 * settings that have not been saved yet. Saves pass through the policy service along with the
 * caller's identity. The LDAP test builds a temporary settings object from the request and sends
 * it to the authenticator.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Sign-in &amp; identity policy (Admin only): how a new Active Directory or
/// OpenID Connect user becomes an app user, who is allowed to sign in at all,
/// and how this site finds the directory.
/// </summary>
[ApiController]
[Route("api/identity")]
[Authorize(Roles = "Admin")]
public class IdentityController : ControllerBase
{
    private readonly IIdentityPolicyService _policy;
    private readonly ILdapAuthenticator _ldap;

    public IdentityController(IIdentityPolicyService policy, ILdapAuthenticator ldap)
    {
        _policy = policy;
        _ldap = ldap;
    }

    [HttpGet("settings")]
    public async Task<ActionResult<ApiResponse<IdentitySettingsDto>>> Get()
        => Ok(ApiResponse<IdentitySettingsDto>.Ok(await _policy.GetSettingsDtoAsync()));

    [HttpPut("settings")]
    public async Task<ActionResult<ApiResponse<IdentitySettingsDto>>> Save([FromBody] IdentitySettingsDto dto)
    {
        try
        {
            // Who() supplies the acting user's id, name and remote IP alongside the settings.
            var saved = await _policy.SaveSettingsAsync(dto, Who());
            return Ok(ApiResponse<IdentitySettingsDto>.Ok(saved, "Sign-in policy saved."));
        }
        catch (ArgumentException ex)
        {
            // Validation errors still return HTTP 200, with a failed ApiResponse carrying the
            // message, so clients must check the response flag rather than the status code.
            return Ok(ApiResponse<IdentitySettingsDto>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Shares the "login" rate-limit policy because each call checks a real password.
    /// </summary>
    [HttpPost("ldap/test")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("login")]
    public async Task<ActionResult<ApiResponse<object>>> TestLdap([FromBody] LdapTestRequest req)
    {
        // Test with the settings currently in the form, so Admins can test before saving.
        await _policy.GetSettingsAsync();
        // Built only from the request and never stored; a leading '@' is trimmed, so "@corp.local"
        // becomes "corp.local".
        var probe = new Models.Entities.IdentitySettings
        {
            LdapServer = req.Settings.LdapServer,
            LdapPort = req.Settings.LdapPort,
            LdapSecurity = req.Settings.LdapSecurity,
            LdapDomain = req.Settings.LdapDomain.TrimStart('@'),
            LdapBaseDn = req.Settings.LdapBaseDn,
            LdapAdminGroups = req.Settings.LdapAdminGroups,
            LdapOperatorGroups = req.Settings.LdapOperatorGroups,
            LdapViewerGroups = req.Settings.LdapViewerGroups
        };
        // RequestAborted stops the directory call if the client disconnects.
        var r = await _ldap.AuthenticateAsync(req.UserName, req.Password, probe, HttpContext.RequestAborted);
        // ["A","B"] gives "A, B"; a null or empty list gives "none found".
        var groupList = r.Groups is { Count: > 0 } gs ? string.Join(", ", gs) : "none found";

        // A found UPN returns an Ok response even when Success is false (the message then starts
        // with the error); without a UPN the call fails with the error or a default text.
        return Ok(r.UserPrincipalName is not null
            ? ApiResponse<object>.Ok(new
            {
                r.UserPrincipalName,
                r.DisplayName,
                r.Email,
                r.Role,
                groups = r.Groups
            }, r.Success
                ? $"Signed in as {r.UserPrincipalName} → role {r.Role}. Groups: {groupList}."
                : r.Error + " Groups: " + groupList + ".")
            : ApiResponse<object>.Fail(r.Error ?? "Directory sign-in failed."));
    }

    /// <summary>
    /// Falls back to "UNKNOWN"/"Unknown" when claims are missing; the IP may be null.
    /// </summary>
    private UserContext Who() => new(
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN",
        User.Identity?.Name ?? "Unknown",
        HttpContext.Connection.RemoteIpAddress?.ToString());
}

/// <summary>
/// Request body holding the form's current settings plus the credentials to try, all defaulting to
/// non-null values.
/// </summary>
public class LdapTestRequest
{
    public IdentitySettingsDto Settings { get; set; } = new();
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}
