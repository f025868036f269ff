/*
 * Serves the device screens: a list that joins stored devices with per-device tag counts, license
 * state and the poller's live connection status, plus single-device detail and diagnostics. Writes
 * (create, update, enable, delete, clone, import) follow one pattern: validate, check name
 * uniqueness and license caps, save through a short-lived database context, write an audit entry,
 * then call AfterChange. Clone and import both build a DeviceExportDto and run it through
 * ImportCoreAsync, which creates the device and folders in a transaction and hands tag creation to
 * the tag service. The MQTT license flag is kept in a field that ListAsync and GetDiagnosticsAsync
 * set before calling Summarize, so Summarize must not run before one of them.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Manages the device list with its live status, the editor's diagnostics panel, device
/// create/update/enable/delete, and device clone, export and import.
///
/// Change notifications: every write that affects the runtime refreshes the tag catalog and asks
/// the polling engine to restart, after the save is committed.
/// </summary>
public class DeviceService : IDeviceService
{
    /// <summary>
    /// Each public method opens its own context from this factory and disposes it on return, so no
    /// tracked entities outlive a single call.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly IFeatureGate _features;
    private readonly IPollingControlService _control;
    private readonly ISecretProtector _secrets;
    private readonly CatalogState _catalog;
    private readonly ITagService _tags;

    // Cached per operation — whether MQTT is licensed, which decides enabled-but-unlicensed state below.
    private bool _mqttLicensed;

    public DeviceService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        IFeatureGate features, IPollingControlService control, ISecretProtector secrets,
        CatalogState catalog, ITagService tags)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _features = features;
        _control = control;
        _secrets = secrets;
        _catalog = catalog;
        _tags = tags;
    }

    // -------------------------------------------------------------------------------- status

    public async Task<DeviceListDto> ListAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.Devices.AsNoTracking()
            .OrderBy(d => d.SortOrder).ThenBy(d => d.Name)
            .ToListAsync();

        // Tag totals are grouped per device in one query; a device with no tags has no entry and
        // gets 0 for both counts.
        var counts = await db.Tags.AsNoTracking()
            .GroupBy(t => t.DeviceId)
            .Select(g => new { g.Key, Total = g.Count(), Enabled = g.Count(t => t.IsEnabled) })
            .ToDictionaryAsync(x => x.Key);

        var opcUa = await _features.IsEnabledAsync(Feature.OpcUa);
        _mqttLicensed = await _features.IsEnabledAsync(Feature.Mqtt);
        var dtos = list
            .Select(d => Summarize(d, counts.TryGetValue(d.Id, out var c) ? c.Total : 0,
                counts.TryGetValue(d.Id, out var c2) ? c2.Enabled : 0, opcUa))
            .ToList();

        // Each card counts the enabled devices on its bus, itself included.
        foreach (var s in dtos)
            s.SharedBusDevices = dtos.Count(o => o.BusKey == s.BusKey && o.IsEnabled);

        return new DeviceListDto { Devices = dtos, Usage = await UsageAsync(db) };
    }

    /// <summary>
    /// Builds a card and picks its state by precedence: disabled first, then unlicensed protocol,
    /// then no poller entry yet (Starting), and only then the poller's own figures. The OPC UA flag
    /// arrives as a parameter, while the MQTT flag is read from the field the caller set.
    /// </summary>
    private DeviceSummaryDto Summarize(Device d, int total, int enabled, bool opcUaLicensed)
    {
        var settings = d.GetSettings();
        var dto = new DeviceSummaryDto
        {
            Id = d.Id, Name = d.Name, Description = d.Description, Protocol = d.Protocol,
            Endpoint = settings.Describe(),
            BusKey = DeviceDefinition.From(d).BusKey,
            IsEnabled = d.IsEnabled, TagCount = total, EnabledTagCount = enabled,
            DefaultScanRateMs = d.DefaultScanRateMs, Version = d.Version,
            AddressStyle = (settings as ModbusSettingsBase)?.AddressStyle ?? AddressStyle.OneBased
        };

        if (!d.IsEnabled)
        {
            dto.State = DeviceRuntimeState.Disabled;
            dto.StatusMessage = "Disabled";
            return dto;
        }

        var requires = ProtocolLicensing.RequiredFeature(d.Protocol);
        if (requires == Feature.OpcUa && !opcUaLicensed || requires == Feature.Mqtt && !_mqttLicensed)
        {
            // Kept enabled (settings and tags preserved) but not polled until licensed.
            dto.State = DeviceRuntimeState.Unlicensed;
            dto.StatusMessage = $"{ProtocolLicensing.Name(d.Protocol)} requires the Plant edition";
            return dto;
        }

        if (!_control.Connections.TryGetValue(d.Id, out var status))
        {
            dto.State = DeviceRuntimeState.Starting;
            dto.StatusMessage = "Waiting for the poller…";
            return dto;
        }

        dto.StatusMessage = status.StatusMessage;
        dto.LastPollTime = status.LastPollTime;
        dto.LastSuccessTime = status.LastSuccessTime;
        dto.LastPollMs = status.LastPollMs;
        dto.LastError = status.LastError;
        dto.GoodTags = status.GoodTags;
        dto.BadTags = status.BadTags;
        dto.RequestsPerPoll = status.RequestsPerPoll;
        dto.TotalPolls = status.TotalPolls;
        dto.FailedPolls = status.FailedPolls;
        // A "Not polled" status from the poller is shown as such, not as a running device.
        dto.State = status.StatusMessage.StartsWith("Not polled", StringComparison.Ordinal)
            ? DeviceRuntimeState.Unlicensed
            : status.TotalPolls == 0 && status.FailedPolls == 0 ? DeviceRuntimeState.Starting
            : !status.IsConnected ? DeviceRuntimeState.Offline
            : status.BadTags > 0 ? DeviceRuntimeState.Degraded
            : DeviceRuntimeState.Online;
        return dto;
    }

    public async Task<DeviceDto?> GetAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entity = await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return entity == null ? null : ToDto(entity);
    }

    /// <summary>
    /// The stored secret is never returned; the DTO only carries whatever the protector's mask
    /// makes of it.
    /// </summary>
    private DeviceDto ToDto(Device d) => new DeviceDto
    {
        Id = d.Id, Name = d.Name, Description = d.Description, Protocol = d.Protocol,
        Settings = d.GetSettings(), Password = _secrets.MaskOf(d.Secret),
        IsEnabled = d.IsEnabled, DefaultScanRateMs = d.DefaultScanRateMs, SortOrder = d.SortOrder,
        Version = d.Version, CreatedAt = d.CreatedAt, UpdatedAt = d.UpdatedAt
    };

    /// <summary>
    /// License usage: enabled devices and the enabled tags on enabled devices, against the
    /// license limits.
    /// </summary>
    public async Task<LicenseUsageDto> GetUsageAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await UsageAsync(db);
    }

    /// <summary>
    /// Counts only enabled tags whose device is also enabled, which is the same measure
    /// CheckTagCapAsync enforces.
    /// </summary>
    private async Task<LicenseUsageDto> UsageAsync(AppDbContext db)
    {
        return new LicenseUsageDto
        {
            Edition = (await _features.GetEditionAsync()).ToString(),
            EnabledDevices = await db.Devices.CountAsync(d => d.IsEnabled),
            MaxDevices = await _features.GetMaxConnectionsAsync(),
            LicensedTags = await db.Tags.CountAsync(t => t.IsEnabled && t.Device.IsEnabled),
            MaxTags = await _features.GetMaxTagsAsync(),
            OpcUaLicensed = await _features.IsEnabledAsync(Feature.OpcUa)
        };
    }

    public async Task<DeviceDiagnosticsDto?> GetDiagnosticsAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entity = await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null) return null;

        // Counts are taken directly for this one device rather than through the grouped query
        // ListAsync uses.
        var total = await db.Tags.CountAsync(t => t.DeviceId == id);
        var enabled = await db.Tags.CountAsync(t => t.DeviceId == id && t.IsEnabled);
        _mqttLicensed = await _features.IsEnabledAsync(Feature.Mqtt);
        var summary = Summarize(entity, total, enabled, await _features.IsEnabledAsync(Feature.OpcUa));

        // Diagnostics has no other devices loaded, so the shared-bus count is set to 1 instead of
        // being computed.
        summary.SharedBusDevices = 1;
        return new DeviceDiagnosticsDto
        {
            Summary = summary,
            TagErrors = _control.Connections.TryGetValue(id, out var status)
                ? new Dictionary<string, string>(status.TagErrors)
                : new Dictionary<string, string>()
        };
    }

    /// <summary>Resolves the password a save will keep: an explicit new value, or the stored one.</summary>
    public async Task<string?> ResolveSecretAsync(int id, string? incoming)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // An id of zero or less means an unsaved device, so there is nothing stored to fall back
        // on.
        var stored = id > 0
            ? await db.Devices.AsNoTracking().Where(d => d.Id == id).Select(d => d.Secret).FirstOrDefaultAsync()
            : null;
        return MergeSecret(incoming, stored);
    }

    /// <summary>A new value protects and replaces; the editor's mask (or null) keeps the stored one.</summary>
    private string MergeSecret(string? incoming, string? stored) =>
        incoming != null && incoming != "••••••••" ? _secrets.Protect(incoming) : stored ?? "";

    // -------------------------------------------------------------------------------- save

    public async Task<ServiceResult<DeviceDto>> CreateAsync(DeviceDto dto, UserContext user)
    {
        // Checks run in a fixed order: validation (400), duplicate name (409), then device and tag
        // caps (403), and the caps apply only when the new device starts enabled.
        var invalid = DeviceRules.Validate(dto);
        if (invalid.Count > 0) return ServiceResult<DeviceDto>.Fail(400, invalid[0], invalid);

        await using var db = await _dbFactory.CreateDbContextAsync();
        if (await NameTakenAsync(db, dto.Name, 0))
            return ServiceResult<DeviceDto>.Fail(409, $"A device named '{dto.Name}' already exists.");
        if (dto.IsEnabled && await CheckDeviceCapAsync(db, 0) is { } cap)
            return ServiceResult<DeviceDto>.Fail(403, cap);
        if (dto.IsEnabled && await CheckTagCapAsync(db, 0) is { } tagCap)
            return ServiceResult<DeviceDto>.Fail(403, tagCap);

        var entity = new Device
        {
            Name = dto.Name.Trim(),
            Description = dto.Description ?? "",
            IsEnabled = dto.IsEnabled,
            DefaultScanRateMs = dto.DefaultScanRateMs,
            Secret = MergeSecret(dto.Password, null),
            Version = 1,
            SortOrder = dto.SortOrder != 0 ? dto.SortOrder
                : (await db.Devices.MaxAsync(d => (int?)d.SortOrder) ?? 0) + 1
        };
        entity.SetSettings(dto.Settings);
        db.Devices.Add(entity);
        await db.SaveChangesAsync();

        // The audit entry is written after SaveChangesAsync so that the generated entity.Id is
        // available.
        await _audit.LogAsync(user.UserId, user.UserName, $"Device created: {entity.Name}", "Config", "Device", entity.Id.ToString(),
            null, $"{entity.Protocol} {dto.Settings.Describe()}", user.Ip, $"Enabled: {(entity.IsEnabled ? "yes" : "no")}, scan {entity.DefaultScanRateMs} ms{user.AuditSuffix}");
        AfterChange();
        return ServiceResult<DeviceDto>.Ok(ToDto(entity), "Device created");
    }

    public async Task<ServiceResult<DeviceDto>> UpdateAsync(DeviceDto dto, UserContext user)
    {
        var invalid = DeviceRules.Validate(dto);
        if (invalid.Count > 0) return ServiceResult<DeviceDto>.Fail(400, invalid[0], invalid);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var entity = await db.Devices.FirstOrDefaultAsync(d => d.Id == dto.Id);
        if (entity == null) return ServiceResult<DeviceDto>.Fail(404, "Device not found.");
        // Optimistic concurrency: the editor sends back the Version it loaded, and any save since
        // then has incremented it.
        if (dto.Version != entity.Version)
            return ServiceResult<DeviceDto>.Fail(409, $"'{entity.Name}' was changed by someone else. Reload and try again.");
        if (await NameTakenAsync(db, dto.Name, dto.Id))
            return ServiceResult<DeviceDto>.Fail(409, $"A device named '{dto.Name}' already exists.");
        // Changing protocol is only allowed on a device without tags, because each tag's address
        // belongs to the protocol.
        if (dto.Protocol != entity.Protocol && await db.Tags.AnyAsync(t => t.DeviceId == entity.Id))
            return ServiceResult<DeviceDto>.Fail(400, "The protocol cannot change while the device has tags (their addresses would no longer apply). Clone or export the tags first.");
        // Caps are checked only on a disabled-to-enabled transition; a device that was already
        // enabled is already counted.
        if (dto.IsEnabled && !entity.IsEnabled)
        {
            if (await CheckDeviceCapAsync(db, entity.Id) is { } cap)
                return ServiceResult<DeviceDto>.Fail(403, cap);
            if (await CheckTagCapAsync(db, entity.Id) is { } tagCap)
                return ServiceResult<DeviceDto>.Fail(403, tagCap);
        }

        // Before-values are captured prior to mutating the tracked entity, so the audit diff
        // compares old against new.
        var before = ToDto(entity);
        var beforeSettings = entity.GetSettings();
        var oldName = entity.Name;
        entity.Name = dto.Name.Trim();
        entity.Description = dto.Description ?? "";
        entity.IsEnabled = dto.IsEnabled;
        entity.DefaultScanRateMs = dto.DefaultScanRateMs;
        entity.SortOrder = dto.SortOrder;
        // The password is tracked separately because the DTO only ever holds a mask, so the field
        // diff cannot show a password change.
        var passwordChanged = dto.Password != null && dto.Password != "••••••••";
        entity.Secret = MergeSecret(dto.Password, entity.Secret);
        entity.SetSettings(dto.Settings);
        var diff = AuditDiff.Compare(before, ToDto(entity));
        diff.AddRange(AuditDiff.Compare(beforeSettings, dto.Settings, "Settings."));
        if (passwordChanged) diff.Add("Password: changed");
        // With nothing changed the method returns before SaveChangesAsync, so Version and
        // UpdatedAt stay as they were and the tracked edits are discarded with the context.
        if (diff.Count == 0) return ServiceResult<DeviceDto>.Ok(ToDto(entity), "No changes");

        entity.Version++;
        entity.UpdatedAt = DateTime.UtcNow;
        // A rename also renames references to the device's "_Comms." name through the same
        // context, so they are saved in the same SaveChangesAsync as the device.
        if (!string.Equals(oldName, entity.Name, StringComparison.Ordinal))
            await TagReferences.RenameAsync(db, new Dictionary<string, string>
            {
                ["_Comms." + oldName] = "_Comms." + entity.Name
            });
        await db.SaveChangesAsync();

        await _audit.LogAsync(user.UserId, user.UserName, $"Device updated: {entity.Name}", "Config", "Device", entity.Id.ToString(),
            null, null, user.Ip, string.Join("; ", diff) + user.AuditSuffix);
        AfterChange();
        return ServiceResult<DeviceDto>.Ok(ToDto(entity), "Device saved");
    }

    public async Task<ServiceResult> SetEnabledAsync(int id, bool enabled, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entity = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        if (entity == null) return ServiceResult.Fail(404, "Device not found.");
        // Requesting the current state is reported as success with no save, no version bump, no
        // audit entry and no restart.
        if (entity.IsEnabled == enabled) return ServiceResult.Ok(enabled ? "Already enabled" : "Already disabled");

        // Only enabling can exceed the license limits.
        if (enabled)
        {
            if (await CheckDeviceCapAsync(db, id) is { } cap)
                return ServiceResult.Fail(403, cap);
            if (await CheckTagCapAsync(db, id) is { } tagCap)
                return ServiceResult.Fail(403, tagCap);
        }

        entity.IsEnabled = enabled;
        // The version bump makes any editor still holding the old Version receive the 409 from
        // UpdateAsync.
        entity.Version++;
        entity.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        await _audit.LogAsync(user.UserId, user.UserName, $"Device {(enabled ? "enabled" : "disabled")}: {entity.Name}", "Config", "Device", id.ToString(),
            null, null, user.Ip, user.AuditSuffix.TrimStart(' ', ';'));
        AfterChange();
        return ServiceResult.Ok(enabled ? "Device enabled" : "Device disabled");
    }

    public async Task<DeviceDeleteImpactDto?> GetDeleteImpactAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var target = await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (target == null) return null;
        var tags = await db.Tags.AsNoTracking().Where(t => t.DeviceId == id).Select(t => new { t.Id, t.Name }).ToListAsync();
        // The device's "_Comms." name is added to the tag names so that references to its
        // communication status are found as well.
        var names = tags.Select(t => t.Name).Append("_Comms." + target.Name).ToList();
        var ids = tags.Select(t => t.Id).ToList();
        var references = await TagReferences.FindAsync(db, names);

        return new DeviceDeleteImpactDto
        {
            DeviceId = id,
            DeviceName = target.Name,
            TagCount = tags.Count,
            GroupCount = await db.TagGroups.CountAsync(g => g.DeviceId == id),
            AlarmRuleCount = await db.AlarmRules.CountAsync(r => r.TagId != null && ids.Contains(r.TagId.Value) || names.Contains(r.Tag)),
            // Alarm rules are counted above, not listed as references.
            References = references.Where(r => r.Kind != "AlarmRule").ToList()
        };
    }

    /// <summary>
    /// Removes the device, its tags, matching alarm rules and folders, and records a tombstone for
    /// each tag so the tag's id, name and unit stay known after it is gone.
    /// </summary>
    public async Task<ServiceResult> DeleteAsync(int id, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        if (device == null) return ServiceResult.Fail(404, "Device not found.");

        // Tags, their alarm rules and the folders go in one transaction; each tag leaves a tombstone.
        await using var tx = await db.Database.BeginTransactionAsync();
        var tags = await db.Tags.Where(t => t.DeviceId == id).ToListAsync();
        var ids = tags.Select(t => t.Id).ToList();
        var names = tags.Select(t => t.Name).Append("_Comms." + device.Name).ToList();
        var rules = await db.AlarmRules.Where(r => r.TagId != null && ids.Contains(r.TagId.Value) || names.Contains(r.Tag)).ToListAsync();
        var now = DateTime.UtcNow;
        // Tombstones are added before the tags are removed, and all these changes are written by
        // the single SaveChangesAsync inside the transaction.
        db.TagTombstones.AddRange(tags.Select(t => new TagTombstone
        {
            Id = t.Id, Name = t.Name, Unit = t.Unit, DeviceId = device.Id, DeviceName = device.Name, DeletedAt = now
        }));
        db.AlarmRules.RemoveRange(rules);
        db.Tags.RemoveRange(tags);
        var groups = await db.TagGroups.Where(g => g.DeviceId == id).ToListAsync();
        db.TagGroups.RemoveRange(groups);
        db.Devices.Remove(device);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // Audit and AfterChange run only after the commit, so a failed delete triggers neither.
        await _audit.LogAsync(user.UserId, user.UserName, $"Device deleted: {device.Name}", "Config", "Device", id.ToString(),
            $"{device.Protocol} {device.GetSettings().Describe()}", null, user.Ip,
            $"{tags.Count} tag(s) and {rules.Count} alarm rule(s) removed; history kept{user.AuditSuffix}");
        AfterChange();
        return ServiceResult.Ok($"Device '{device.Name}' deleted ({tags.Count} tags, {rules.Count} alarm rules)");
    }

    // -------------------------------------------------------------------- clone & import

    /// <summary>
    /// Copies an existing device with its folders and tags (not history), and optionally its
    /// alarm rules, into a new one. New tag names come from the name template.
    /// </summary>
    public async Task<ServiceResult<DeviceDto>> CloneAsync(int id, CloneDeviceRequest req, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var src = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id);
        if (src == null) return ServiceResult<DeviceDto>.Fail(404, "Device not found.");

        // The clone is built from the same export structure as a download; the password is cleared
        // and the source's stored, already protected secret is passed separately.
        var export = await BuildExportAsync(db, src);
        export.Device.Password = null;
        // A clone is enabled or disabled according to the request, not according to the source
        // device.
        export.Device.IsEnabled = req.Enable;

        return await ImportCoreAsync(db, export, req.Name,
            req.TagNameTemplate, src.Secret, user,
            cloneRulesFrom: req.CloneAlarmRules ? src : null);
    }

    public async Task<DeviceExportDto?> ExportAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id);
        if (device == null) return null;

        var export = await BuildExportAsync(db, device);
        export.Device.Password = null;
        return export;
    }

    /// <summary>
    /// Tags are ordered by SortOrder then Id. ImportCoreAsync pairs tags, rendered names and
    /// created ids by position in this list.
    /// </summary>
    private async Task<DeviceExportDto> BuildExportAsync(AppDbContext db, Device device)
    {
        var groups = await db.TagGroups.AsNoTracking().Where(g => g.DeviceId == device.Id).ToListAsync();
        var tags = await db.Tags.AsNoTracking().Where(t => t.DeviceId == device.Id)
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Id).ToListAsync();
        return new DeviceExportDto
        {
            Device = ToDto(device),
            Groups = groups.Select(g => new TagGroupDto { Id = g.Id, DeviceId = g.DeviceId, ParentId = g.ParentId, Name = g.Name, SortOrder = g.SortOrder }).ToList(),
            Tags = tags.Select(TagService.ToDto).ToList()
        };
    }

    public async Task<ServiceResult<DeviceDto>> ImportAsync(DeviceImportRequest req, UserContext user)
    {
        // The export must carry a device and the exact format string, compared case-sensitively;
        // anything else is rejected before a context is opened.
        if (req.Export?.Device == null || !string.Equals(req.Export.Format, "torroria-device", StringComparison.Ordinal))
            return ServiceResult<DeviceDto>.Fail(400, "Not a Torroria device export.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        req.Export.Device.Password = null;
        // Without a name the exported device name is used, and the default template "{Tag}" keeps
        // tag names unchanged, which collides if those tags already exist.
        return await ImportCoreAsync(db, req.Export, req.Name ?? req.Export.Device.Name,
            req.TagNameTemplate ?? "{Tag}", null, user, cloneRulesFrom: null);
    }

    /// <summary>
    /// Shared by clone and import: creates the device and its folders, then its tags through the
    /// tag service, and for a clone copies the source's alarm rules onto the new tags. The password
    /// never travels in exports; a clone carries the source's stored secret forward.
    /// </summary>
    private async Task<ServiceResult<DeviceDto>> ImportCoreAsync(AppDbContext db, DeviceExportDto export, string name,
        string template, string? protectedSecret, UserContext user, Device? cloneRulesFrom)
    {
        // The export's device DTO is modified directly, clearing Id and Version so it is validated
        // and saved as a new device.
        var dto = export.Device;
        dto.Id = 0;
        dto.Version = 0;
        dto.Name = (name ?? "").Trim();

        var invalid = DeviceRules.Validate(dto);
        if (invalid.Count > 0) return ServiceResult<DeviceDto>.Fail(400, invalid[0], invalid);

        if (await NameTakenAsync(db, dto.Name, 0))
            return ServiceResult<DeviceDto>.Fail(409, $"A device named '{dto.Name}' already exists.");
        // Only the device cap is checked here; the tag cap is enforced later by the tag service's
        // bulk create, whose "license" errors become a 403.
        if (dto.IsEnabled && await CheckDeviceCapAsync(db, 0) is { } cap)
            return ServiceResult<DeviceDto>.Fail(403, cap);

        // Render every new tag name up front so a template can never collide silently.
        var create = export.Tags.Select(t =>
                LegacyConfigMapper.Trunc((string.IsNullOrWhiteSpace(template) ? "{Device}.{Tag}" : template)
                    .Replace("{Device}", dto.Name)
                    .Replace("{Tag}", t.Name), 100))
            .ToList();
        var existingNames = (await db.Tags.Select(t => t.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A collision is the first rendered name already used by any tag (ignoring case) or,
        // failing that, the first name the batch itself repeats.
        var collision = create.FirstOrDefault(existingNames.Contains)
            ?? create.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1)?.Key;
        if (collision != null)
            return ServiceResult<DeviceDto>.Fail(409, $"Tag name '{collision}' would not be unique. Use a tag name template such as {{Device}}.{{Tag}}.");

        // The transaction covers only the device row and its folders, and it is committed before
        // the tags are created.
        await using var tx = await db.Database.BeginTransactionAsync();

        var entity = new Device
        {
            Name = dto.Name,
            Description = dto.Description ?? "",
            IsEnabled = dto.IsEnabled,
            DefaultScanRateMs = dto.DefaultScanRateMs,
            Secret = protectedSecret ?? "",
            Version = 1,
            SortOrder = (await db.Devices.MaxAsync(d => (int?)d.SortOrder) ?? 0) + 1
        };
        entity.SetSettings(dto.Settings);
        db.Devices.Add(entity);
        await db.SaveChangesAsync();

        // Groups first (parents before children, so ids resolve).
        var groupMap = new Dictionary<int, int>();
        var pending = export.Groups.ToList();
        // Each pass adds every pending folder whose parent is already mapped, so a tree of depth n
        // needs n passes. Folders whose parent never resolves within 32 passes are not created,
        // and their tags end up with no folder.
        for (var pass = 0; pending.Count > 0 && pass < 32; pass++)
        {
            foreach (var g in pending.Where(g => g.ParentId == null || groupMap.ContainsKey(g.ParentId.Value)).ToList())
            {
                var group = new TagGroup
                {
                    DeviceId = entity.Id, Name = g.Name, SortOrder = g.SortOrder,
                    ParentId = g.ParentId == null ? null : groupMap[g.ParentId.Value]
                };
                db.TagGroups.Add(group);
                // Each folder is saved at once so its generated id is available for mapping the
                // children in later passes.
                await db.SaveChangesAsync();
                groupMap[g.Id] = group.Id;
                pending.Remove(g);
            }
        }

        await tx.CommitAsync();

        // Tags go through the tag service's bulk create.
        var create2 = export.Tags.Select((t, i) =>
        {
            // Tags are cloned from the export DTO and get the rendered name at the same index, the
            // new device id, and the mapped folder id (or none if the folder was not mapped).
            var c = t.Clone();
            c.Id = 0;
            c.Version = 0;
            c.Name = create[i];
            c.DeviceId = entity.Id;
            c.GroupId = t.GroupId != null && groupMap.TryGetValue(t.GroupId.Value, out var g) ? g : null;
            return c;
        }).ToList();

        var bulk = await _tags.BulkAsync(new TagBulkRequest { Create = create2 }, user);
        // Tag creation runs outside the transaction committed above, so on rejection the device
        // and folders are removed with a separate save.
        if (!bulk.Applied)
        {
            // The tags were rejected: take the device and its folders out again.
            var groups = await db.TagGroups.Where(g => g.DeviceId == entity.Id).ToListAsync();
            db.TagGroups.RemoveRange(groups);
            db.Devices.Remove(entity);
            await db.SaveChangesAsync();
            var error = bulk.Errors.FirstOrDefault();
            var code = error?.Operation == "license" ? 403 : 400;
            return ServiceResult<DeviceDto>.Fail(code, error == null ? "Tags could not be created." : $"{error.Name}: {error.Message}", bulk.Errors.Select(e => $"{e.Name}: {e.Message}").ToList());
        }

        var copiedRules = 0;
        if (cloneRulesFrom != null)
        {
            // Pairs each source tag name (ignoring case) with its new name and the created id at
            // the same index, so CreatedIds must follow the order of the Create list.
            var renames = export.Tags
                .Select((t, i) => (OldName: t.Name, NewName: create[i], NewId: bulk.CreatedIds[i]))
                .ToDictionary(x => x.OldName, x => (x.NewName, x.NewId), StringComparer.OrdinalIgnoreCase);
            // Only rules on the source's own tags are copied, onto the matching new tags.
            var rules = (await db.AlarmRules.AsNoTracking().ToListAsync())
                .Where(r => renames.ContainsKey(r.Tag));
            foreach (var r in rules)
            {
                var (newName, newId) = renames[r.Tag];
                db.AlarmRules.Add(new AlarmRule
                {
                    Name = LegacyConfigMapper.Trunc(r.Name + " (" + entity.Name + ")", 100),
                    Enabled = r.Enabled, TagId = newId, Tag = newName,
                    ConditionType = r.ConditionType, Limit = r.Limit, Deadband = r.Deadband,
                    OnDelaySec = r.OnDelaySec, OffDelaySec = r.OffDelaySec, Priority = r.Priority,
                    Latching = r.Latching, AlarmWhenTrue = r.AlarmWhenTrue, NoDataSeconds = r.NoDataSeconds,
                    Setpoint = r.Setpoint, MessageTemplate = r.MessageTemplate
                });
                copiedRules++;
            }
            await db.SaveChangesAsync();
        }

        await _audit.LogAsync(user.UserId, user.UserName,
            cloneRulesFrom != null ? $"Device cloned: {cloneRulesFrom.Name} → {entity.Name}" : $"Device imported: {entity.Name}",
            "Config", "Device", entity.Id.ToString(), null, null, user.Ip,
            $"{create2.Count} tag(s), {export.Groups.Count} folder(s), {copiedRules} alarm rule(s){user.AuditSuffix}");
        AfterChange();

        return ServiceResult<DeviceDto>.Ok(ToDto(entity), cloneRulesFrom != null ? "Device cloned" : "Device imported");
    }

    // -------------------------------------------------------------------------------- helpers

    private static Task<bool> NameTakenAsync(AppDbContext db, string name, int exceptId)
    {
        // The name is trimmed before comparing, matching the trimmed name that create and update
        // store; exceptId lets a device keep its own name.
        var n = name.Trim();
        return db.Devices.AnyAsync(d => d.Name == n && d.Id != exceptId);
    }

    /// <summary>
    /// Returns null when allowed, otherwise the message to show. The device being enabled is
    /// excluded from the count and then added as one. Example: max 5 with 4 other devices enabled
    /// gives 5, allowed; 5 others give 6, refused.
    /// </summary>
    private async Task<string?> CheckDeviceCapAsync(AppDbContext db, int deviceId)
    {
        var max = await _features.GetMaxConnectionsAsync();
        var current = await db.Devices.CountAsync(d => d.IsEnabled && d.Id != deviceId);
        if (current + 1 <= max) return null;
        var edition = await _features.GetEditionAsync();
        return $"Your {edition} license allows {max} enabled device(s). Disable another device or upgrade the license.";
    }

    /// <summary>
    /// A null maximum means no tag limit. Example: max 1000, 950 enabled tags on other enabled
    /// devices and 60 enabled tags on this one make 1010, so enabling is refused and 1010 is
    /// reported.
    /// </summary>
    private async Task<string?> CheckTagCapAsync(AppDbContext db, int deviceId)
    {
        var max = await _features.GetMaxTagsAsync();
        if (max == null) return null;
        var current = await db.Tags.CountAsync(t => t.IsEnabled && t.Device.IsEnabled && t.DeviceId != deviceId);
        var adding = await db.Tags.CountAsync(t => t.IsEnabled && t.DeviceId == deviceId);
        if (current + adding <= max) return null;
        var edition = await _features.GetEditionAsync();
        return $"Your {edition} license allows {max} tags on enabled devices; enabling this device would make {current + adding}.";
    }

    /// <summary>
    /// Called only after a write has been saved, so the catalog bump and the poller restart see the
    /// committed configuration.
    /// </summary>
    private void AfterChange()
    {
        _catalog.Bump();
        _control.RequestRestart();
    }
}
