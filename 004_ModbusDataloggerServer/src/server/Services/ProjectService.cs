/*
 * Builds and applies portable project bundles. ExportAsync gathers devices with their tags and
 * groups, HMI screens, alarm rules, 3D scenes, report schedules, OEE settings, production master
 * data and scripts from services and the database into one ProjectBundleDto. It clears database
 * ids so the receiving side can match entries by name. ImportAsync checks the format marker and
 * version, then merges the sections in a fixed order, skipping any existing name unless
 * OverwriteExisting is set, and tallies created, updated and skipped counts. Scenes, schedules,
 * OEE settings and scripts are staged on one DbContext and saved together, and an audit entry
 * closes the run. GroupPathOf turns tag group trees into slash paths so ImportDevicesAsync can
 * rebuild the hierarchy under new ids.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Controllers;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Scripting;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Portable project snapshot: the whole engineering work-set — device blueprints (connections with tags and groups),
/// HMI screens, alarm rules, 3D scenes, report schedules, the OEE line settings, production master data and scripts —
/// as one versioned JSON document. Deliberately a *definition* transfer, not a runtime backup: tag values, alarm history
/// and report history stay behind (use Database backup for that).
/// </summary>
public class ProjectService(
    IDbContextFactory<AppDbContext> dbFactory,
    IConfigurationService config,
    IHmiService hmi,
    IAlarmService alarms,
    IAuditLogService audit,
    IProductionService production,
    IDeviceService devices,
    ITagService tags,
    ISecretProtector secrets,
    ScriptHost? scriptHost = null)
    : IProjectService
{
    /// <summary>
    /// Captures the primary constructor parameter as a field so ImportDevicesAsync can reach it as
    /// this.devices, because that method's own parameter named devices shadows it.
    /// </summary>
    private readonly IDeviceService devices = devices;
    /// <summary>
    /// Shared by export and import through JsonOptions: indented camelCase output, case-insensitive
    /// property reading, and every property written even when it is null or default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
    };

    /// <summary>
    /// ImportAsync rejects any bundle whose Format differs from this string under an ordinal,
    /// case-sensitive comparison.
    /// </summary>
    public const string FormatName = "torroria-sentriq-project";

    public JsonSerializerOptions JsonOptions => Json;

    /// <summary>
    /// Sections are sorted by name, code or start time, so two exports of unchanged data list
    /// entries in the same order. The includeSecrets flag only governs device passwords.
    /// </summary>
    public async Task<ProjectBundleDto> ExportAsync(bool includeSecrets, string userName)
    {
        var b = new ProjectBundleDto
        {
            ProductVersion = typeof(ProjectService).Assembly.GetName().Version?.ToString(3) ?? "",
            ExportedAtUtc = DateTime.UtcNow,
            ExportedBy = userName,
            IncludesSecrets = includeSecrets
        };
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            // This context only lists the devices. The per-device content, with tags and groups,
            // comes from devices.ExportAsync.
            foreach (var d in await db.Devices.AsNoTracking().OrderBy(d => d.Name).ToListAsync())
            {
                var export = await devices.ExportAsync(d.Id);
                // A device the service cannot export is left out without a log or warning.
                if (export is null)
                    continue;
                // The device secret lives on the entity, outside the export DTO — only carry it when secrets are wanted.
                export.Device.Password = includeSecrets && !string.IsNullOrEmpty(d.Secret) ? secrets.Unprotect(d.Secret) : null;
                // Zeroing ids leaves the name as the only key. On import, ImportDevicesAsync
                // matches devices by name.
                export.Device.Id = 0;
                // Ids are local to the database; the name + parent relationships make the transfer portable.
                foreach (var t in export.Tags)
                {
                    t.Id = 0;
                    // Version is zeroed with Id because the importer copies both from the target's
                    // same-named tag, or zeroes them for a new tag.
                    t.Version = 0;
                    t.DeviceId = 0;
                }

                b.Devices.Add(export);
            }
        }

        var screens = await hmi.GetScreensAsync();
        foreach (var s in screens.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The list call is followed by a full read per screen. A screen that returns null on
            // the second read is skipped.
            var full = await hmi.GetScreenAsync(s.Id);
            if (full is null)
                continue;
            full.Id = 0;
            b.HmiScreens.Add(full);
        }

        foreach (var r in (await alarms.GetRulesAsync()).OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The rule DTOs returned by the service are edited in place before they are added to
            // the bundle.
            r.Id = 0;
            r.ShelvedUntil = null; // runtime state
            b.AlarmRules.Add(r);
        }

        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            // Scenes travel as name plus raw Json text only. Their id and timestamps stay behind.
            b.Scenes3d = await db.Scenes3d.AsNoTracking().OrderBy(s => s.Name).Select(s => new Scene3dDto { Name = s.Name, Json = s.Json }).ToListAsync();

            // Maps device ids to names so each schedule's ConnectionId is exported as a name. An
            // id with no matching device exports as null, the same as an unbound schedule.
            var configs = await db.Devices.AsNoTracking().Select(c => new { c.Id, DeviceName = c.Name }).ToListAsync();
            b.ReportSchedules = (await db.ReportSchedules.AsNoTracking().OrderBy(s => s.Name).ToListAsync()).Select(s => new ProjectReportScheduleDto
            {
                Name = s.Name,
                Enabled = s.Enabled,
                ConnectionName = s.ConnectionId is null ? null : configs.FirstOrDefault(c => c.Id == s.ConnectionId)?.DeviceName,
                Frequency = s.Frequency,
                Hour = s.Hour,
                WeekDay = s.WeekDay,
                Format = s.Format,
                Aggregation = s.Aggregation,
                AggregateFunction = s.AggregateFunction,
                PeriodHours = s.PeriodHours,
                Recipients = s.Recipients
            }).ToList();

            // Only the first OeeSettings row is read, since the line settings are treated as a
            // single row.
            var oee = await db.OeeSettings.AsNoTracking().FirstOrDefaultAsync();
            if (oee is not null)
            {
                oee.Id = 0;
                b.Oee = oee;
            }

            b.DowntimeReasons = (await production.GetReasonsAsync()).OrderBy(r => r.Code).ToList();
            // ForEach clears the ids on the DTOs the production service returned. The same applies
            // to shifts and products below.
            b.DowntimeReasons.ForEach(r => r.Id = 0);
            b.Shifts = (await production.GetShiftsAsync()).OrderBy(s => s.StartTime).ToList();
            b.Shifts.ForEach(s => s.Id = 0);
            b.Products = (await production.GetProductsAsync()).OrderBy(p => p.Code).ToList();
            b.Products.ForEach(p => p.Id = 0);

            // The Enabled flag is exported as is. ImportAsync decides separately whether an
            // imported script may stay enabled.
            b.Scripts = (await db.Scripts.AsNoTracking().OrderBy(x => x.Name).ToListAsync()).Select(x => new ProjectScriptDto
            {
                Name = x.Name, Description = x.Description, Kind = x.Kind, Trigger = x.Trigger,
                IntervalMs = x.IntervalMs, Tags = x.Tags, Code = x.Code, Enabled = x.Enabled
            }).ToList();
        }

        return b;
    }

    /// <summary>
    /// Sections run in this order: connections, devices, screens, rules, then the database-backed
    /// sections, then production data, then the audit entry. The format checks throw before
    /// anything is written. Only some failures become warnings; exceptions from other service calls
    /// propagate out of this method.
    /// </summary>
    public async Task<ProjectImportResultDto> ImportAsync(ProjectImportRequest request, int maxActiveConnections, string userId, string userName, string ip)
    {
        var b = request.Bundle;
        var o = request.Options;
        var res = new ProjectImportResultDto();
        if (!string.Equals(b.Format, FormatName, StringComparison.Ordinal))
            throw new InvalidOperationException($"Not a Torroria SENTRIQ project file (format '{b.Format}').");
        // Bundles with FormatVersion 2 or lower are accepted. Anything higher is refused outright.
        if (b.FormatVersion > 2)
            throw new InvalidOperationException($"Project format v{b.FormatVersion} is newer than this version supports (v2). Upgrade the software first.");

        // Carries the caller's identity into the device and tag service calls. Its fourth argument
        // is passed as null.
        var user = new UserContext(userId, userName, ip, null);

        // ----- connections (with their tag blueprints) -----
        var existingConfigs = await config.GetConfigsAsync();
        // Counts active connections on the target and increments as imports activate more, so the
        // cap covers the whole batch. Example: limit 3 with 2 active, and two new active
        // connections in the bundle: the first brings the count to 3, the second fails 3 + 1 > 3
        // and is imported inactive with a warning.
        var activeConnections = existingConfigs.Count(c => c.IsActive);
        foreach (var c in b.Connections)
        {
            // Entries with a blank name are dropped without a skip count or log line.
            if (string.IsNullOrWhiteSpace(c.DeviceName))
                continue;
            // The existing list is read once before the loop, so connections created earlier in
            // this loop are not seen by later entries with the same name.
            var existing = existingConfigs.FirstOrDefault(x => string.Equals(x.DeviceName, c.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && !o.OverwriteExisting)
            {
                res.Skipped++;
                res.Log.Add($"Connection '{c.DeviceName}' exists; skipped");
                continue;
            }

            // The existing id turns the save into an update, while 0 creates a new connection.
            var alreadyActive = existing?.IsActive ?? false;
            c.Id = existing?.Id ?? 0;
            if (string.IsNullOrEmpty(c.OpcUaPassword) && existing is not null)
                c.OpcUaPassword = existing.OpcUaPassword; // masked on export; don't wipe it on re-import
            // With ActivateConnections, a connection is active if either the bundle or the target
            // has it active. Without it, the target's state is kept, so new connections arrive
            // inactive. An active connection is never switched off here.
            c.IsActive = o.ActivateConnections ? c.IsActive || alreadyActive : alreadyActive;
            // Only a change from inactive to active takes a licence slot.
            if (c.IsActive && !alreadyActive)
            {
                if (activeConnections + 1 > maxActiveConnections)
                {
                    c.IsActive = false;
                    res.Warnings.Add($"Connection '{c.DeviceName}' imported inactive: licensed limit of {maxActiveConnections} active connection(s) reached.");
                }
                else
                    activeConnections++;
            }
            // Registers reuse the existing register id with the same tag name, compared
            // case-insensitively, so SaveConfigAsync updates them. Unmatched registers get 0.
            foreach (var r in c.Registers)
                r.Id = existing?.Registers.FirstOrDefault(x => string.Equals(x.TagName, r.TagName, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            // Only InvalidOperationException from the save is turned into a skip and warning.
            // Other exceptions abort the import.
            try
            {
                await config.SaveConfigAsync(c, userId, userName, ip);
                if (existing is null) res.Created++; else res.Updated++;
                res.Log.Add($"Connection '{c.DeviceName}' {(existing is null ? "created" : "updated")} ({c.Registers.Count} tags)");
            }
            catch (InvalidOperationException ex)
            {
                res.Skipped++;
                res.Warnings.Add($"Connection '{c.DeviceName}' not imported: {ex.Message}");
            }
        }

        // ----- devices -----
        await ImportDevicesAsync(b.Devices, o, maxActiveConnections, user, res);

        // ----- HMI screens -----
        var existingScreens = await hmi.GetScreensAsync();
        // Unlike connections, a screen skipped because it exists adds no log line.
        foreach (var s in b.HmiScreens)
        {
            if (string.IsNullOrWhiteSpace(s.Name))
                continue;
            var existing = existingScreens.FirstOrDefault(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && !o.OverwriteExisting)
            {
                res.Skipped++;
                continue;
            }

            // Taking the existing id makes SaveScreenAsync overwrite that screen instead of adding
            // a second one with the same name.
            s.Id = existing?.Id ?? 0;
            var r = await hmi.SaveScreenAsync(s, userName);
            // A failed save is reported through the result object rather than an exception, and is
            // counted as skipped.
            if (!r.Success)
            {
                res.Skipped++;
                res.Warnings.Add($"HMI screen '{s.Name}' not imported: {r.Message}");
                continue;
            }

            if (existing is null) res.Created++; else res.Updated++;
            res.Log.Add($"HMI screen '{s.Name}' {(existing is null ? "created" : "updated")}");
        }

        // ----- alarm rules -----
        var existingRules = await alarms.GetRulesAsync();
        foreach (var r in b.AlarmRules)
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                continue;
            var existing = existingRules.FirstOrDefault(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && !o.OverwriteExisting)
            {
                res.Skipped++;
                continue;
            }

            r.Id = existing?.Id ?? 0;
            // Overwriting a rule keeps the target's current shelve time. New rules arrive
            // unshelved.
            r.ShelvedUntil = existing?.ShelvedUntil;
            await alarms.SaveRuleAsync(r, userId, userName, ip);
            if (existing is null) res.Created++; else res.Updated++;
            res.Log.Add($"Alarm rule '{r.Name}' {(existing is null ? "created" : "updated")}");
        }

        // Scene, schedule, OEE and script changes are tracked on this one context and written by
        // the single SaveChangesAsync after the scripts loop.
        await using var db = await dbFactory.CreateDbContextAsync();

        // ----- 3D scenes (edited in place → revision the old one) -----
        foreach (var s in b.Scenes3d)
        {
            if (string.IsNullOrWhiteSpace(s.Name))
                continue;
            try
            {
                // The parse only checks that the text is valid JSON. A null Json is checked as
                // "{}" and passes.
                JsonDocument.Parse(s.Json ?? "{}");
            }
            catch
            {
                res.Warnings.Add($"3D scene '{s.Name}' has invalid JSON; skipped");
                res.Skipped++;
                continue;
            }

            // The query is tracked, unlike the export queries, so editing existing below is
            // written by SaveChangesAsync.
            var existing = await db.Scenes3d.FirstOrDefaultAsync(x => x.Name == s.Name);
            if (existing is not null && !o.OverwriteExisting)
            {
                res.Skipped++;
                continue;
            }

            if (existing is null)
            {
                // A new scene with null Json is stored with an empty objects array.
                db.Scenes3d.Add(new Scene3d { Name = s.Name, Json = s.Json ?? "{\"objects\":[]}" });
                res.Created++;
            }
            else
            {
                // A null Json keeps the current content. A revision is recorded only when the
                // content actually changes, and it holds the scene as it was before the import.
                var newJson = s.Json ?? existing.Json;
                if (newJson != existing.Json)
                    await RevisionStore.AddAsync(db, "scene", existing.Id, existing.Name, JsonSerializer.Serialize(new Scene3dDto { Id = existing.Id, Name = existing.Name, Json = existing.Json }, RevisionStore.Json), userName); // what the import replaced
                existing.Json = newJson;
                existing.UpdatedAt = DateTime.UtcNow;
                res.Updated++;
            }

            res.Log.Add($"3D scene '{s.Name}' {(existing is null ? "created" : "updated")}");
        }

        // ----- report schedules -----
        var existingConfigsDb = await db.Devices.AsNoTracking().Select(c => new { c.Id, DeviceName = c.Name }).ToListAsync();
        foreach (var s in b.ReportSchedules)
        {
            if (string.IsNullOrWhiteSpace(s.Name))
                continue;
            var existing = await db.ReportSchedules.FirstOrDefaultAsync(x => x.Name == s.Name);
            if (existing is not null && !o.OverwriteExisting)
            {
                res.Skipped++;
                continue;
            }

            // CreatedAt is set only for new rows. Updated rows keep theirs.
            var row = existing ?? new ReportSchedule { CreatedAt = DateTime.UtcNow };
            row.Name = s.Name;
            row.Enabled = s.Enabled;
            // A connection name with no matching device leaves ConnectionId null, unbinding the
            // schedule without a warning.
            row.ConnectionId = s.ConnectionName is null ? null : existingConfigsDb.FirstOrDefault(c => string.Equals(c.DeviceName, s.ConnectionName, StringComparison.OrdinalIgnoreCase))?.Id;
            row.Frequency = s.Frequency;
            row.Hour = s.Hour;
            row.WeekDay = s.WeekDay;
            row.Format = s.Format;
            row.Aggregation = s.Aggregation;
            row.AggregateFunction = s.AggregateFunction;
            row.PeriodHours = s.PeriodHours;
            row.Recipients = s.Recipients;
            row.UpdatedAt = DateTime.UtcNow;
            if (existing is null)
            {
                db.ReportSchedules.Add(row);
                res.Created++;
            }
            else
                res.Updated++;

            res.Log.Add($"Report schedule '{s.Name}' {(existing is null ? "created" : "updated")}");
        }

        // ----- OEE line settings (singleton) -----
        if (b.Oee is not null)
        {
            // Only the first settings row is considered. It is created if absent, or overwritten
            // field by field when OverwriteExisting is set.
            var existing = await db.OeeSettings.FirstOrDefaultAsync();
            if (existing is null || o.OverwriteExisting)
            {
                var isNew = existing is null;
                existing ??= new OeeSettings();
                existing.Enabled = b.Oee.Enabled;
                existing.LineName = b.Oee.LineName;
                existing.RunningTag = b.Oee.RunningTag;
                existing.CountTag = b.Oee.CountTag;
                existing.RejectTag = b.Oee.RejectTag;
                existing.IdealRatePerMin = b.Oee.IdealRatePerMin;
                existing.MinStopSeconds = b.Oee.MinStopSeconds;
                existing.CounterMode = b.Oee.CounterMode;
                existing.CounterBits = b.Oee.CounterBits;
                existing.TargetOee = b.Oee.TargetOee;
                existing.UpdatedAt = DateTime.UtcNow;
                if (isNew)
                {
                    db.OeeSettings.Add(existing);
                    res.Created++;
                }
                else
                    res.Updated++;

                // An existing row without OverwriteExisting counts as one skip.
                res.Log.Add($"OEE line settings '{existing.LineName}' {(isNew ? "created" : "updated")}");
            }
            else
                res.Skipped++;
        }

        // ----- scripts -----
        var scriptsChanged = false;
        foreach (var sc in b.Scripts)
        {
            var dto = new ScriptDto { Name = sc.Name, Description = sc.Description, Kind = sc.Kind, Trigger = sc.Trigger, IntervalMs = sc.IntervalMs, Tags = sc.Tags, Code = sc.Code, Enabled = sc.Enabled };
            // Validation runs before the name lookup, so an invalid script is rejected even when a
            // script with that name already exists.
            var invalid = ScriptValidation.Normalize(dto);
            if (invalid is not null) { res.Skipped++; res.Warnings.Add($"Script '{sc.Name}' not imported: {invalid}"); continue; }
            var existing = await db.Scripts.FirstOrDefaultAsync(x => x.Name == dto.Name);
            if (existing is not null && !o.OverwriteExisting) { res.Skipped++; continue; }

            // A project carries code from another machine; bringing it IN arms it on yours, so new imports land
            // disabled until someone reviews and turns them on. Updates stay enabled only when both copies are enabled
            // and the code is unchanged. Library entries are pure code and not runnable, so they keep the project's state.
            // A revision captures what the import *replaced*, never an insert.
            var codeChanged = existing is null || existing.Code != dto.Code;
            // A library script keeps the bundle's state. Any other kind stays enabled only if it
            // exists, its code is unchanged, and both copies are enabled. For a new script
            // codeChanged is true and the && stops before existing! is read. Example: an enabled
            // server script re-imported with edited code lands disabled.
            var keepEnabled = dto.Kind == "library" ? dto.Enabled
                : !codeChanged && existing!.Enabled && dto.Enabled;
            // The review warning is raised only for server scripts that the bundle had enabled.
            // Other non-library kinds are disabled without a warning.
            if (dto.Kind == "server" && dto.Enabled && !keepEnabled)
                res.Warnings.Add($"Script '{dto.Name}' imported disabled. Review it and enable it under Engineering → Scripts.");

            var row = existing ?? new Script { CreatedAt = DateTime.UtcNow };
            // A revision is written when any listed field differs. A change in Enabled alone does
            // not create a revision.
            if (existing is not null && (existing.Code != dto.Code || existing.Trigger != dto.Trigger || existing.Tags != dto.Tags || existing.IntervalMs != dto.IntervalMs || existing.Kind != dto.Kind || existing.Description != dto.Description))
                await RevisionStore.AddAsync(db, "script", existing.Id, existing.Name, JsonSerializer.Serialize(Controllers.ScriptsController.ToDto(existing), RevisionStore.Json), userName);
            row.Name = dto.Name; row.Description = dto.Description; row.Kind = dto.Kind; row.Trigger = dto.Trigger; row.IntervalMs = dto.IntervalMs; row.Tags = dto.Tags; row.Code = dto.Code; row.Enabled = keepEnabled;
            // UpdatedBy is cut to its first 100 characters.
            row.UpdatedAt = DateTime.UtcNow; row.UpdatedBy = userName.Length > 100 ? userName[..100] : userName;
            if (existing is null) { db.Scripts.Add(row); res.Created++; } else res.Updated++;
            res.Log.Add($"Script '{dto.Name}' {(existing is null ? "created" : "updated")}{(keepEnabled ? "" : " (disabled)")}");
            // Set for every created or updated script, including ones imported disabled.
            scriptsChanged = true;
        }
        await db.SaveChangesAsync();
        // The reload runs only after the commit so the host reads the saved rows. It is skipped
        // when no ScriptHost was injected.
        if (scriptsChanged) scriptHost?.Reload();

        // ----- production master data -----
        var (crP, upP) = await production.ImportMasterDataAsync(b.DowntimeReasons, b.Shifts, b.Products, o.OverwriteExisting, userId, userName, ip);
        res.Created += crP;
        res.Updated += upP;
        if (crP + upP > 0)
            res.Log.Add($"Production master data: {crP} created, {upP} updated (reasons/shifts/products)");

        // The audit text combines this run's totals with the bundle's exporter, export time in
        // universal sortable format, and product version.
        await audit.LogAsync(userId, userName, "Project Imported", "Config", "Project", null, null, null, ip,
            $"{res.Created} created, {res.Updated} updated, {res.Skipped} skipped; exported {b.ExportedAtUtc:u} by {b.ExportedBy} (v{b.ProductVersion})");
        return res;
    }

    /// <summary>
    /// New devices go through devices.ImportAsync. Existing ones are updated, then their tag groups
    /// and tags are merged by path and name.
    /// </summary>
    private async Task ImportDevicesAsync(System.Collections.Generic.List<DeviceExportDto> devices, ProjectImportOptions o, int maxActive, UserContext user, ProjectImportResultDto res)
    {
        if (devices.Count == 0)
            return;
        var existing = await this.devices.ListAsync();
        // Counts enabled devices separately from connections, with the same slot rule: only a
        // switch from disabled to enabled takes a slot against maxActive.
        var activeDevices = existing.Devices.Count(d => d.IsEnabled);
        foreach (var e in devices)
        {
            // The trimmed name is used both for matching and as the name of a created device.
            var name = e.Device.Name?.Trim() ?? "";
            if (name.Length == 0)
                continue;
            var match = existing.Devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match is not null && !o.OverwriteExisting)
            {
                res.Skipped++;
                res.Log.Add($"Device '{name}' exists; skipped");
                continue;
            }

            // Same activation rule as connections: with ActivateConnections, enabled if either
            // side is enabled; otherwise the target's state, so new devices start disabled.
            var startEnabled = o.ActivateConnections ? e.Device.IsEnabled || (match?.IsEnabled ?? false) : match?.IsEnabled ?? false;
            if (startEnabled && !(match?.IsEnabled ?? false))
            {
                if (activeDevices + 1 > maxActive)
                {
                    startEnabled = false;
                    res.Warnings.Add($"Device '{name}' imported disabled: licensed limit of {maxActive} enabled device(s) reached.");
                }
                else
                    activeDevices++;
            }
            e.Device.IsEnabled = startEnabled;

            if (match is null)
            {
                var r = await this.devices.ImportAsync(new DeviceImportRequest { Export = e, Name = name, TagNameTemplate = "{Tag}" }, user);
                if (!r.Success)
                {
                    res.Skipped++;
                    res.Warnings.Add($"Device '{name}' not imported: {r.Message}");
                    continue;
                }

                // When the bundle carries a password, it is written by a second UpdateAsync on the
                // device just created.
                if (!string.IsNullOrEmpty(e.Device.Password))
                {
                    var dev = r.Data!;
                    dev.Password = e.Device.Password;
                    await this.devices.UpdateAsync(dev, user);
                }

                res.Created++;
                res.Log.Add($"Device '{name}' created ({e.Tags.Count} tags)");
            }
            else
            {
                // The name match comes from the list, and the full device is re-read here for the
                // update.
                var dev = await this.devices.GetAsync(match.Id);
                dev.Description = e.Device.Description;
                dev.DefaultScanRateMs = e.Device.DefaultScanRateMs;
                dev.IsEnabled = startEnabled;
                // The protocol itself is not changed. Protocol-specific settings are copied only
                // when both sides use the same protocol, and otherwise the target keeps its own.
                if (dev.Protocol == e.Device.Protocol)
                    dev.Settings = e.Device.Settings;
                dev.Password = string.IsNullOrEmpty(e.Device.Password) ? null : e.Device.Password;
                var r = await this.devices.UpdateAsync(dev, user);
                if (!r.Success)
                {
                    res.Skipped++;
                    res.Warnings.Add($"Device '{name}' not updated: {r.Message}");
                    continue;
                }

                // tags + groups: group paths get unique per (device, name, parent) — create missing groups, then tags
                var existingGroups = await tags.GetGroupsAsync(match.Id);
                // Maps slash paths of the target's groups to their ids, case-insensitively.
                // Missing groups are added as they are created.
                var groupPathToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in existingGroups)
                    groupPathToId[GroupPathOf(existingGroups, g.Id)] = g.Id;
                // Gives each bundle group id its path within the bundle's own group list, so tags
                // can be mapped from bundle ids to target ids.
                var exportGroupPath = e.Groups.ToDictionary(g => g.Id, g => GroupPathOf(e.Groups, g.Id));
                // Shallow paths are handled first so parents exist before children. Example:
                // "Line1" (0 slashes) is created before "Line1/Pumps" (1 slash), whose parent
                // lookup then finds Line1's new id.
                foreach (var path in exportGroupPath.Values.OrderBy(p => p.Count(c => c == '/')))
                {
                    if (groupPathToId.ContainsKey(path))
                        continue;
                    // The parent path is everything before the last slash, and the group name is
                    // the last segment. If the parent is not in the map, the group is created with
                    // no parent.
                    var cut = path.Contains('/') ? path[..path.LastIndexOf('/')] : null;
                    var saved = await tags.SaveGroupAsync(new TagGroupDto { DeviceId = match.Id, Name = path[(path.LastIndexOf('/') + 1)..], ParentId = cut is not null && groupPathToId.TryGetValue(cut, out var pid) ? pid : null }, user);
                    // A failed group save is dropped without a warning, so tags meant for it end
                    // up without a group.
                    if (saved.Success)
                        groupPathToId[path] = saved.Data!.Id;
                }

                // Target tags are read in one page of up to 5000 and keyed by name,
                // case-insensitively.
                var existingTags = (await tags.QueryAsync(new TagQuery { DeviceId = match.Id, PageSize = 5000 })).Items.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
                var bulk = new TagBulkRequest();
                foreach (var t in e.Tags)
                {
                    var clone = t.Clone();
                    clone.DeviceId = match.Id;
                    // The group is resolved through two lookups, bundle id to path and path to
                    // target id. If either lookup misses, the tag has no group.
                    clone.GroupId = t.GroupId is null ? null : exportGroupPath.TryGetValue(t.GroupId!.Value, out var path) && groupPathToId.TryGetValue(path, out var gid) ? gid : null;
                    // A name match takes the target tag's Id and Version so BulkAsync updates that
                    // row. Other tags are created.
                    if (existingTags.TryGetValue(t.Name, out var hit))
                    {
                        clone.Id = hit.Id;
                        clone.Version = hit.Version;
                        bulk.Update.Add(clone);
                    }
                    else
                    {
                        clone.Id = 0;
                        clone.Version = 0;
                        bulk.Create.Add(clone);
                    }
                }

                var applied = await tags.BulkAsync(bulk, user);
                // Only the first bulk error is reported, and the device is still counted as
                // updated.
                if (!applied.Applied)
                    res.Warnings.Add($"Tags of device '{name}' not imported: {applied.Errors.FirstOrDefault()?.Name} {applied.Errors.FirstOrDefault()?.Message}");
                res.Updated++;
                res.Log.Add($"Device '{name}' updated ({applied.Created} tags created, {applied.Updated} updated)");
            }
        }
    }

    /// <summary>
    /// Walks ParentId links upward, putting each name in front, so groups A (id 1) and B (id 2,
    /// parent 1) give "A/B" for id 2. An unknown id yields "". The walk stops at a missing parent
    /// or after 32 levels, which also ends any cycle.
    /// </summary>
    private static string GroupPathOf(System.Collections.Generic.List<TagGroupDto> groups, int id)
    {
        var parts = new System.Collections.Generic.List<string>();
        int? cur = id;
        var guard = 0;
        while (cur.HasValue && guard++ < 32)
        {
            var g = groups.FirstOrDefault(x => x.Id == cur.Value);
            if (g is null)
                break;
            parts.Insert(0, g.Name);
            cur = g.ParentId;
        }

        return string.Join("/", parts);
    }
}
