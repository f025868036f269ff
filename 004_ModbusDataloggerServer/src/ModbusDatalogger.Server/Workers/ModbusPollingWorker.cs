using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Drivers;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Workers;

/// <summary>
/// Owns polling. Once the database is ready it lays the enabled devices' tags out in the
/// <see cref="TagRegistry"/> (with a <c>_Comms.&lt;device&gt;</c> health tag per device, 1 = OK),
/// runs one <see cref="DevicePoller"/> per licensed device and applies the configuration again
/// whenever the restart token fires: a device asked for by name or edited restarts, a tag edit
/// only updates its poller's plan, removed devices stop. <see cref="IPollingControlService.RequestStop"/>
/// halts every device until the next restart request.
/// Alongside, the alarm engine evaluates the enabled rules on every registry update.
/// </summary>
public sealed class ModbusPollingWorker : BackgroundService
{
    private static readonly TimeSpan CommsEvery = TimeSpan.FromSeconds(1);
    private const long RulesEveryMs = 2000;

    private readonly IServiceProvider _services;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly DatabaseInitializer _init;
    private readonly PollingControlService _control;
    private readonly TagRegistry _registry;
    private readonly DriverRegistry _drivers;
    private readonly IFeatureGate _features;
    private readonly IAlarmStateService _alarmState;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<ModbusPollingWorker> _logger;
    private readonly Dictionary<int, DevicePoller> _pollers = new();
    private CancellationToken _stopping;

    public ModbusPollingWorker(IServiceProvider services, IDbContextFactory<AppDbContext> dbFactory,
        DatabaseInitializer init, IPollingControlService control, TagRegistry registry, DriverRegistry drivers,
        IFeatureGate features, IAlarmStateService alarmState, ILoggerFactory loggers)
    {
        _services = services;
        _dbFactory = dbFactory;
        _init = init;
        _control = (PollingControlService)control;   // the status setters live on the implementation
        _registry = registry;
        _drivers = drivers;
        _features = features;
        _alarmState = alarmState;
        _loggers = loggers;
        _logger = loggers.CreateLogger<ModbusPollingWorker>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        _control.StatusMessage = "Waiting for the database…";
        while (!_init.IsReady) await Task.Delay(250, stoppingToken);

        var alarms = RunAlarmsAsync(stoppingToken);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var restart = _control.GetRestartToken();
                if (restart.IsCancellationRequested)
                {
                    // RequestStop cancels without minting a new token: stay stopped until RequestRestart.
                    await StopAllAsync();
                    _control.IsPolling = false;
                    _control.StatusMessage = "Stopped";
                    while (_control.GetRestartToken().IsCancellationRequested)
                        await Task.Delay(500, stoppingToken);
                    continue;
                }

                using var round = CancellationTokenSource.CreateLinkedTokenSource(restart, stoppingToken);
                try
                {
                    await ApplyAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Applying the polling configuration failed");
                    _control.StatusMessage = "Error: " + ex.Message;
                    try { await Task.Delay(5000, round.Token); } catch (OperationCanceledException) { }
                    continue;
                }

                // Until the configuration changes: keep the _Comms tags current.
                while (!round.IsCancellationRequested)
                {
                    PublishComms();
                    try { await Task.Delay(CommsEvery, round.Token); } catch (OperationCanceledException) { }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            await StopAllAsync();
            _control.IsPolling = false;
            _control.StatusMessage = "Stopped";
            try { await alarms; } catch (OperationCanceledException) { }
        }
    }

    /// <summary>Loads the enabled devices and tags and brings layout and pollers in line with them.</summary>
    private async Task ApplyAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var devices = await db.Devices.AsNoTracking().Where(d => d.IsEnabled)
            .OrderBy(d => d.SortOrder).ThenBy(d => d.Id).ToListAsync(ct);
        var tags = (await db.Tags.AsNoTracking().Where(t => t.IsEnabled && t.Device!.IsEnabled).ToListAsync(ct))
            .Select(TagDefinition.From).ToList();
        var byDevice = tags.ToLookup(t => t.DeviceId);

        _registry.SetLayout(tags, devices.Select(d => (-d.Id, "_Comms." + d.Name, d.Id)));

        var wanted = devices.Select(d => d.Id).ToHashSet();
        foreach (var id in _pollers.Keys.Where(id => !wanted.Contains(id)).ToList())
            await StopAsync(Take(id), keepValues: false);
        foreach (var id in _control.Connections.Keys.Where(id => !wanted.Contains(id)).ToList())
            _control.Connections.TryRemove(id, out _);

        int polled = 0, notPolled = 0;
        foreach (var entity in devices)
        {
            var device = DeviceDefinition.From(entity);
            var list = byDevice[device.Id].ToList();
            var asked = _control.TakeDeviceRestart(device.Id);

            if (!await ProtocolLicensing.IsLicensedAsync(_features, device.Protocol))
            {
                await StopAsync(Take(device.Id), keepValues: false);
                _control.Connections[device.Id] = NewStatus(device,
                    $"Not polled: {ProtocolLicensing.Name(device.Protocol)} requires the Plant edition");
                notPolled++;
                continue;
            }
            polled++;

            if (_pollers.TryGetValue(device.Id, out var running))
            {
                if (!asked && running.Device.Version == device.Version)
                {
                    running.UpdateTags(list);
                    continue;
                }
                await StopAsync(Take(device.Id), keepValues: true);
            }

            var status = NewStatus(device, "Starting…");
            _control.Connections[device.Id] = status;
            var poller = new DevicePoller(device, list, DevicePoller.TagSignature(list), _drivers, _services,
                _registry, status, _loggers.CreateLogger<DevicePoller>(), _stopping);
            _pollers[device.Id] = poller;
            poller.Start();
        }

