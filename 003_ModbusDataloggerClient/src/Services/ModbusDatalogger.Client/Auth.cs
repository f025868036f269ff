/*
 * Supplies Blazor's authentication state by asking the server for the current user and turning a
 * successful reply into claims. A successful query caches the user and tells the session monitor
 * the user is signed in. A failure yields the shared anonymous state. Session expiry or logout
 * clears the cache and publishes anonymous.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using System.Net.Http.Json;

namespace ModbusDatalogger.Client.Services;

public class CustomAuthStateProvider : AuthenticationStateProvider
{
    // We cache the resolved user so the synchronous CurrentUser getter doesn't
    // round-trip on every component read, and drop it when the session expires or
    // the user logs out.
    private readonly ApiClient _api;
    private readonly SessionMonitor _session;
    private readonly NavigationManager _nav;
    private UserInfo? _cachedUser;

    public CustomAuthStateProvider(ApiClient api, SessionMonitor session, NavigationManager nav)
    {
        _api = api;
        _session = session;
        _nav = nav;
        _session.Expired += OnSessionExpired;
    }

    private void OnSessionExpired()
    {
        _cachedUser = null;
        NotifyAuthenticationStateChanged(Task.FromResult(Anonymous));
        // forceLoad does a full page reload instead of client-side routing, so in-memory component
        // state is discarded.
        _nav.NavigateTo("/login?expired=1", forceLoad: true);
    }

    public void BeginSignOut()
    {
        // Only informs the session monitor; the cached user and the published state stay unchanged
        // here.
        _session.SignedOut();
    }

    public UserInfo? CurrentUser => _cachedUser;

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Any exception, such as a network error, is swallowed and handled like an unsuccessful
        // reply, so callers get anonymous rather than a fault.
        try
        {
            var me = await _api.GetMeAsync();
            if (me.Success && me.Data != null)
            {
                _cachedUser = me.Data;
                _session.SignedIn();
                return BuildAuthState(me.Data);
            }
        }
        catch
        {
        }

        _cachedUser = null;
        return Anonymous;
    }

    public void NotifyAuthStateChanged()
    {
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public void MarkUserAsAuthenticated()
    {
        // Same as NotifyAuthStateChanged: the pending server query is handed over as the task, and
        // components update once it completes.
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public void MarkUserAsLoggedOut()
    {
        _cachedUser = null;
        _session.SignedOut();
        var anon = Task.FromResult(Anonymous);
        NotifyAuthenticationStateChanged(anon);
    }

    /// <summary>
    /// A user with null DisplayName, Email and Role gets DisplayName equal to UserName, an empty
    /// email and role "Viewer". The non-empty "cookie" authentication type makes IsAuthenticated
    /// true.
    /// </summary>
    private static AuthenticationState BuildAuthState(UserInfo user) =>
        new(new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(new[]
        {
            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, user.Id),
            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, user.UserName),
            new System.Security.Claims.Claim("DisplayName", user.DisplayName ?? user.UserName),
            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Email, user.Email ?? ""),
            new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, user.Role ?? "Viewer")
        }, "cookie")));

    /// <summary>
    /// An identity without an authentication type reports IsAuthenticated false.
    /// </summary>
    private static readonly AuthenticationState Anonymous =
        new(new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity()));
}
