/*
 * Code-behind for a Blazor card that loads identity settings from the API when it initialises,
 * lets the user save them back, and runs an LDAP test with entered credentials. Save and TestLdap
 * share the Busy, Ok and Message fields for progress and result, and both do nothing until
 * settings have loaded.
 */
using ModbusDatalogger.Client.Services;
using Microsoft.AspNetCore.Components;

namespace ModbusDatalogger.Client.Components;

public partial class SignInPolicyCard
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private ApiClient Api { get; set; } = null!;

    private IdentitySettings? S;
    private string? Message;
    private bool Ok;
    private bool Busy;
    private string TestUser = "";
    private string TestPassword = "";

    /// <summary>
    /// Strips the base URI's trailing slash before appending the callback path, which falls back to
    /// "/signin-oidc" while settings are null.
    /// </summary>
    private string RedirectUri => Nav.BaseUri.TrimEnd('/') + (S?.OidcCallbackPath ?? "/signin-oidc");

    protected override async Task OnInitializedAsync()
    {
        var r = await Api.GetIdentitySettingsAsync();
        if (r.Success)
        {
            S = r.Data;
        }
        else
        {
            // S stays null on failure, so Save and TestLdap become no-ops.
            Message = r.Message;
            Ok = false;
        }
    }

    private async Task Save()
    {
        if (S is null)
        {
            return;
        }

        Busy = true;
        Message = null;
        try
        {
            var r = await Api.SaveIdentitySettingsAsync(S);
            Ok = r.Success;
            // Uses a generic text only when the server sends no message.
            Message = r.Message ?? (r.Success ? "Saved." : "Save failed.");
            if (r.Success && r.Data is not null)
            {
                // Replaces the form's settings with those the server returned.
                S = r.Data;
            }
        }
        catch (Exception ex)
        {
            Ok = false;
            Message = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task TestLdap()
    {
        if (S is null)
        {
            return;
        }

        Busy = true;
        Message = null;
        try
        {
            var r = await Api.TestLdapAsync(S, TestUser, TestPassword);
            Ok = r.Success;
            Message = r.Message;
        }
        catch (Exception ex)
        {
            Ok = false;
            Message = ex.Message;
        }
        finally
        {
            Busy = false;
            // Clears the test password after every attempt, whether it succeeded, failed or threw.
            TestPassword = "";
        }
    }
}