        _control.IsPolling = true;
        _control.StatusMessage = devices.Count == 0 ? "No enabled devices"
            : $"Polling {polled} device(s)" + (notPolled > 0 ? $", {notPolled} not polled (licence)" : "");
    }

    private static ConnectionStatusDto NewStatus(DeviceDefinition device, string message) => new()
    {
        ConfigId = device.Id,
        DeviceName = device.Name,
        Endpoint = device.Endpoint,
        Transport = device.Settings is ModbusRtuSettings { Link: RtuLink.Serial } ? "Serial" : "Tcp",
        IntervalMs = device.DefaultScanRateMs,
        StatusMessage = message,
    };

    /// <summary>_Comms.&lt;device&gt; = 1 while the device answers, 0 after a failed poll; no value before the first poll.</summary>
    private void PublishComms()
    {
        var now = DateTime.UtcNow;
        foreach (var p in _pollers.Values)
            if (p.Status.TotalPolls + p.Status.FailedPolls > 0)
                _registry.Publish(-p.Device.Id, p.Status.IsConnected ? 1 : 0, now);
    }

    private DevicePoller? Take(int deviceId) => _pollers.Remove(deviceId, out var p) ? p : null;

    private async Task StopAsync(DevicePoller? poller, bool keepValues)
    {
        if (poller == null) return;
        poller.KeepValuesOnStop = keepValues;
        await poller.StopAsync();
        try { await _drivers.Get(poller.Device.Protocol).CloseAsync(poller.Device); }
        catch (Exception ex) { _logger.LogWarning(ex, "Closing the connection of {Device} failed", poller.Device.Name); }
    }

    private async Task StopAllAsync()
    {
        var all = _pollers.Values.ToList();
        _pollers.Clear();
        await Task.WhenAll(all.Select(p => StopAsync(p, keepValues: false)));
    }

    /// <summary>
    /// The alarm engine: restores the open alarms from the journal, then evaluates the enabled
    /// rules on every registry update (at least once a second, for delays and no-data rules).
    /// Transitions are stored by <see cref="IAlarmService.PersistTransitionsAsync"/>, which also
    /// hands them to the notification queue and the live clients.
    /// </summary>
    private async Task RunAlarmsAsync(CancellationToken ct)
    {
        List<AlarmRule> rules = [];
        long rulesAt = 0;
        try
        {
            using var scope = _services.CreateScope();
            rules = await scope.ServiceProvider.GetRequiredService<IAlarmService>().GetEnabledRulesAsync();
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // Every event from the oldest rule's latest raise on decides the open episodes.
            var first = await db.AlarmEvents.Where(e => e.Transition == "Raised")
                .GroupBy(e => e.RuleId).Select(g => g.Max(e => e.Id)).OrderBy(id => id).FirstOrDefaultAsync(ct);
            List<AlarmEvent> journal = first == 0 ? [] : await db.AlarmEvents.AsNoTracking().Where(e => e.Id >= first).ToListAsync(ct);
            _alarmState.Restore(journal, rules);
            rulesAt = Environment.TickCount64;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Restoring the alarm state failed");
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _registry.WaitForChangeAsync(TimeSpan.FromSeconds(1), ct);
                using var scope = _services.CreateScope();
                var alarms = scope.ServiceProvider.GetRequiredService<IAlarmService>();
                if (Environment.TickCount64 - rulesAt >= RulesEveryMs)
                {
                    rules = await alarms.GetEnabledRulesAsync();
                    _alarmState.Prune(rules.Select(r => r.Id));
                    rulesAt = Environment.TickCount64;
                }
                if (rules.Count == 0) continue;

                var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var times = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (var (slot, v) in _registry.Changed(0))
                {
                    if (!v.IsGood || v.Text != null) continue;
                    values[slot.Name] = v.Value;
                    times[slot.Name] = v.Timestamp;
                }

                // No-data rules judge the connection of the device their tag belongs to;
                // a device not polled yet counts as connected.
                var now = DateTime.UtcNow;
                var transitions = new List<AlarmTransition>();
                foreach (var group in rules.GroupBy(r => _registry.TryGet(r.Tag, out var s) ? s.DeviceId : 0))
                {
                    var connected = group.Key == 0 ? _control.IsConnected
                        : !_control.Connections.TryGetValue(group.Key, out var st)
                          || st.IsConnected || st.TotalPolls + st.FailedPolls == 0;
                    transitions.AddRange(_alarmState.Evaluate(group.ToList(), values, connected, now, times));
                }
                if (transitions.Count > 0) await alarms.PersistTransitionsAsync(transitions);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Alarm evaluation failed");
                await Task.Delay(1000, ct);
            }
        }
    }
}
