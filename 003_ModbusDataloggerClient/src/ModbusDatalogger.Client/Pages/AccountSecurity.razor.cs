using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// The signed-in user's own security: authenticator-app sign-in and browser push for this device.
/// Stands outside the workspaces, so an enrolment the sign-in policy demands works with no project open.
/// </summary>
[Route("/account/security")]
[Layout(typeof(LoginLayout))]
[Authorize]
public partial class AccountSecurity : IAsyncDisposable
{
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private CustomAuthStateProvider AuthProvider { get; set; } = default!;
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>1 when the sign-in policy sent the user here to enrol.</summary>
    [SupplyParameterFromQuery] public int? Enroll { get; set; }

    private MfaStatus? _mfa;
    private MfaSetup? _setup;
    private List<string>? _codes;
    private string _code = "", _password = "";
    private bool _busy, _alertOk, _pushSupported;
    private string? _alert, _endpoint;
    private List<PushSubscriptionInfo>? _devices;
    private IJSObjectReference? _push;

    protected override async Task OnInitializedAsync()
    {
        await LoadMfa();
        if (Enroll == 1 && _mfa is { Enabled: false }) await StartSetup();
        if (AuthState is not null && (await AuthState).User.IsInRole("Admin"))
            _devices = (await Api.GetPushSubscriptionsAsync())?.Data;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            _push = await JS.InvokeAsync<IJSObjectReference>("import", "./js/push.js");
            _pushSupported = await _push.InvokeAsync<bool>("supported");
            if (_pushSupported) _endpoint = await _push.InvokeAsync<string?>("endpoint");
            StateHasChanged();
        }
        catch (JSException) { }
    }

    private void Alert(string? m, bool ok) { _alert = m; _alertOk = ok; }

    private async Task LoadMfa()
    {
        var r = await Api.GetMfaStatusAsync();
        if (r.Success) _mfa = r.Data;
        else Alert(r.Message, false);
    }

    private async Task Run(Func<Task> action)
    {
        _busy = true;
        try { await action(); }
        catch (Exception ex) when (ex is JSException or HttpRequestException) { Alert(ex.Message, false); }
        finally { _busy = false; }
    }

    private Task StartSetup() => Run(async () =>
    {
        var r = await Api.StartMfaSetupAsync();
        if (r.Success) { _setup = r.Data; _code = ""; _alert = null; }
        else Alert(r.Message, false);
    });

    private Task Enable() => Run(async () =>
    {
        var r = await Api.EnableMfaAsync(_code);
        Alert(r.Message, r.Success);
        if (!r.Success) return;
        _codes = r.Data?.RecoveryCodes;
        _setup = null; _code = "";
        await LoadMfa();
    });

    /// <summary>Re-reads the user (the enrolment banner goes) only once the codes are put away: the refresh re-mounts the page.</summary>
    private void CodesStored()
    {
        _codes = null;
        AuthProvider.NotifyAuthStateChanged();
    }

    private Task NewCodes() => Run(async () =>
    {
        var r = await Api.NewRecoveryCodesAsync(_code);
        Alert(r.Message, r.Success);
        if (r.Success) { _codes = r.Data?.RecoveryCodes; _code = ""; await LoadMfa(); }
    });

    private Task Disable() => Run(async () =>
    {
        var r = await Api.DisableMfaAsync(_password);
        Alert(r.Message, r.Success);
        _password = "";
        if (r.Success) await LoadMfa();
    });

    private Task Subscribe() => Run(async () =>
    {
        var key = await Api.GetPushPublicKeyAsync();
        if (!key.Success || string.IsNullOrEmpty(key.Data)) { Alert(key.Message ?? "The server has no push key.", false); return; }
        var sub = await _push!.InvokeAsync<PushSubscription>("subscribe", key.Data);
        var r = await Api.SubscribePushAsync(sub);
        Alert(r.Message, r.Success);
        if (r.Success) _endpoint = sub.Endpoint;
    });

    private Task Unsubscribe() => Run(async () =>
    {
        var endpoint = await _push!.InvokeAsync<string?>("unsubscribe") ?? _endpoint!;
        var r = await Api.UnsubscribePushAsync(endpoint);
        Alert(r.Message, r.Success);
        _endpoint = null;
    });

    private Task TestPush() => Run(async () =>
    {
        var r = await Api.TestPushAsync();
        Alert(r.Message, r.Success);
    });

    public async ValueTask DisposeAsync()
    {
        if (_push is not null) try { await _push.DisposeAsync(); } catch (JSDisconnectedException) { }
    }
}
