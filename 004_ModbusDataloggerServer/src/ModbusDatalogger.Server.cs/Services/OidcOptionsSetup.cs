/*
 * Builds the OpenID Connect settings for the scheme named "oidc" whenever the options system asks
 * for them, and leaves any other name untouched. It loads the stored identity settings through
 * services taken from the container, waiting on the async load. Fixed protocol choices are applied
 * first. Provider details are then copied in when SSO is enabled and both the authority and client
 * id are set; otherwise placeholder values are used.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Configures the "oidc" scheme at runtime from the stored identity settings.
/// </summary>
public sealed class OidcOptionsSetup : IConfigureNamedOptions<OpenIdConnectOptions>
{
    private readonly IServiceProvider _services;

    public OidcOptionsSetup(IServiceProvider services) => _services = services;

    /// <summary>
    /// The unnamed overload passes the default name, so it stops at the name check without changing
    /// anything.
    /// </summary>
    public void Configure(OpenIdConnectOptions options) => Configure(Options.DefaultName, options);

    public void Configure(string? name, OpenIdConnectOptions o)
    {
        if (name != "oidc") return;

        var policy = _services.GetRequiredService<IIdentityPolicyService>();
        var protector = _services.GetRequiredService<ISecretProtector>();
        // Configure cannot be async, so this blocks until the settings load.
        IdentitySettings s = policy.GetSettingsAsync().GetAwaiter().GetResult();

        o.SignInScheme = IdentityConstants.ExternalScheme;
        o.CallbackPath = "/signin-oidc";
        o.SignedOutCallbackPath = "/signout-callback-oidc";
        o.ResponseType = OpenIdConnectResponseType.Code; // authorization code flow...
        o.UsePkce = true;                                // ...with PKCE (secure for the confidential client)
        o.SaveTokens = false;
        o.GetClaimsFromUserInfoEndpoint = true;
        o.MapInboundClaims = false;                     // keep the OIDC "sub" claim instead of remapping it

        o.Scope.Clear();
        o.Scope.Add("openid");
        o.Scope.Add("profile");
        o.Scope.Add("email");

        o.TokenValidationParameters.NameClaimType = "name";

        // Any remote failure redirects to the login page with sso=failed, and HandleResponse stops
        // the default error handling.
        o.Events.OnRemoteFailure = ctx =>
        {
            ctx.Response.Redirect("/login?sso=failed");
            ctx.HandleResponse();
            return Task.CompletedTask;
        };

        if (s.OidcEnabled && !string.IsNullOrWhiteSpace(s.OidcAuthority) && !string.IsNullOrWhiteSpace(s.OidcClientId))
        {
            o.Authority = s.OidcAuthority;
            o.ClientId = s.OidcClientId;
            o.ClientSecret = protector.Unprotect(s.OidcClientSecret);
            o.RequireHttpsMetadata = !Uri.TryCreate(s.OidcAuthority, UriKind.Absolute, out var u) || !u.IsLoopback;
        }
        else
        {
            // Keep the scheme registered but unusable.
            o.Authority = "https://sso-disabled.invalid";
            o.ClientId = "sso-disabled";
            // With a separate callback path, the disabled scheme does not handle /signin-oidc.
            o.CallbackPath = "/signin-oidc-disabled";
        }
    }
}
