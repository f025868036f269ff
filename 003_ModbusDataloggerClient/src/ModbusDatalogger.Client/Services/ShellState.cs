using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

/// <summary>
/// What every workspace shell shows around the page: the licence and its features, the open project,
/// server health, licence usage and the alarm summary. Started by the layouts once signed in, kept
/// fresh by the live connection's alarm pushes and a slow poll.
/// </summary>
public sealed class ShellState : IDisposable
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan UsageMaxAge = TimeSpan.FromSeconds(30);

    private readonly ApiClient _api;
    private readonly LiveDataService _live;
    private readonly CustomAuthStateProvider _auth;
    private readonly NavigationManager _nav;
    private readonly IJSRuntime _js;
    private Task? _start;
    private Timer? _timer;
    private DateTime _usageAt;

    public ShellState(ApiClient api, LiveDataService live, CustomAuthStateProvider auth, NavigationManager nav, IJSRuntime js)
    {
        _api = api; _live = live; _auth = auth; _nav = nav; _js = js;
    }

    public event Action? Changed;

    public LicenseStatus? License { get; private set; }
    public LicenseUsageDto? Usage { get; private set; }
    public HealthInfo? Health { get; private set; }
    public AlarmSummary? Alarms { get; private set; }
    public List<ActiveAlarm> ActiveAlarms { get; private set; } = new();
    public ActiveProjectDto? Project { get; private set; }
    public bool ServerUnreachable { get; private set; }

    /// <summary>The server answered and has no project open.</summary>
    public bool NoProject => Project is { Id: null };

    /// <summary>The alarm the banner leads with: unacknowledged first, then the most severe, then the newest.</summary>
    public ActiveAlarm? TopAlarm => ActiveAlarms
        .OrderBy(a => a.State == "Acked" ? 1 : 0).ThenBy(a => PriorityRank(a.Priority)).ThenByDescending(a => a.RaisedAt)
        .FirstOrDefault();

    /// <summary>Until the licence is known every feature shows; the server enforces it either way.</summary>
    public bool HasFeature(string feature) => License is null || License.Has(feature);

    public static int PriorityRank(string priority) => priority switch
    {
        "Critical" => 0, "High" => 1, "Medium" => 2, "Low" => 3, _ => 4,
    };

    public static Workspace WorkspaceOf(string path) => AppNav.WorkspaceOf(path);

    /// <summary>Loads everything once; later callers await the same load.</summary>
    public Task StartAsync() => _start ??= StartCoreAsync();

    private async Task StartCoreAsync()
    {
        _live.OnAlarmsChanged += OnAlarmsChanged;
        _live.EnsureStarted();
        await Task.WhenAll(LoadLicenseAndProjectAsync(), RefreshHealthAsync(), RefreshAlarmsAsync(), RefreshUsageAsync(true));
        _timer = new Timer(_ => _ = PollAsync(), null, PollEvery, PollEvery);
    }

    private async Task LoadLicenseAndProjectAsync()
    {
        try
        {
            var lic = _api.GetLicenseStatusAsync();
            var project = _api.GetActiveProjectAsync();
            if (await lic is { Success: true, Data: not null } l) License = l.Data;
            if (await project is { Success: true, Data: not null } p) Project = p.Data;
        }
        catch (HttpRequestException) { ServerUnreachable = true; }
        Raise();
    }

    private async Task PollAsync()
    {
        await RefreshHealthAsync();
        await RefreshAlarmsAsync();
    }

    private async Task RefreshHealthAsync()
    {
        Health = await _api.GetHealthAsync();
        ServerUnreachable = Health is null;
        Raise();
    }

    public async Task RefreshAlarmsAsync()
    {
        try
        {
            var summary = _api.GetAlarmSummaryAsync();
            var active = _api.GetActiveAlarmsAsync();
            if (await summary is { Success: true, Data: not null } s) Alarms = s.Data;
            if (await active is { Success: true, Data: not null } a) ActiveAlarms = a.Data;
        }
        catch (HttpRequestException) { }
        Raise();
    }

    /// <summary>Licence usage (devices/tags against the edition's limits); re-read when older than 30 s or forced.</summary>
    public async Task RefreshUsageAsync(bool force)
    {
        if (!force && DateTime.UtcNow - _usageAt < UsageMaxAge) return;
        _usageAt = DateTime.UtcNow;
        try
        {
            if (await _api.GetLicenseUsageAsync() is { Success: true, Data: not null } u) { Usage = u.Data; Raise(); }
        }
        catch (HttpRequestException) { }
    }

    public async Task AckAsync(int ruleId)
    {
        await _api.AckAlarmAsync(ruleId);
        await RefreshAlarmsAsync();
    }

    public async Task LogoutAsync()
    {
        _auth.BeginSignOut();
        try { await _api.LogoutAsync(); } catch (HttpRequestException) { }
        _auth.MarkUserAsLoggedOut();
        _nav.NavigateTo("/login", forceLoad: true);
    }

    /// <summary>The last page seen in each workspace, so switching back lands where the user left.</summary>
    public async Task RememberPathAsync(Workspace workspace, string path)
    {
        try { await _js.InvokeVoidAsync("localStorage.setItem", PathKey(workspace), path); } catch (JSException) { }
    }

    public async Task<string> LastPathAsync(Workspace workspace)
    {
        string? path = null;
        try { path = await _js.InvokeAsync<string?>("localStorage.getItem", PathKey(workspace)); } catch (JSException) { }
        return string.IsNullOrEmpty(path) ? (workspace == Workspace.Engineering ? "/engineering" : "/") : path;
    }

    private static string PathKey(Workspace workspace) => "torroria.lastPath." + workspace;

    private void OnAlarmsChanged() => _ = RefreshAlarmsAsync();

    private void Raise()
    {
        try { Changed?.Invoke(); } catch { /* a subscriber's fault is its own */ }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _live.OnAlarmsChanged -= OnAlarmsChanged;
    }
}
