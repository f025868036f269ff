using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;

using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Live tag values for a client session: SignalR push over hubs/live, with polling once a
/// second while the hub is down or declines push. Values arrive by tag id and are resolved
/// against the tag catalogue sent with full updates.
/// </summary>
public sealed class LiveDataService : IAsyncDisposable
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

    private sealed class HelloMessage
    {
        public int Protocol { get; set; }
    }

    /// <summary>
    /// Retries forever, backing off to 10s between attempts.
    /// </summary>
    private sealed class ForeverRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext ctx)
        {
            return ctx.PreviousRetryCount switch
            {
                0 => TimeSpan.Zero,
                1 => TimeSpan.FromSeconds(2),
                2 => TimeSpan.FromSeconds(5),
                _ => TimeSpan.FromSeconds(10),
            };
        }
    }

    private readonly ApiClient _api;
    private readonly NavigationManager _nav;
    private HubConnection? _hub;
    private bool _started;
    private bool _pushActive;
    private long _pollSeq;
    private Timer? _pollTimer;
    private bool _polling;
    private long _pollLayout = -1;
    private readonly Dictionary<int, LiveTagInfoDto> _info = new();
    private readonly Dictionary<string, LiveDataPoint> _byName = new(StringComparer.OrdinalIgnoreCase);

    public LiveDataService(ApiClient api, NavigationManager nav)
    {
        _api = api;
        _nav = nav;
    }

    /// <summary>Raised with every batch of changed points from the server.</summary>
    public event Action<IReadOnlyList<LiveDataPoint>>? OnValues;

    /// <summary>Raised with each status snapshot the server pushes.</summary>
    public event Action? OnStatus;

    /// <summary>Raised when the server reports an alarm was acknowledged/cleared, so the alarm list re-reads.</summary>
    public event Action? OnAlarmsChanged;

    /// <summary>Raised when the server reports a configuration change.</summary>
    public event Action? OnCatalogChanged;

    /// <summary>All points the server has sent this session, keyed by TagName.</summary>
    public IReadOnlyCollection<LiveDataPoint> Points => _byName.Values;

    public bool TryGet(string name, out LiveDataPoint point) => _byName.TryGetValue(name, out point!);

    public LiveStatus? Status { get; private set; }

    public bool IsConnected => Status?.IsConnected == true;

    /// <summary>True while values arrive over push rather than poll.</summary>
    public bool IsPush => _pushActive && _hub?.State == HubConnectionState.Connected;

    /// <summary>True once the first update has been applied.</summary>
    public bool HasData { get; private set; }

    public void EnsureStarted()
    {
        if (_started) return;
        _started = true;
        StartPolling();              // live now, whatever the hub does
        _ = StartHubAsync();         // push when available (reconnects forever otherwise)
    }

    public void EnsureStarted(string _) => EnsureStarted();

    private async Task StartHubAsync()
    {
        try
        {
            var url = new Uri(new Uri(_nav.BaseUri), "hubs/live");

            var hub = new HubConnectionBuilder()
                .WithUrl(url)
                .WithAutomaticReconnect(new ForeverRetryPolicy())
                .Build();

            hub.On<HelloMessage>("hello", h =>
            {
                if (h.Protocol != 2) _nav.NavigateTo(_nav.Uri, forceLoad: true);          // stale cached bundle against a newer server
            });

            hub.On<LiveDeltaDto>("live", Apply);
            hub.On<LiveStatus>("status", s => SetStatus(s));
            hub.On("alarmsChanged", () => Raise(OnAlarmsChanged));
            hub.On("catalogChanged", () => Raise(OnCatalogChanged));

            hub.Reconnecting += _ =>
            {
                _pushActive = false;
                StartPolling();              // values never stop while the hub is down
                return Task.CompletedTask;
            };

            hub.Reconnected += async _ =>
            {
                await SubscribeAsync();
            };

            hub.Closed += async _ =>
            {
                _pushActive = false;
                StartPolling();
                await Task.Delay(10000);
                try
                {
                    await hub.StartAsync();
                    await SubscribeAsync();
                }
                catch
                {
                    /* keep polling */
                }
            };

            _hub = hub;

            // The first connect retries until the hub is reachable (polling fills the gap between attempts).
            while (_hub is not null)
            {
                try
                {
                    // Automatic reconnect alone does not retry an initial StartAsync that fails - this loop does.
                    await hub.StartAsync();
                    await SubscribeAsync();
                    return;
                }
                catch
                {
                    await Task.Delay(10000);
                }
            }
        }
        catch
        {
            // No hub at all: polling keeps the client usable.
        }
    }

    private async Task SubscribeAsync()
    {
        if (_hub == null) return;

        try
        {
            bool push = await _hub.InvokeAsync<bool>("Subscribe");

            _pushActive = push;

            if (push)
            {
                StopPolling();
            }
            else
            {
                StartPolling();
            }
        }
        catch
        {
            _pushActive = false;
            StartPolling();
        }
    }

    private void StartPolling()
    {
        if (_pollTimer != null) return;
        _pollSeq = 0;
        _pollTimer = new Timer(async _ => await PollAsync(), null, TimeSpan.Zero, PollEvery);
    }

    private void StopPolling()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
    }

    private async Task PollAsync()
    {
        if (_polling || _pushActive) return;
        _polling = true;

        try
        {
            var resp = await _api.GetLiveAsync(_pollSeq, _pollLayout);

            if (!resp.Success || resp.Data is null || _pushActive) return;

            _pollLayout = resp.Data.Layout;
            Apply(resp.Data.Delta);
            _pollSeq = resp.Data.Delta.Seq;
            if (resp.Data.Status is not null) SetStatus(resp.Data.Status);
        }
        catch
        {
            /* transient - next poll tick */
        }
        finally
        {
            _polling = false;
        }
    }

    private void Apply(LiveDeltaDto d)
    {
        if (d.Full)
        {
            _info.Clear();

            foreach (var t in d.Tags ?? new List<LiveTagInfoDto>())
            {
                _info[t.Id] = t;
            }

            // A full update is authoritative: tags no longer configured drop off.
            var keep = _info.Values.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var gone in _byName.Keys.Where(n => !keep.Contains(n)).ToList()) _byName.Remove(gone);
        }

        List<LiveDataPoint> batch = new(d.Values.Count);

        foreach (var v in d.Values)
        {
            if (!_info.TryGetValue(v.Id, out var info)) continue;          // unknown id: skipped

            var pt = new LiveDataPoint
            {
                TagName = info.Name,
                TagId = v.Id,
                ConfigId = info.DeviceId,
                Unit = info.Unit,
                Value = v.Value,
                Text = v.Text,
                Quality = LiveQuality.ToText(v.Quality),
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(v.Ts).UtcDateTime,
            };

            _byName[info.Name] = pt;
            batch.Add(pt);
        }

        HasData = true;

        if (batch.Count > 0 || d.Full)
        {
            try { OnValues?.Invoke(batch); }
            catch { /* subscriber fault must not kill the poll loop */ }
        }
    }

    /// <summary>Stores the status and moves each good point's timestamp forward to its connection's last success time.</summary>
    private void SetStatus(LiveStatus s)
    {
        Status = s;
        var ok = new Dictionary<int, DateTime>();
        foreach (var c in s.Connections)
            if (c.LastSuccessTime is { } t) ok[c.ConfigId] = t.ToUniversalTime();
        foreach (var p in _byName.Values)
            if (p.IsGood && ok.TryGetValue(p.ConfigId, out var t) && t > p.Timestamp) p.Timestamp = t;
        Raise(OnStatus);
    }

    /// <summary>Invokes a handler, swallowing subscriber faults.</summary>
    private static void Raise(Action? handler)
    {
        try { handler?.Invoke(); }
        catch { /* subscriber fault */ }
    }

    public async ValueTask DisposeAsync()
    {
        StopPolling();
        if (_hub is not null)
        {
            try { await _hub.DisposeAsync(); }
            catch { /* already gone */ }
            _hub = null;
        }
    }
}
