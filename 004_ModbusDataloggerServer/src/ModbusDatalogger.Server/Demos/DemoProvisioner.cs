using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Demos;

/// <summary>
/// Builds the water-treatment demo on one click (D17): starts the plant simulator, points a Modbus
/// device at it, creates the tags, the SCADA screens and the alarms, and starts polling. Idempotent
/// — everything is matched by name, so running it again updates in place instead of duplicating.
/// </summary>
public class DemoProvisioner
{
    private readonly ISimulatorService _sim;
    private readonly IDeviceService _devices;
    private readonly ITagService _tags;
    private readonly IHmiService _hmi;
    private readonly IAlarmService _alarms;
    private readonly IPollingControlService _polling;
    private readonly ILogger<DemoProvisioner> _logger;

    public DemoProvisioner(ISimulatorService sim, IDeviceService devices, ITagService tags,
        IHmiService hmi, IAlarmService alarms, IPollingControlService polling,
        ILogger<DemoProvisioner> logger)
    {
        _sim = sim;
        _devices = devices;
        _tags = tags;
        _hmi = hmi;
        _alarms = alarms;
        _polling = polling;
        _logger = logger;
    }

    /// <summary>Loads the water-treatment demo. Returns (simulator status, error).</summary>
    public async Task<(SimulatorStatusDto? Sim, string? Error)> LoadWaterTreatmentAsync(UserContext user)
    {
        var st = _sim.LoadScenario(SimScenarios.WaterTreatment, WaterTreatmentDemo.Signals());
        st = EnsureRunning(st);
        if (!st.Running)
            return (null, $"Could not start the simulator ({st.Message}). Free the port or start it manually, then retry.");

        // Other devices reading the simulator's port would compete with the demo device; disable them.
        await IsolateSimulatorAsync("WTP PLC (demo)", st.Port, user);

        var (deviceId, deviceError) = await UpsertDeviceAsync(WaterTreatmentDemo.Device(st.Port), user);
        if (deviceError is not null)
            return (null, deviceError);

        // Groups first, so the tags can reference them.
        var groups = (await _tags.GetGroupsAsync(deviceId))
            .Where(g => g.ParentId == null)
            .ToDictionary(g => g.Name, g => g.Id, StringComparer.OrdinalIgnoreCase);
        int order = 0;
        foreach (var name in WaterTreatmentDemo.Groups)
        {
            order++;
            if (groups.ContainsKey(name)) continue;
            var r = await _tags.SaveGroupAsync(new TagGroupDto { DeviceId = deviceId, Name = name, SortOrder = order }, user);
            if (r.Success && r.Data is not null)
                groups[name] = r.Data.Id;
        }

        // Tags, reconciled: create new, update existing, drop any on this device the demo no
        // longer defines.
        var wanted = WaterTreatmentDemo.TagDtos(deviceId, groups);
        var existingTags = (await _tags.QueryAsync(new TagQuery { DeviceId = deviceId, PageSize = 5000 })).Items;
        var byName = existingTags.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var bulk = new TagBulkRequest();
        foreach (var t in wanted)
        {
            if (byName.TryGetValue(t.Name, out var existing))
            {
                t.Id = existing.Id;
                t.Version = existing.Version;
                bulk.Update.Add(t);
            }
            else
                bulk.Create.Add(t);
        }

        var keep = wanted.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bulk.Delete.AddRange(byName.Values.Where(t => !keep.Contains(t.Name)).Select(t => t.Id));

        var res = await _tags.BulkAsync(bulk, user);
        if (!res.Applied)
        {
            var first = res.Errors.FirstOrDefault();
            return (null, first is null
                ? "The demo tags could not be saved."
                : $"Tag '{first.Name}': {first.Message} (another device may already use this tag name).");
        }

        // HMI screens and alarm rules by name.
        await UpsertScreensAsync(WaterTreatmentScreens.All());
        await UpsertRulesAsync(WaterTreatmentDemo.AlarmRules(), user);

        // Pick up the new device/tags/rules.
        _polling.RequestRestart();

        _logger.LogInformation("Water treatment demo loaded on simulator port {Port}: {Tags} tags", st.Port, wanted.Count);
        return (_sim.GetStatus(), null);
    }

