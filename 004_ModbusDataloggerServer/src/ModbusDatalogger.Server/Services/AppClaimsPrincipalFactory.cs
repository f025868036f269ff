using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Puts the app role on the signed-in principal (so [Authorize(Roles=...)] works), and marks a user
/// whom the sign-in policy requires to enrol in two-factor authentication.
/// </summary>
public sealed class AppClaimsPrincipalFactory(
    UserManager<ApplicationUser> users, RoleManager<IdentityRole> roles, IOptions<IdentityOptions> options,
    IIdentityPolicyService policy, IHttpContextAccessor http)
    : UserClaimsPrincipalFactory<ApplicationUser, IdentityRole>(users, roles, options)
{
    public const string MustEnrollMfaClaim = "torroria:must_enroll_mfa";

    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(ApplicationUser user)
    {
        var identity = await base.GenerateClaimsAsync(user);
        if (!string.IsNullOrEmpty(user.Role) && !identity.HasClaim(ClaimTypes.Role, user.Role))
            identity.AddClaim(new Claim(ClaimTypes.Role, user.Role));
        if (!user.TwoFactorEnabled && http.HttpContext is { } ctx && await policy.MfaRequiredAsync(user, ctx))
            identity.AddClaim(new Claim(MustEnrollMfaClaim, "1"));
        return identity;
    }
}
