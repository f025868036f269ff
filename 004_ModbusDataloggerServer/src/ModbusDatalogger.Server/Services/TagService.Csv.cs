using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Tag CSV export and import (Contracts <see cref="TagCsv"/>). An import splits the file into
/// updates (by tag name) and creates, auto-creates the folder paths it names, and hands the
/// rows to <see cref="BulkAsync"/> so validation and the all-or-nothing apply stay in one place.
/// </summary>
public partial class TagService
{
    private static AddressStyle StyleOf(Device d) =>
        (d.GetSettings() as ModbusSettingsBase)?.AddressStyle ?? AddressStyle.ZeroBased;

    public async Task<string> ExportCsvAsync(int? deviceId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var devices = await db.Devices.AsNoTracking().ToDictionaryAsync(d => d.Id);
        var groups = await db.TagGroups.AsNoTracking().ToListAsync();
        var tags = await db.Tags.AsNoTracking().Where(t => deviceId == null || t.DeviceId == deviceId)
            .OrderBy(t => t.DeviceId).ThenBy(t => t.SortOrder).ThenBy(t => t.Name).ToListAsync();
        return TagCsv.Export(tags.Select(ToDto),
            id => devices.TryGetValue(id, out var d) ? (d.Name, d.Protocol, StyleOf(d)) : ("", DeviceProtocol.ModbusTcp, AddressStyle.ZeroBased),
            gid => GroupPath(groups, gid)!);
    }

    public async Task<TagBulkResult> ImportCsvAsync(CsvImportRequest req, UserContext user)
    {
        var warnings = new List<string>();
        var records = TagCsv.Parse(req.Csv, warnings);
        var result = new TagBulkResult { Warnings = warnings };
        if (records.Count == 0)
        {
            result.Errors.Add(new TagRowError { Operation = "import", Message = warnings.FirstOrDefault() ?? "The file contains no tag rows." });
            return result;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var devices = await db.Devices.AsNoTracking().ToListAsync();
        var groups = await db.TagGroups.AsNoTracking().ToListAsync();
        var byName = (await db.Tags.AsNoTracking().ToListAsync()).ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var defaultDevice = req.DefaultDeviceId is { } dd ? devices.FirstOrDefault(d => d.Id == dd) : null;

        var core = new TagBulkRequest { DryRun = true };
        var lines = new List<(string Verb, int Line)>();
        var newGroups = new HashSet<(int DeviceId, string Path)>();
        var pending = new List<(TagDto Dto, int DeviceId, string Path)>();
        void Err(int line, string name, string message) =>
            result.Errors.Add(new TagRowError { Operation = "import", Index = line, Name = name, Message = message });

        foreach (var rec in records)
        {
            var name = rec.Get(TagCsv.TagName);
            if (name.Length == 0) { Err(rec.Line, "", "Tag Name is empty."); continue; }

            Device? device = null;
            if (rec.Get(TagCsv.Device).Length > 0)
            {
                device = devices.FirstOrDefault(d => string.Equals(d.Name, rec.Get(TagCsv.Device), StringComparison.OrdinalIgnoreCase));
                if (device is null) { Err(rec.Line, name, $"Device '{rec.Get(TagCsv.Device)}' not found."); continue; }
            }

            TagDto dto;
            var verb = byName.TryGetValue(name, out var existing) ? "update" : "create";
            if (existing != null)
            {
                dto = ToDto(existing);
                device ??= devices.First(d => d.Id == existing.DeviceId);
            }
            else
            {
                device ??= defaultDevice;
                if (device is null) { Err(rec.Line, name, "New tag needs a Device column (or choose a target device)."); continue; }
                dto = NewTagDefaults(device);
            }

            dto.DeviceId = device.Id;
            var problems = TagCsv.Apply(rec, dto, device.Protocol, StyleOf(device));
            foreach (var p in problems) Err(rec.Line, name, p);
            if (problems.Count > 0) continue;

            if (rec.Has(TagCsv.Group))
            {
                var path = string.Join("/", rec.Get(TagCsv.Group).Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                dto.GroupId = path.Length == 0 ? null : FindGroup(groups, device.Id, path);
                if (path.Length > 0 && dto.GroupId is null)
                {
                    newGroups.Add((device.Id, path));
                    pending.Add((dto, device.Id, path));
                }
            }

            if (existing != null)
            {
                if (AuditDiff.Compare(ToDto(existing), dto, "").Count == 0) { result.Unchanged++; continue; }
                core.Update.Add(dto);
            }
            else core.Create.Add(dto);
            lines.Add((verb, rec.Line));
        }
        if (result.Errors.Count > 0) return result;

        var first = await BulkAsync(core, user);
        if (first.Errors.Count > 0)
        {
            foreach (var e in first.Errors)
                result.Errors.Add(new TagRowError
                {
                    Operation = "import", TagId = e.TagId, Name = e.Name, Message = e.Message,
                    Index = lines.Where(l => l.Verb == e.Operation).ElementAtOrDefault(e.Index).Line,
                });
            return result;
        }

        result.Created = core.Create.Count;
        result.Updated = core.Update.Count;
        if (newGroups.Count > 0) result.Warnings.Add($"{newGroups.Count} folder(s) will be created.");
        if (req.DryRun) return result;

        // Missing folders are created parent-first, then the rows are applied for real.
        foreach (var (deviceId, path) in newGroups)
        {
            int? parent = null;
            foreach (var part in path.Split('/'))
            {
                var g = groups.FirstOrDefault(x => x.DeviceId == deviceId && x.ParentId == parent
                    && string.Equals(x.Name, part, StringComparison.OrdinalIgnoreCase));
                if (g is null)
                {
                    g = new TagGroup { DeviceId = deviceId, ParentId = parent, Name = part };
                    db.TagGroups.Add(g);
                    await db.SaveChangesAsync();
                    groups.Add(g);
                }
                parent = g.Id;
            }
        }
        foreach (var (dto, deviceId, path) in pending) dto.GroupId = FindGroup(groups, deviceId, path);

        core.DryRun = false;
        var second = await BulkAsync(core, user);
        second.Warnings.InsertRange(0, warnings);
        second.Unchanged += result.Unchanged;
        return second;
    }
}