    /// <summary>Starts the simulator on the demo port, stepping up if it's taken.</summary>
    public SimulatorStatusDto EnsureRunning(SimulatorStatusDto st)
    {
        if (st.Running) return st;
        int first = st.Port == 0 ? 5020 : st.Port;
        for (int p = first; p < first + 10 && !st.Running; p++)
            st = _sim.Start(p, 0);
        return st;
    }

    /// <summary>Disables every other enabled device that reads the simulator, and the enabled alarm rules on its tags. D17.</summary>
    public async Task IsolateSimulatorAsync(string keepDeviceName, int port, UserContext user)
    {
        var list = await _devices.ListAsync();
        var disabledTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in list.Devices.Where(d => d.IsEnabled && !string.Equals(d.Name, keepDeviceName, StringComparison.OrdinalIgnoreCase)))
        {
            if ((await _devices.GetAsync(d.Id))?.Settings is not ModbusTcpSettings tcp || tcp.Port != port)
                continue;
            var host = tcp.Host;
            if (host is not ("127.0.0.1" or "localhost" or "::1"))
                continue;
            var r = await _devices.SetEnabledAsync(d.Id, false, user);
            if (!r.Success)
                _logger.LogWarning("Demo: could not disable device {Name}: {Msg}", d.Name, r.Message);
            else
            {
                foreach (var t in (await _tags.QueryAsync(new TagQuery { DeviceId = d.Id, PageSize = 5000 })).Items)
                    disabledTags.Add(t.Name);
                _logger.LogInformation("Demo: disabled device {Name} (it pointed at the simulator)", d.Name);
            }
        }

        if (disabledTags.Count == 0) return;

        var rules = await _alarms.GetRulesAsync();
        foreach (var rule in rules.Where(r => r.Enabled && disabledTags.Contains(r.Tag)))
        {
            rule.Enabled = false;
            await _alarms.SaveRuleAsync(rule, user.UserId, user.UserName, user.Ip);
        }
    }

    private async Task<(int Id, string? Error)> UpsertDeviceAsync(DeviceDto wanted, UserContext user)
    {
        var existing = (await _devices.ListAsync()).Devices
            .FirstOrDefault(d => string.Equals(d.Name, wanted.Name, StringComparison.OrdinalIgnoreCase));

        ServiceResult<DeviceDto> r;
        if (existing is null)
            r = await _devices.CreateAsync(wanted, user);
        else
        {
            var full = await _devices.GetAsync(existing.Id);
            if (full is null)
                return (0, "The demo device disappeared while loading. Retry.");
            if (full.Protocol != DeviceProtocol.ModbusTcp)
                return (0, $"A device named '{wanted.Name}' already exists with another protocol. Rename it and retry.");

            wanted.Id = full.Id;
            wanted.Version = full.Version;
            wanted.SortOrder = full.SortOrder;
            r = await _devices.UpdateAsync(wanted, user);
        }

        return r.Success && r.Data is not null ? (r.Data.Id, null) : (0, r.Message);
    }

    /// <summary>Creates or updates screens by name; never touches screens the demo doesn't own.</summary>
    public async Task UpsertScreensAsync(IEnumerable<HmiScreenDto> screens)
    {
        var existing = await _hmi.GetScreensAsync();
        foreach (var screen in screens)
        {
            var current = existing.FirstOrDefault(s => string.Equals(s.Name, screen.Name, StringComparison.OrdinalIgnoreCase));
            if (current is not null)
                screen.Id = current.Id;
            var r = await _hmi.SaveScreenAsync(screen, "Demo");
            if (!r.Success)
                _logger.LogWarning("Demo: screen '{Name}' not saved: {Msg}", screen.Name, r.Message);
        }
    }

    public async Task UpsertRulesAsync(IEnumerable<AlarmRuleDto> rules, UserContext user)
    {
        var existing = await _alarms.GetRulesAsync();
        foreach (var rule in rules)
        {
            var current = existing.FirstOrDefault(r => r.Name == rule.Name);
            if (current is not null)
            {
                rule.Id = current.Id;
                rule.ShelvedUntil = current.ShelvedUntil;   // don't unshelve a shelved alarm
            }
            rule.Enabled = true;                            // the demo's alarms are meant to fire
            await _alarms.SaveRuleAsync(rule, user.UserId, user.UserName, user.Ip);
        }
    }
}
