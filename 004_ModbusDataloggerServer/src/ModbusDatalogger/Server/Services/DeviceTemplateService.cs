/*
 * Manages device templates from two sources. Built-in templates are read once from embedded JSON
 * resources. User templates are stored as JSON rows in the database, and a user template hides any
 * built-in with the same key, compared case-insensitively. Listing and lookup merge the two
 * sources. Import validates a template and upserts its row, export builds a template from a
 * device's tags and alarm rules, and apply creates prefixed tags on a device, optionally adds
 * alarm rules, and writes an audit entry. Each operation opens its own short-lived DbContext from
 * the factory.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public sealed class DeviceTemplateService : IDeviceTemplateService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ITagService _tags;
    private readonly IAlarmService _alarms;
    private readonly IAuditLogService _audit;

    public DeviceTemplateService(
        IDbContextFactory<AppDbContext> dbFactory, ITagService tags,
        IAlarmService alarms, IAuditLogService audit)
    {
        _dbFactory = dbFactory; _tags = tags; _alarms = alarms; _audit = audit;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; the same options
    /// read resources and rows and write rows, so stored templates round-trip in one format.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Lazy defers the resource scan to first use and runs LoadBuiltIns once; every caller then
    /// shares the same list and template instances.
    /// </summary>
    private static readonly Lazy<List<DeviceTemplateDto>> BuiltIns = new(LoadBuiltIns);

    private static List<DeviceTemplateDto> LoadBuiltIns()
    {
        var asm = Assembly.GetExecutingAssembly();
        var set = new List<DeviceTemplateDto>();
        // Only resources whose names contain ".Templates.Devices." and end in ".json" are read; a
        // null result is skipped, but malformed JSON throws out of the loader, and Lazy in its
        // default mode caches that exception.
        foreach (var res in asm.GetManifestResourceNames()
                     .Where(n => n.Contains(".Templates.Devices.") && n.EndsWith(".json")))
        {
            using var stream = asm.GetManifestResourceStream(res)!;
            var template = JsonSerializer.Deserialize<DeviceTemplateDto>(stream, Json);
            if (template is null) continue;
            template.BuiltIn = true;
            set.Add(template);
        }
        return set.OrderBy(t => t.Category).ThenBy(t => t.Manufacturer).ThenBy(t => t.Model).ToList();
    }

    public static IReadOnlyList<DeviceTemplateDto> BuiltInTemplates => BuiltIns.Value;

    /// <summary>
    /// Each call queries the database and re-parses every row; rows with invalid JSON are dropped
    /// silently, and BuiltIn is forced false whatever the stored JSON says.
    /// </summary>
    private async Task<List<DeviceTemplateDto>> UserTemplatesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.DeviceTemplates.AsNoTracking().ToListAsync();
        var list = new List<DeviceTemplateDto>();
        foreach (var row in rows)
        {
            try
            {
                var t = JsonSerializer.Deserialize<DeviceTemplateDto>(row.Json, Json);
                if (t is null) continue;
                t.BuiltIn = false;
                list.Add(t);
            }
            catch (JsonException) { /* skip a malformed stored template */ }
        }
        return list;
    }

    public async Task<List<DeviceTemplateSummary>> ListAsync()
    {
        // The override is a case-insensitive key match: with built-ins "a" and "b" and a user
        // template "A", the result holds built-in "b" and user "A", sorted like the built-ins.
        var user = await UserTemplatesAsync();
        // User templates override built-ins of the same key.
        return BuiltIns.Value.Where(b => user.All(u => !u.Key.Equals(b.Key, StringComparison.OrdinalIgnoreCase)))
            .Concat(user)
            .OrderBy(t => t.Category).ThenBy(t => t.Manufacturer).ThenBy(t => t.Model)
            .Select(t => new DeviceTemplateSummary
            {
                Key = t.Key, Manufacturer = t.Manufacturer, Model = t.Model,
                Category = t.Category, Protocols = t.Protocols, Description = t.Description,
                TagCount = t.Tags.Count, AlarmCount = t.Alarms.Count,
                BuiltIn = t.BuiltIn
            }).ToList();
    }

    public async Task<DeviceTemplateDto?> GetAsync(string key)
    {
        var user = await UserTemplatesAsync();
        // User templates are searched first, so an overriding user template wins over a built-in
        // with the same key.
        return user.FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? BuiltIns.Value.FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<DeviceTemplateDto> ImportAsync(DeviceTemplateDto template, UserContext user)
    {
        var errors = DeviceTemplateRules.Validate(template);
        // Tags are checked against the first listed protocol, or null when none is listed.
        var proto = template.Protocols.FirstOrDefault();
        foreach (var t in template.Tags)
        {
            // Each template tag is turned into a real tag with device 0, no prefix and a 1000 ms
            // scan rate, only so TagRules can validate it; at most ten errors reach the exception
            // message.
            var tag = DeviceTemplateRules.ToTag(t, 0, "", 1000);
            foreach (var e in TagRules.Validate(tag, proto)) errors.Add($"{t.Name}: {e}");
        }
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors.Take(10)));

        template.BuiltIn = false;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This key match is the database's equality, unlike the in-memory case-insensitive
        // lookups, so whether "abc" and "ABC" share a row depends on the column's collation.
        var row = await db.DeviceTemplates.FirstOrDefaultAsync(r => r.Key == template.Key);
        if (row is null)
        {
            row = new DeviceTemplateRecord { Key = template.Key };
            db.DeviceTemplates.Add(row);
        }
        row.Json = JsonSerializer.Serialize(template, Json);
        row.UpdatedAt = DateTime.UtcNow;
        row.UpdatedBy = user.UserName;
        await db.SaveChangesAsync();
        await _audit.LogAsync(user.UserId, user.UserName, $"Device Template Imported: {template.Manufacturer} {template.Model}",
            "Config", null, null, null, null, user.Ip,
            $"key {template.Key}, {template.Tags.Count} tag(s), {template.Alarms.Count} alarm(s)");
        return template;
    }

    public async Task<bool> DeleteAsync(string key, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only stored rows can be deleted, so a built-in key returns false; deleting a user
        // template that overrides a built-in makes the built-in visible again.
        var row = await db.DeviceTemplates.FirstOrDefaultAsync(r => r.Key == key);
        if (row is null) return false;
        db.DeviceTemplates.Remove(row);
        await db.SaveChangesAsync();
        await _audit.LogAsync(user.UserId, user.UserName, $"Device Template Deleted: {key}",
            "Config", null, null, null, null, user.Ip, null);
        return true;
    }

    public async Task<DeviceTemplateDto?> FromDeviceAsync(int deviceId, string key, string manufacturer, string model)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device is null) return null;
        var tags = (await db.Tags.AsNoTracking().Where(t => t.DeviceId == deviceId)
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Id).ToListAsync()).Select(TagService.ToDto).ToList();
        var source = new DeviceDto { Id = device.Id, Name = device.Name, Protocol = device.Protocol };
        var template = DeviceTemplateRules.FromDevice(source, tags, key, manufacturer, model);

        // Carry device alarms across, stripping the device-name prefix from the tag
        // references so they line up when re-applied with another prefix.
        var names = tags.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        // The prefix length is the difference between the first device tag name and its template
        // counterpart, and it is applied to every alarm tag: "Pump1_Flow" (10) against "Flow" (4)
        // gives 6, so "Pump1_Level" becomes "Level".
        var prefixLength = tags.Count == 0 ? 0 : tags[0].Name.Length - template.Tags[0].Name.Length;
        // All alarm rules are loaded and filtered in memory to those whose tag is one of this
        // device's tags (case-insensitive) and whose condition type is one of the five listed.
        var rules = await db.AlarmRules.AsNoTracking().ToListAsync();
        foreach (var a in rules)
        {
            if (!names.ContainsKey(a.Tag) ||
                a.ConditionType is not ("High" or "HighHigh" or "Low" or "LowLow" or "Boolean")) continue;
            template.Alarms.Add(new TemplateAlarmDto
            {
                Tag = a.Tag[prefixLength..],
                Name = a.Name, ConditionType = a.ConditionType, Limit = a.Limit,
                Deadband = a.Deadband, OnDelaySec = a.OnDelaySec,
                Priority = a.Priority, AlarmWhenTrue = a.AlarmWhenTrue
            });
        }
        return template;
    }

    public async Task<ApplyTemplateResult> ApplyAsync(string key, ApplyTemplateRequest req, UserContext user)
    {
        var result = new ApplyTemplateResult();
        var template = await GetAsync(key);
        // Missing templates and devices are reported through Errors rather than thrown.
        if (template is null) { result.Errors.Add($"Template '{key}' not found."); return result; }
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == req.DeviceId);
        if (device is null) { result.Errors.Add("Device not found."); return result; }
        // A protocol mismatch only adds a note to Errors; the tags are still applied.
        if (!template.Protocols.Contains(device.Protocol))
            result.Errors.Add(
                $"Note: the template is for {string.Join(" / ", template.Protocols)}; the device uses {device.Protocol}.");

        var prefix = (req.Prefix ?? "").Trim();
        var tagsToAdd = template.Tags.Select(t =>
            DeviceTemplateRules.ToTag(t, device.Id, prefix, device.DefaultScanRateMs)).ToList();
        var bulk = await _tags.BulkAsync(new TagBulkRequest { Create = tagsToAdd }, user);
        // When the bulk create is not applied, up to 20 tag errors are returned, and no alarms or
        // audit entry are written.
        if (!bulk.Applied)
        {
            result.Errors.AddRange(bulk.Errors.Take(20).Select(e => $"{e.Name}: {e.Message}"));
            return result;
        }
        result.TagsCreated = bulk.Created;

        if (req.CreateAlarms)
        {
            foreach (var a in template.Alarms)
            {
                try
                {
                    // Alarm names drop trailing separators from the prefix: prefix "Pump1_" and
                    // alarm "High Flow" give "Pump1 High Flow", and an empty prefix leaves "High
                    // Flow". The tag reference takes the full prefix, so it matches the names just
                    // created.
                    await _alarms.SaveRuleAsync(new AlarmRuleDto
                    {
                        Name = (prefix.TrimEnd('_', '-', ' ', '.') + " " + a.Name).Trim(),
                        Tag = prefix + a.Tag,
                        ConditionType = a.ConditionType, Limit = a.Limit, Deadband = a.Deadband,
                        OnDelaySec = a.OnDelaySec, Priority = a.Priority,
                        AlarmWhenTrue = a.AlarmWhenTrue, Enabled = true
                    }, user.UserId, user.UserName, user.Ip);
                    result.AlarmsCreated++;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    // Validation or state failures are recorded for each alarm, and the loop
                    // continues; any other exception propagates with the tags already created.
                    result.Errors.Add($"Alarm {a.Name}: {ex.Message}");
                }
            }
        }
        // The audit entry is written even when some alarms failed, and it records the counts that
        // actually succeeded.
        await _audit.LogAsync(user.UserId, user.UserName, $"Device Template Applied: {template.Manufacturer} {template.Model}",
            "Config", "Device", device.Id.ToString(), null,
            $"{result.TagsCreated} tag(s), {result.AlarmsCreated} alarm(s), prefix '{prefix}'", user.Ip, null);
        return result;
    }
}
