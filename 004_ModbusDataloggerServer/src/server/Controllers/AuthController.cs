/*
 * Exposes the authentication API: password sign-in, directory (LDAP) sign-in, OpenID Connect
 * single sign-on, an authenticator-app second factor, and administrator user management. Each
 * sign-in path ends in one of two ways once the credentials are accepted. Either it issues the
 * two-factor cookie that LoginMfa later turns into a session, or it issues a full session through
 * SignInManager and then calls CompleteLoginAsync to stamp LastLoginAt and write the audit entry.
 * ProvisionExternalAsync mirrors directory and single sign-on users into local ApplicationUser
 * rows, matched by AuthSource and ExternalId, and resyncs their role on each login. Most failures
 * are answered with 200 and ApiResponse.Fail, while the single sign-on endpoints redirect to
 * /login with an sso or mfa query flag.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using QRCoder;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Routes resolve under api/auth. OidcLogin hard-codes /api/auth/oidc/complete as the
/// post-challenge redirect, so renaming the controller or its route breaks that callback.
/// </summary>
[ApiController]
[Microsoft.AspNetCore.Mvc.Route("api/[controller]")]
[RuntimeOperation]
public class AuthController : ControllerBase
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly IAuditLogService _audit;
    private readonly ILogger<AuthController> _logger;
    /// <summary>
    /// Supplies IdentitySettings (the LDAP and OIDC switches and role-mapping values) and decides
    /// per user and request whether two-factor authentication is required.
    /// </summary>
    private readonly IIdentityPolicyService _policy;
    /// <summary>
    /// Checks directory credentials and returns the user's display name, e-mail, principal name and
    /// mapped role, or an error text.
    /// </summary>
    private readonly ILdapAuthenticator _ldap;
    /// <summary>
    /// Only its DataDir is used, as the folder from which ChangePassword deletes the bootstrap
    /// password file.
    /// </summary>
    private readonly DatabaseInitializer _init;

    // The issuer shown by authenticator apps for the setup QR code.
    private const string Issuer = "Torroria SENTRIQ";

    /// <summary>
    /// All dependencies arrive through dependency injection. The controller itself holds no data
    /// between requests other than these services.
    /// </summary>
    public AuthController(UserManager<ApplicationUser> userManager, SignInManager<ApplicationUser> signInManager,
        IAuditLogService audit, ILogger<AuthController> logger, IIdentityPolicyService policy,
        ILdapAuthenticator ldap, DatabaseInitializer init)
    {
        _userManager = userManager; _signInManager = signInManager; _audit = audit; _logger = logger;
        _policy = policy; _ldap = ldap; _init = init;
    }

    /// <summary>
    /// Checks run in a fixed order: directory routing, unknown or inactive user, single sign-on
    /// account, lockout, and only then the password. Unknown and inactive users get the same text
    /// as a wrong password.
    /// </summary>
    [HttpPost("login")]
    [EnableRateLimiting("login")]
    [AllowAnonymous]
    public async Task<ActionResult<ApiResponse<UserInfoDto>>> Login([FromBody] LoginRequest request)
    {
        var settings = await _policy.GetSettingsAsync();
        var user = await _userManager.FindByNameAsync(request.UserName);

        // Directory sign-in. When the directory is enabled, unknown users and directory users
        // sign in against it. Users that only exist locally (e.g. the bootstrap administrator)
        // keep signing in locally.
        if (settings.LdapEnabled && (user == null || user.AuthSource == "Ldap"))
            return await LdapLoginAsync(request, settings);

        // Reached only when the directory is off, or when the name belongs to a non-directory
        // account. An inactive existing account is audited as "User not found" with UNKNOWN as its
        // id, the same as a name that does not exist.
        if (user == null || !user.IsActive)
        {
            await _audit.LogAsync("UNKNOWN", request.UserName, "Login Failed: User not found", "Login", null, null, null, null, GetIp(), null);
            return Ok(ApiResponse<UserInfoDto>.Fail("Invalid username or password"));
        }

        // Single sign-on accounts are created without a password. They are turned away here,
        // before the lockout check or PasswordSignInAsync could count the attempt against them.
        if (user.AuthSource == "Oidc")
            return Ok(ApiResponse<UserInfoDto>.Fail("This account signs in with single sign-on. Use the single sign-on button."));

        // Check the lock state first, so a locked account is refused before its password is checked.
        if (await _userManager.IsLockedOutAsync(user))
        {
            await _audit.LogAsync(user.Id, user.UserName, "Login Failed: Account locked", "Login", null, null, null, null, GetIp(), null);
            return Ok(ApiResponse<UserInfoDto>.Fail("Account is locked. Try again later."));
        }

        // With lockoutOnFailure true, each wrong password raises the access-failed count. When
        // that count reaches the configured maximum, the account locks and IsLockedOut is set,
        // which selects the locked message below.
        var result = await _signInManager.PasswordSignInAsync(user, request.Password, isPersistent: false, lockoutOnFailure: true);
        // RequiresTwoFactor means the password was correct and SignInManager has issued its
        // two-factor cookie but no session yet. The client must follow up with login/mfa, which
        // reads that cookie.
        if (result.RequiresTwoFactor)
            return Ok(ApiResponse<UserInfoDto>.Ok(new UserInfoDto { UserName = user.UserName!, RequiresMfa = true },
                "Enter the 6-digit code from your authenticator app."));
        if (!result.Succeeded)
        {
            await _audit.LogAsync(user.Id, user.UserName, "Login Failed: Invalid password", "Login", null, null, null, null, GetIp(), null);
            return Ok(ApiResponse<UserInfoDto>.Fail(result.IsLockedOut ? "Account is locked. Try again later." : "Invalid username or password"));
        }

        // Runs before MapUserAsync so the returned LastLoginAt already shows this login.
        // afterLogin makes MapUserAsync ask the policy directly whether enrolment is required.
        await CompleteLoginAsync(user, "Login Successful");
        var dto = await MapUserAsync(user, afterLogin: true);
        return Ok(ApiResponse<UserInfoDto>.Ok(dto, "Success"));
    }

    /// <summary>
    /// Second step for all three sign-in kinds. The pending user comes from the two-factor cookie
    /// set by PasswordSignInAsync or by BeginTwoFactorAsync, not from anything in the request body.
    /// </summary>
    [HttpPost("login/mfa")]
    [EnableRateLimiting("login")]
    [AllowAnonymous]
    public async Task<ActionResult<ApiResponse<UserInfoDto>>> LoginMfa([FromBody] MfaLoginRequest request)
    {
        // Null when that cookie is missing or has expired, for example when the code is entered
        // long after the password.
        var user = await _signInManager.GetTwoFactorAuthenticationUserAsync();
        if (user == null)
            return Ok(ApiResponse<UserInfoDto>.Fail("The sign-in has expired. Enter your user name and password again."));

        // Authenticator codes lose spaces and hyphens, so "123 456" and "123-456" both become
        // "123456". Recovery codes lose only spaces, so any hyphen in them is kept.
        var input = request.RecoveryCode ? request.Code.Trim().Replace(" ", "") : request.Code.Replace(" ", "").Replace("-", "");
        // rememberClient is false, so no remember-this-browser cookie is set and every later
        // sign-in asks for a code again.
        var result = request.RecoveryCode
            ? await _signInManager.TwoFactorRecoveryCodeSignInAsync(input)
            : await _signInManager.TwoFactorAuthenticatorSignInAsync(input, isPersistent: false, rememberClient: false);

        if (result.Succeeded)
        {
            // On success SignInManager has already replaced the two-factor cookie with the full
            // session. CompleteLoginAsync only records the login and names which kind of second
            // factor was used.
            await CompleteLoginAsync(user, request.RecoveryCode ? "Login Successful (recovery code)" : "Login Successful (2FA)");
            var dto = await MapUserAsync(user, afterLogin: true);
            return Ok(ApiResponse<UserInfoDto>.Ok(dto, "Success"));
        }
        // The message is chosen in priority order. A lockout wins over everything, then
        // recovery-code mode, then the clock-skew hint for authenticator codes.
        await _audit.LogAsync(user.Id, user.UserName, result.IsLockedOut ? "Login Failed: 2FA, account locked" : "Login Failed: Invalid 2FA code",
            "Login", null, null, null, null, GetIp(), null);
        return Ok(ApiResponse<UserInfoDto>.Fail(
            result.IsLockedOut ? "Account is locked after repeated failures. Try again later."
            : request.RecoveryCode ? "That recovery code is not valid (each code works once)."
            : "Invalid code. Check the time on your phone and try again."));
    }

    /// <summary>Which sign-in methods the login screen should offer.</summary>
    [HttpGet("providers")]
    [AllowAnonymous]
    public async Task<ActionResult<ApiResponse<AuthProvidersDto>>> Providers()
    {
        // The domain and button text are sent as empty strings whenever their feature is off, so
        // the login screen gets no details of a disabled method.
        var settings = await _policy.GetSettingsAsync();
        return Ok(ApiResponse<AuthProvidersDto>.Ok(new AuthProvidersDto
        {
            LdapEnabled = settings.LdapEnabled,
            LdapDomain = settings.LdapEnabled ? settings.LdapDomain : "",
            OidcEnabled = settings.OidcEnabled,
            OidcButtonText = settings.OidcEnabled ? settings.OidcButtonText : ""
        }, "Success"));
    }

    [HttpPost("logout")]
    [Authorize]
    public async Task<ActionResult<ApiResponse>> Logout()
    {
        // Read before SignOutAsync so the audit entry still names the account whose session ended.
        // Anonymous fallbacks keep the audit call working even without the claims.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        await _signInManager.SignOutAsync();
        await _audit.LogAsync(userId, userName, "Logout", "Login", null, null, null, null, GetIp(), null);
        return Ok(ApiResponse.Ok("Logged out"));
    }

    [HttpGet("me")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<UserInfoDto>>> GetCurrentUser()
    {
        // Returns null when no stored user matches the id claim in the cookie. Without afterLogin,
        // MapUserAsync takes the enrolment flag from the cookie claims instead of asking the
        // policy again.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse<UserInfoDto>.Fail("Not authenticated"));
        var dto = await MapUserAsync(user);
        return Ok(ApiResponse<UserInfoDto>.Ok(dto, "Success"));
    }

    [HttpPost("change-password")]
    [Authorize]
    public async Task<ActionResult<ApiResponse>> ChangePassword([FromBody] ChangePasswordRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse.Fail("Not authenticated"));
        // Only locally hashed accounts can change their password here. Directory and single
        // sign-on accounts are refused before the current password is ever checked.
        if (user.AuthSource != "Local")
            return Ok(ApiResponse.Fail("This account's password is managed by your directory / single sign-on provider."));
        // Checks the current password and runs the configured password validators. All failure
        // descriptions are joined with "; " into one message.
        var result = await _userManager.ChangePasswordAsync(user, request.CurrentPassword, request.NewPassword);
        if (!result.Succeeded)
        {
            var errors = string.Join("; ", result.Errors.Select(e => e.Description));
            return Ok(ApiResponse.Fail(errors));
        }
        // Clears the flag that CreateUser sets on every new account.
        user.MustChangePassword = false;
        await _userManager.UpdateAsync(user);
        // Changing the password invalidates the current cookie's security stamp; sign in again to keep the session.
        await _signInManager.SignOutAsync();
        await _signInManager.SignInAsync(user, isPersistent: false);
        // Runs after any successful local password change, whichever user made it.
        BootstrapPassword.Delete(_init.DataDir);
        await _audit.LogAsync(user.Id, user.UserName, "Password Changed", "Login", null, null, null, null, GetIp(), null);
        return Ok(ApiResponse.Ok("Password changed successfully"));
    }

    // ========================================================================
    // TWO-FACTOR AUTHENTICATION (an authenticator app, e.g. Microsoft or Google Authenticator)
    // ========================================================================

    [HttpGet("mfa")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<MfaStatusDto>>> MfaStatus()
    {
        // RecoveryCodesLeft is 0 without a store query when two-factor is off. Required comes from
        // the policy, which is given the current HttpContext as well as the user.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse<MfaStatusDto>.Fail("Not authenticated"));
        var status = new MfaStatusDto
        {
            Enabled = user.TwoFactorEnabled,
            Required = await _policy.MfaRequiredAsync(user, HttpContext),
            RecoveryCodesLeft = user.TwoFactorEnabled ? await _userManager.CountRecoveryCodesAsync(user) : 0,
            AuthSource = user.AuthSource
        };
        return Ok(ApiResponse<MfaStatusDto>.Ok(status, "Success"));
    }

    /// <summary>
    /// Starts (or re-starts) enrolment: creates a fresh authenticator key and returns the setup
    /// details. Two-factor authentication stays switched off until the first correct code is
    /// entered in <see cref="MfaEnable"/>, so an abandoned enrolment changes nothing.
    /// </summary>
    [HttpPost("mfa/setup")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<MfaSetupDto>>> MfaSetup()
    {
        // The summary above this method explains enrolment. The guards below decide whether a new
        // key may be created at all.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse<MfaSetupDto>.Fail("Not authenticated"));
        // Refused while two-factor is on, because ResetAuthenticatorKeyAsync would replace the key
        // the user's authenticator app is currently generating codes from.
        if (user.TwoFactorEnabled)
            return Ok(ApiResponse<MfaSetupDto>.Fail("Two-factor authentication is already on. Turn it off first to move to a new phone."));
        if (user.AuthSource == "Oidc")
            return Ok(ApiResponse<MfaSetupDto>.Fail("Single sign-on accounts use the identity provider's two-factor authentication."));

        await _userManager.ResetAuthenticatorKeyAsync(user);
        // An unset key becomes an empty string, which leaves the secret parameter in the URI
        // empty.
        var key = await _userManager.GetAuthenticatorKeyAsync(user) ?? "";
        var account = UrlEncoder.Default.Encode($"{Issuer}:{user.UserName}");
        // A standard otpauth TOTP URI with the base32 key from Identity, 6 digits and a 30-second
        // period. The account label and the issuer are both URL-encoded.
        var uri = $"otpauth://totp/{account}?secret={key}&issuer={UrlEncoder.Default.Encode(Issuer)}&digits=6&period=30";
        // QR code at error-correction level M, drawn as SVG with 5 pixels per module. The
        // generator and the code data are both disposed when the method returns.
        using var qrGenerator = new QRCodeGenerator();
        using var qrData = qrGenerator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        var svg = new SvgQRCode(qrData).GetGraphic(5);
        // SharedKey splits the key into groups of four and lower-cases it. For a 10-character key
        // "ABCDEFGHIJ" there are (10+3)/4 = 3 groups, the last one Min(4, 10-8) = 2 long, giving
        // "abcd efgh ij".
        return Ok(ApiResponse<MfaSetupDto>.Ok(new MfaSetupDto
        {
            SharedKey = string.Join(" ", Enumerable.Range(0, (key.Length + 3) / 4).Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4)))).ToLowerInvariant(),
            AuthenticatorUri = uri,
            QrSvg = svg
        }, "Success"));
    }

    [HttpPost("mfa/enable")]
    [Authorize, EnableRateLimiting("login")]
    public async Task<ActionResult<ApiResponse<MfaEnabledDto>>> MfaEnable([FromBody] MfaCodeRequest request)
    {
        // Verifies the code against the key created by MfaSetup. Two-factor is switched on only
        // after a correct code, so a wrong code leaves the account unchanged.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse<MfaEnabledDto>.Fail("Not authenticated"));
        var code = request.Code.Replace(" ", "").Replace("-", "");
        var valid = await _userManager.VerifyTwoFactorTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, code);
        if (!valid)
            return Ok(ApiResponse<MfaEnabledDto>.Fail("That code is not correct. Check the time on your phone and enter the current 6-digit code."));
        await _userManager.SetTwoFactorEnabledAsync(user, true);
        // Generates 10 recovery codes that replace any earlier set. A null result from Identity
        // becomes an empty list.
        var codes = (await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 10)) is { } c ? c.ToList() : new List<string>();
        await _audit.LogAsync(user.Id, user.UserName, "Two-Factor Authentication Enabled", "Security", null, null, null, null, GetIp(), null);
        // Refresh the cookie so the new TwoFactorEnabled state applies to the current session
        // rather than waiting for re-login.
        await _signInManager.SignOutAsync();
        // Completes the sign-out and sign-in pair from the comment above, issuing a new cookie
        // without asking for the password again.
        await _signInManager.SignInAsync(user, isPersistent: false);
        return Ok(ApiResponse<MfaEnabledDto>.Ok(new MfaEnabledDto { RecoveryCodes = codes },
            "Two-factor authentication is on. Store the recovery codes somewhere safe."));
    }

    [HttpPost("mfa/disable")]
    [Authorize, EnableRateLimiting("login")]
    public async Task<ActionResult<ApiResponse>> MfaDisable([FromBody] MfaPasswordRequest request)
    {
        // Returns success if two-factor is already off. The policy check comes before the password
        // check, so a user who must keep two-factor never has a password tested here.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse.Fail("Not authenticated"));
        if (!user.TwoFactorEnabled)
            return Ok(ApiResponse.Ok("Two-factor authentication is already off."));
        // A person who has been told they have to use two-factor authentication cannot switch
        // it off without an administrator.
        if (await _policy.MfaRequiredAsync(user, HttpContext))
            return Ok(ApiResponse.Fail("The sign-in policy requires two-factor authentication for your account here."));
        // VerifyPasswordAsync checks against the account's own source and always fails for single
        // sign-on accounts, so those accounts cannot switch two-factor off here.
        var valid = await VerifyPasswordAsync(user, request.Password ?? "");
        if (!valid)
        {
            // A wrong password counts towards lockout just as it does at login, so this endpoint
            // cannot be used for unlimited password guessing.
            await _userManager.AccessFailedAsync(user);
            return Ok(ApiResponse.Fail("Password incorrect."));
        }
        await _userManager.SetTwoFactorEnabledAsync(user, false);
        await _userManager.ResetAuthenticatorKeyAsync(user);   // so switching back on always means a fresh setup
        await _audit.LogAsync(user.Id, user.UserName, "Two-Factor Authentication Disabled", "Security", null, null, null, null, GetIp(), null);
        return Ok(ApiResponse.Ok("Two-factor authentication is off."));
    }

    [HttpPost("mfa/recovery-codes")]
    [Authorize, EnableRateLimiting("login")]
    public async Task<ActionResult<ApiResponse<MfaEnabledDto>>> MfaNewRecoveryCodes([FromBody] MfaCodeRequest request)
    {
        // Needs a current authenticator code, not a recovery code. The new 10 codes replace the
        // whole previous set.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized(ApiResponse<MfaEnabledDto>.Fail("Not authenticated"));
        if (!user.TwoFactorEnabled)
            return Ok(ApiResponse<MfaEnabledDto>.Fail("Two-factor authentication is not on."));
        var code = request.Code.Replace(" ", "").Replace("-", "");
        var valid = await _userManager.VerifyTwoFactorTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, code);
        if (!valid)
            return Ok(ApiResponse<MfaEnabledDto>.Fail("That code is not right."));
        var codes = (await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 10)) is { } c ? c.ToList() : new List<string>();
        await _audit.LogAsync(user.Id, user.UserName, "Two-Factor Recovery Codes Regenerated", "Security", null, null, null, null, GetIp(), null);
        return Ok(ApiResponse<MfaEnabledDto>.Ok(new MfaEnabledDto { RecoveryCodes = codes }, "New recovery codes generated. The old ones no longer work."));
    }

    /// <summary>Administrator action: reset a user's two-factor authentication (e.g. they lost their phone).</summary>
    [HttpPost("users/{id}/mfa/reset")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<UserInfoDto>>> ResetUserMfa(string id)
    {
        // Runs whether or not two-factor was on. Disabling it, resetting the key and refreshing
        // the stamp together force the user through a fresh setup after their next sign-in.
        var user = await _userManager.FindByIdAsync(id);
        if (user == null) return NotFound(ApiResponse<UserInfoDto>.Fail("User not found"));
        await _userManager.SetTwoFactorEnabledAsync(user, false);
        await _userManager.ResetAuthenticatorKeyAsync(user);
        await _userManager.UpdateSecurityStampAsync(user);   // ends any existing sessions
        // The audit actor is the administrator, and the target user's id is recorded as the
        // entity. The text "TwoFactorEnabled=false" is stored as the new value.
        await _audit.LogAsync(User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", User.Identity?.Name ?? "Unknown",
            "Two-Factor Reset: " + user.UserName, "Security", "User", user.Id, null, "TwoFactorEnabled=false", GetIp(), null);
        var dto = await MapUserAsync(user);
        return Ok(ApiResponse<UserInfoDto>.Ok(dto, "Two-factor authentication reset for " + user.UserName + "."));
    }

    // ========================================================================
    // SINGLE SIGN-ON (OpenID Connect) and DIRECTORY (LDAP) HELPERS
    // ========================================================================

    [HttpGet("oidc/login")]
    [AllowAnonymous]
    public async Task<IActionResult> OidcLogin([FromQuery] string returnUrl)
    {
        // Returns 404 while single sign-on is off. The options are read for the scheme named
        // "oidc", the same name passed to Challenge below.
        var settings = await _policy.GetSettingsAsync();
        if (!settings.OidcEnabled) return NotFound();
        var oidc = HttpContext.RequestServices.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get("oidc");
        // Make sure the identity provider can actually be reached. If it cannot, send the
        // person back to the login screen with a clear message instead of the authentication
        // library's error page.
        try
        {
            // Fetches the provider's discovery document, or returns it from the manager's cache. A
            // client disconnect cancels the fetch through RequestAborted; that exception is also
            // caught here and leads to the same redirect.
            if (oidc.ConfigurationManager != null)
                await oidc.ConfigurationManager.GetConfigurationAsync(HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Single sign-on: the identity provider {Authority} could not be reached", oidc.Authority);
            return Redirect("/login?sso=unreachable");
        }
        // IsLocalUrl rejects absolute URLs and protocol-relative "//host" forms, and null or empty
        // returns fall back to "/". The return target therefore always stays on this site.
        var returnTo = Url.IsLocalUrl(returnUrl) ? returnUrl : "/";
        var props = new AuthenticationProperties
        {
            RedirectUri = "/api/auth/oidc/complete?returnUrl=" + Uri.EscapeDataString(returnTo)
        };
        // Sends the browser to the provider. After the callback, the pipeline signs the result
        // into the external scheme and redirects to oidc/complete.
        return Challenge(props, "oidc");
    }

    [HttpGet("oidc/complete")]
    [AllowAnonymous]
    public async Task<IActionResult> OidcComplete([FromQuery] string returnUrl)
    {
        var settings = await _policy.GetSettingsAsync();
        // "External" is the cookie the authentication pipeline already signed the person in
        // with — it is only a holding scheme while securing the callback, so read the new
        // principal and get rid of it straight away.
        var ext = await HttpContext.AuthenticateAsync(IdentityConstants.ExternalScheme);
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
        // Settings are checked again because single sign-on may have been switched off while the
        // person was at the provider.
        if (!settings.OidcEnabled || ext.Principal == null)
            return Redirect("/login?sso=failed");

        var principal = ext.Principal;
        // The subject becomes ExternalId and identifies the account on later logins. The claims
        // are tried in order: "sub", then NameIdentifier, then "oid". If none is present, the
        // login fails.
        var sub = principal.FindFirstValue("sub") ?? principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? principal.FindFirstValue("oid");
        if (string.IsNullOrEmpty(sub))
            return Redirect("/login?sso=failed");

        var email = principal.FindFirstValue("email") ?? principal.FindFirstValue(ClaimTypes.Email);
        // User name comes from preferred_username, then e-mail, then subject. With no
        // preferred_username but an e-mail claim, the e-mail becomes the user name, and the
        // display name falls back to it too.
        var userName = principal.FindFirstValue("preferred_username") ?? email ?? sub;
        var displayName = principal.FindFirstValue("name") ?? userName;

        // Every claim of the configured role type, "groups" or Role is passed to MapRole, which
        // checks the values against the admin, operator and viewer lists and returns one role or
        // null.
        var groups = principal.Claims
            .Where(c => c.Type == settings.OidcRoleClaim || c.Type == "groups" || c.Type == ClaimTypes.Role)
            .Select(c => c.Value);
        var role = IdentityPolicyService.MapRole(groups, settings.OidcAdminValues, settings.OidcOperatorValues, settings.OidcViewerValues);
        // Without a mapped role the login stops before any local account is created or changed.
        if (role == null)
        {
            await _audit.LogAsync("UNKNOWN", userName, "Login Failed: SSO user has no mapped role", "Login", null, null, null, null, GetIp(), null);
            return Redirect("/login?sso=denied");
        }

        // Existing single sign-on accounts are matched by subject, not by user name.
        var existing = _userManager.Users.FirstOrDefault(u => u.AuthSource == "Oidc" && u.ExternalId == sub);
        var (user, error) = await ProvisionExternalAsync(existing, "Oidc", sub, userName, displayName, email, role);
        if (error != null || user == null)
        {
            await _audit.LogAsync("UNKNOWN", userName, "Login Failed: SSO: " + error, "Login", null, null, null, null, GetIp(), null);
            return Redirect("/login?sso=failed");
        }
        // Checked after provisioning, so a disabled account still has its role and details synced
        // but receives no session.
        if (!user.IsActive) return Redirect("/login?sso=disabled");

        // A person with two-factor authentication switched on still has to prove it here, so
        // the session becomes a partial one that the MFA step upgrades.
        if (user.TwoFactorEnabled)
        {
            // Issues only the two-factor cookie. The login screen then shows the code prompt and
            // submits it to login/mfa.
            await BeginTwoFactorAsync(user);
            return Redirect("/login?mfa=1");
        }

        // authenticationMethod records "oidc" on the session. LocalRedirect throws for non-local
        // targets, so returnUrl is checked again here because it arrives again from the query.
        await _signInManager.SignInAsync(user, isPersistent: false, authenticationMethod: "oidc");
        await CompleteLoginAsync(user, "Login Successful (SSO)");
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
    }

    // ========================================================================
    // USER MANAGEMENT (Admin Only)
    // ========================================================================

    [HttpGet("users")]
    [Authorize(Roles = "Admin")]
    public ActionResult<ApiResponse<List<UserInfoDto>>> GetUsers()
    {
        // Loads every user into memory. MapUser never sets MustEnrollMfa, so it keeps its default
        // in this list.
        var users = _userManager.Users.ToList();
        var dtos = users.Select(MapUser).ToList();
        return Ok(ApiResponse<List<UserInfoDto>>.Ok(dtos, "Success"));
    }

    [HttpPost("users")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<UserInfoDto>>> CreateUser([FromBody] CreateUserRequest request)
    {
        // The role is stored twice: in the Role column here and as an Identity role membership
        // after creation. Every new account must change its password at first sign-in.
        var user = new ApplicationUser
        {
            UserName = request.UserName,
            DisplayName = request.DisplayName,
            Email = request.Email,
            Role = request.Role,
            IsActive = true,
            MustChangePassword = true, // Force change for new users
            CreatedAt = DateTime.UtcNow
        };

        // Hashes the password and runs the user and password validators. A duplicate user name or
        // a weak password fails here, and the joined error descriptions are returned.
        var result = await _userManager.CreateAsync(user, request.Password);
        if (!result.Succeeded)
        {
            var errors = string.Join("; ", result.Errors.Select(e => e.Description));
            return Ok(ApiResponse<UserInfoDto>.Fail(errors));
        }

        await _userManager.AddToRoleAsync(user, request.Role);

        var actorId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var actorName = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(actorId, actorName, "User Created: " + user.UserName, "Config", "User", user.Id, null,
            $"Role={request.Role}", GetIp(), null);

        return Ok(ApiResponse<UserInfoDto>.Ok(MapUser(user), "Success"));
    }

    [HttpPut("users/{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<UserInfoDto>>> UpdateUser(string id, [FromBody] UpdateUserRequest request)
    {
        var user = await _userManager.FindByIdAsync(id);
        if (user == null) return NotFound(ApiResponse<UserInfoDto>.Fail("User not found"));

        // && binds tighter than ||, so this reads Role == "Admin" || (Role == null && user.Role ==
        // "Admin"). An active admin moved to "Operator" ends up false and falls into the
        // last-admin check below, as does one deactivated with Role left null.
        bool adminEndsUp = request.Role == "Admin" || request.Role == null && user.Role == "Admin";
        bool adminEndsActive = adminEndsUp && (request.IsActive ?? user.IsActive);
        if (user.Role == "Admin" && user.IsActive && !adminEndsActive)
        {
            // Any other active account whose Role column is Admin is enough. Identity role
            // membership is not consulted.
            bool otherAdmin = _userManager.Users.Any(u => u.Id != user.Id && u.Role == "Admin" && u.IsActive);
            if (!otherAdmin)
                return Ok(ApiResponse<UserInfoDto>.Fail("This is the last active administrator. Create another administrator first."));
        }

        // Each entry reads "Field: old → new". The list serves both as the audit detail and as the
        // trigger for the security-stamp refresh below.
        var changes = new System.Collections.Generic.List<string>();

        // A null field in the request means leave it unchanged. A field is written and recorded
        // only when it differs from the stored value.
        if (request.DisplayName != null && request.DisplayName != user.DisplayName)
        {
            changes.Add($"DisplayName: {user.DisplayName} → {request.DisplayName}");
            user.DisplayName = request.DisplayName;
        }
        if (request.Email != null && request.Email != user.Email)
        {
            changes.Add($"Email: {user.Email} → {request.Email}");
            user.Email = request.Email;
        }
        if (request.Role != null && request.Role != user.Role)
        {
            changes.Add($"Role: {user.Role} → {request.Role}");
            // Every existing Identity role is removed before the new one is added, so the account
            // keeps exactly one role, matching the Role column.
            var roles = await _userManager.GetRolesAsync(user);
            if (roles.Any()) await _userManager.RemoveFromRolesAsync(user, roles);
            await _userManager.AddToRoleAsync(user, request.Role);
            user.Role = request.Role;
        }
        if (request.IsActive.HasValue && request.IsActive.Value != user.IsActive)
        {
            changes.Add($"IsActive: {user.IsActive} → {request.IsActive.Value}");
            user.IsActive = request.IsActive.Value;
        }
        if (request.MustChangePassword.HasValue && request.MustChangePassword.Value != user.MustChangePassword)
        {
            changes.Add($"MustChangePassword: {user.MustChangePassword} → {request.MustChangePassword.Value}");
            user.MustChangePassword = request.MustChangePassword.Value;
        }

        // Changes are matched by their text prefix. Only IsActive, Role and MustChangePassword
        // edits refresh the stamp and end the account's existing sessions; display-name and e-mail
        // edits leave them signed in.
        var result = await _userManager.UpdateAsync(user);
        if (result.Succeeded)
        {
            // A changed role or deactivation revokes the cookies already issued to this account.
            if (changes.Any(c => c.StartsWith("IsActive") || c.StartsWith("Role") || c.StartsWith("MustChange")))
                await _userManager.UpdateSecurityStampAsync(user);
        }

        if (!result.Succeeded)
        {
            var errors = string.Join("; ", result.Errors.Select(e => e.Description));
            return Ok(ApiResponse<UserInfoDto>.Fail(errors));
        }

        if (changes.Any())
        {
            var actorId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
            var actorName = User.Identity?.Name ?? "Unknown";
            // The changed-fields argument keeps only the text before the arrow, for example "Role,
            // IsActive". The full "old → new" strings go in the next argument.
            await _audit.LogAsync(actorId, actorName, "User Updated: " + user.UserName, "Config", "User", user.Id,
                string.Join(", ", changes.Select(c => c.Split(" → ")[0])), string.Join(", ", changes), GetIp(), null);
        }

        return Ok(ApiResponse<UserInfoDto>.Ok(MapUser(user), "Success"));
    }

    /// <summary>
    /// Null when the connection has no remote address. This value is passed with every audit entry.
    /// </summary>
    private string? GetIp() => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// A plain copy of stored fields with no policy lookup.
    /// </summary>
    private static UserInfoDto MapUser(ApplicationUser user) => new()
    {
        Id = user.Id,
        UserName = user.UserName ?? "",
        DisplayName = user.DisplayName,
        Email = user.Email,
        Role = user.Role,
        IsActive = user.IsActive,
        MustChangePassword = user.MustChangePassword,
        LastLoginAt = user.LastLoginAt,
        CreatedAt = user.CreatedAt,
        AuthSource = user.AuthSource,
        MfaEnabled = user.TwoFactorEnabled
    };

    /// <summary>
    /// When two-factor is already on, the result is false without consulting anything. Otherwise a
    /// login asks the policy directly, and any other call reads a must-enroll claim equal to "1"
    /// from the current cookie principal.
    /// </summary>
    private async Task<UserInfoDto> MapUserAsync(ApplicationUser user, bool afterLogin = false)
    {
        var dto = MapUser(user);
        dto.MustEnrollMfa = !user.TwoFactorEnabled && (afterLogin
            ? await _policy.MfaRequiredAsync(user, HttpContext)
            : User.HasClaim("torroria:must_enroll_mfa", "1"));
        return dto;
    }

    /// <summary>
    /// Records a successful login and writes the audit entry that marks it.
    /// </summary>
    private async Task CompleteLoginAsync(ApplicationUser user, string action)
    {
        // Persists the new LastLoginAt before writing the audit entry. Every successful path calls
        // this after the session has been issued.
        user.LastLoginAt = DateTime.UtcNow;
        await _userManager.UpdateAsync(user);
        await _audit.LogAsync(user.Id, user.UserName, action, "Login", null, null, null, null, GetIp(), null);
    }

    /// <summary>
    /// Signs a person in with their directory (LDAP) account. No password hash is computed or
    /// stored — directory users are provisioned once the directory accepts their password.
    /// </summary>
    private async Task<ActionResult<ApiResponse<UserInfoDto>>> LdapLoginAsync(LoginRequest request, IdentitySettings settings)
    {
        // Reduces the input to a bare account name: "DOMAIN\name" and "name@domain" both become
        // "name", and "DOMAIN\name@x" becomes "name" as well.
        var account = request.UserName.Contains('\\') ? request.UserName[(request.UserName.IndexOf('\\') + 1)..] : request.UserName;
        account = account.Split('@')[0];

        // A locked local account is refused, and a wrong directory password counts towards
        // the local account's lockout.
        var existing = await _userManager.FindByNameAsync(account);
        // A same-named local or single sign-on account blocks directory sign-in entirely, and the
        // caller sees the same text as for a wrong password.
        if (existing != null && existing.AuthSource != "Ldap")
            return Ok(ApiResponse<UserInfoDto>.Fail("Invalid username or password")); // never fall back to local auth for a directory login
        if (existing != null && await _userManager.IsLockedOutAsync(existing))
            return Ok(ApiResponse<UserInfoDto>.Fail("Account is locked. Try again later."));

        // The unstripped name as typed is passed to the directory. The lockout check above was
        // against the stripped name.
        var result = await _ldap.AuthenticateAsync(request.UserName, request.Password, settings, HttpContext.RequestAborted);
        if (!result.Success)
        {
            // Only an existing local row can count the failure. A first-time user with a wrong
            // password leaves nothing behind except the audit entry.
            if (existing != null)
                await _userManager.AccessFailedAsync(existing);
            await _audit.LogAsync(existing?.Id ?? "UNKNOWN", request.UserName, "Login Failed: Directory: " + result.Error, "Login", null, null, null, null, GetIp(), null);
            // The directory's own error text, when present, is shown to the user.
            return Ok(ApiResponse<UserInfoDto>.Fail(result.Error ?? "Invalid username or password"));
        }

        // ExternalId is the principal name from the directory, or the bare account name when none
        // is returned. The role comes from the directory result and is synced on every login.
        var (user, error) = await ProvisionExternalAsync(existing, "Ldap", result.UserPrincipalName ?? account, account,
            result.DisplayName ?? account, result.Email, result.Role);
        if (error != null || user == null) return Ok(ApiResponse<UserInfoDto>.Fail(error ?? "Unable to sign in"));
        if (!user.IsActive) return Ok(ApiResponse<UserInfoDto>.Fail("This account has been disabled in SENTRIQ."));
        // Clears the failure count once the directory accepts the password, before any second
        // factor is asked for.
        await _userManager.ResetAccessFailedCountAsync(user);

        // Two-factor authentication applies to directory accounts too.
        if (user.TwoFactorEnabled)
        {
            // Directory accounts with two-factor on get only the two-factor cookie here. The
            // client then completes the login through login/mfa, the same as after a password
            // login.
            await BeginTwoFactorAsync(user);
            return Ok(ApiResponse<UserInfoDto>.Ok(new UserInfoDto { UserName = user.UserName!, RequiresMfa = true },
                "Enter the 6-digit code from your authenticator app."));
        }

        // authenticationMethod records "ldap" on the session. LastLoginAt and the audit entry are
        // written only after the cookie is issued.
        await _signInManager.SignInAsync(user, isPersistent: false, authenticationMethod: "ldap");
        await CompleteLoginAsync(user, "Login Successful (directory)");
        var dto = await MapUserAsync(user, afterLogin: true);
        return Ok(ApiResponse<UserInfoDto>.Ok(dto, "Success"));
    }

    /// <summary>
    /// Finds or creates the local account a directory / single sign-on user signs in as, and
    /// keeps its role in step with the directory group it belongs to. No password is stored or
    /// hashed; the directory (or the identity provider) does the checking.
    /// </summary>
    private async Task<(ApplicationUser? User, string? Error)> ProvisionExternalAsync(
        ApplicationUser? existing, string source, string externalId, string userName, string displayName, string? email, string role)
    {
        // A new external user whose name is already taken by any account, whatever its source, is
        // refused rather than linked to it. CreateAsync without a password stores no hash.
        if (existing == null)
        {
            if (await _userManager.FindByNameAsync(userName) != null)
                return (null, $"A local account named '{userName}' already exists. Ask an administrator to rename it.");
            var user = new ApplicationUser
            {
                UserName = userName,
                DisplayName = displayName,
                Email = email,
                Role = role,
                IsActive = true,
                MustChangePassword = false,
                CreatedAt = DateTime.UtcNow,
                AuthSource = source,
                ExternalId = externalId
            };
            var created = await _userManager.CreateAsync(user);
            if (!created.Succeeded) return (null, string.Join("; ", created.Errors.Select(e => e.Description)));
            await _userManager.AddToRoleAsync(user, role);
            // Audited with "SYSTEM" as the actor id and the source name in the user-name field.
            await _audit.LogAsync("SYSTEM", source, $"User Provisioned ({source}): {userName}", "Config", "User", user.Id, null, $"Role={role}", GetIp(), null);
            return (user, null);
        }

        // The audit entry is written before existing.Role changes, so it records the old role as
        // the old value. Display name and e-mail are only replaced by non-empty values.
        bool changed = false;
        if (existing.Role != role)
        {
            var old = await _userManager.GetRolesAsync(existing);
            if (old.Any()) await _userManager.RemoveFromRolesAsync(existing, old);
            await _userManager.AddToRoleAsync(existing, role);
            await _audit.LogAsync("SYSTEM", source, $"User Role Synced ({source}): {existing.UserName}", "Config", "User", existing.Id, $"Role={existing.Role}", $"Role={role}", GetIp(), null);
            existing.Role = role;
            changed = true;
        }
        if (!string.IsNullOrEmpty(displayName) && existing.DisplayName != displayName) { existing.DisplayName = displayName; changed = true; }
        if (!string.IsNullOrEmpty(email) && existing.Email != email) { existing.Email = email; changed = true; }
        if (existing.ExternalId != externalId) { existing.ExternalId = externalId; changed = true; }
        // Any synced change refreshes the stamp, which ends the user's other sessions. The sign-in
        // that follows provisioning then issues a cookie carrying the new stamp.
        if (changed)
        {
            await _userManager.UpdateAsync(existing);
            await _userManager.UpdateSecurityStampAsync(existing);
        }
        return (existing, null);
    }

    /// <summary>
    /// Parks a partially signed-in person until they supply an authenticator code. Issues the
    /// dedicated two-factor cookie (the same one SignInManager uses for password sign-in), which
    /// /api/auth/login/mfa converts into the real session.
    /// </summary>
    private Task BeginTwoFactorAsync(ApplicationUser user)
    {
        // The user id goes into the Name claim of the two-factor scheme, which is where
        // GetTwoFactorAuthenticationUserAsync in LoginMfa reads it back.
        var id = new ClaimsIdentity(IdentityConstants.TwoFactorUserIdScheme);
        id.AddClaim(new Claim(ClaimTypes.Name, user.Id));
        return HttpContext.SignInAsync(IdentityConstants.TwoFactorUserIdScheme, new ClaimsPrincipal(id));
    }

    /// <summary>Checks a password against the account's own source — SENTRIQ's hash or the directory.</summary>
    private async Task<bool> VerifyPasswordAsync(ApplicationUser user, string password) => user.AuthSource switch
    {
        "Local" => await _userManager.CheckPasswordAsync(user, password),
        "Ldap" => (await _ldap.AuthenticateAsync(user.ExternalId ?? user.UserName!, password, await _policy.GetSettingsAsync())).Success,
        _ => false   // single sign-on accounts have no password in SENTRIQ
    };
}
