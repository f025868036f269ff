using System.ComponentModel.DataAnnotations;

// Request bodies shared by the MFA + identity-provider endpoints.
namespace ModbusDatalogger.Server.Models.DTOs;

public class MfaPasswordRequest
{
    public string? Password { get; set; }
}

/// <summary>Per-account MFA status.</summary>
public class MfaStatusDto
{
    /// <summary>MFA policy the user falls under. Local (ASP.NET Core Identity) or Directory.</summary>
    public string AuthSource { get; set; } = "Local";
    /// <summary>True when the account has an authenticator app registered.</summary>
    public bool Enabled { get; set; }
    /// <summary>True when the server's effective policy requires MFA for this account.</summary>
    public bool Required { get; set; }
    /// <summary>How many unused recovery codes remain.</summary>
    public int RecoveryCodesLeft { get; set; }
}

/// <summary>Fresh authenticator secret plus the scannable TOTP URI.</summary>
public class MfaSetupDto
{
    public string SharedKey { get; set; } = "";
    public string AuthenticatorUri { get; set; } = "";
    /// <summary>QR code rendered server-side as an SVG document.</summary>
    public string QrSvg { get; set; } = "";
}

/// <summary>Returned once MFA is enabled — the recovery codes are shown a single time.</summary>
public class MfaEnabledDto
{
    public List<string> RecoveryCodes { get; set; } = new();
}

/// <summary>Which sign-in providers are available — drives the login page's extra buttons.</summary>
public class AuthProvidersDto
{
    public bool LdapEnabled { get; set; }
    public bool OidcEnabled { get; set; }
    public string LdapDomain { get; set; } = "";
    public string OidcButtonText { get; set; } = "";
}

/// <summary>
/// Intranet-sign-on settings. The OIDC client secret is write-only: the GET
/// responses never carry it, and a blank send keeps the stored value.
/// </summary>
public class IdentitySettingsDto
{
    public bool RequireMfaForAdmins { get; set; }
    public bool RequireMfaForRemote { get; set; } = true;

    public bool LdapEnabled { get; set; }
    [MaxLength(255)] public string LdapServer { get; set; } = "";
    public int LdapPort { get; set; } = 636;
    [MaxLength(20)] public string LdapSecurity { get; set; } = "Ldaps";
    [MaxLength(255)] public string LdapDomain { get; set; } = "";
    [MaxLength(500)] public string LdapBaseDn { get; set; } = "";
    [MaxLength(1000)] public string LdapAdminGroups { get; set; } = "";
    [MaxLength(1000)] public string LdapOperatorGroups { get; set; } = "";
    [MaxLength(1000)] public string LdapViewerGroups { get; set; } = "";

    public bool OidcEnabled { get; set; }
    [MaxLength(500)] public string OidcAuthority { get; set; } = "";
    [MaxLength(255)] public string OidcClientId { get; set; } = "";
    [MaxLength(2000)] public string? OidcClientSecret { get; set; }
    [MaxLength(100)] public string OidcButtonText { get; set; } = "";
    public string OidcCallbackPath { get; set; } = "/signin-oidc";
    [MaxLength(100)] public string OidcRoleClaim { get; set; } = "roles";
    [MaxLength(1000)] public string OidcAdminValues { get; set; } = "";
    [MaxLength(1000)] public string OidcOperatorValues { get; set; } = "";
    [MaxLength(1000)] public string OidcViewerValues { get; set; } = "";
}
