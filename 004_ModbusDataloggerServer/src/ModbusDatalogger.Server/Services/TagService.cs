/*
 * Lists, imports and exports a device's tags and tag groups, opening a short-lived database
 * context from _dbFactory for each call. CSV import runs in stages, and each stage returns its
 * errors before anything is written: admin and input checks, per-row parsing, device and group
 * name resolution, then a clocked-rate preflight. Only after these does it create the groups it
 * needs, audit them, insert the tags in bulk, set their group ids and enforce the tag limit.
 * Export flattens tags to CSV, using device and group lookups for names.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Comms;
using ModbusDatalogger.Server.Security;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Data.Repositories;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public partial class TagService : ITagService
{
    public async Task<List<TagGroupDto>> GetTagGroupsAsync(int deviceId, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // One grouped query counts tags per group. Ungrouped tags are left out, and groups with no
        // tags are absent from the dictionary, so GetValueOrDefault below yields 0 for them.
        var counts = await db.Tags.AsNoTracking()
            .Where(t => t.DeviceId == deviceId && t.GroupId != null)
            .GroupBy(t => t.GroupId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);

        var groups = await db.TagGroups.AsNoTracking()
            .Where(g => g.DeviceId == deviceId)
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
            .ToListAsync();

        return groups.Select(g => new TagGroupDto(
            g.Id, g.Name, g.IntervalMs, g.Slot,
            counts.GetValueOrDefault(g.Id))).ToList();
    }
    public async Task<TagBulkResult> BulkPreviewImportCsvAsync(CsvImportRequest req, UserContext user)
    {
        // A null user fails here just as a non-admin does, because null?.IsAdmin is not true.
        if (user?.IsAdmin != true) throw new UnauthorizedAccessException();
        if (req.Values is null || req.Values.Count == 0)
            throw new InvalidOperationException("No values to import.");
        if (!DataPusher.PushTargetSets.Contains(req.PushTarget))
            throw new InvalidOperationException("Unsupported push target.");


        // Row numbers are 1-based and count the header as row 1.
        const int CsvTagLimit = 5000;
        // The limit is checked before any parsing, so 5001 value rows are rejected outright.
        if (req.Values.Count > CsvTagLimit)
            throw new InvalidOperationException(
                $"CSV names {req.Values.Count} tags, exceeding the {CsvTagLimit:N0}-tag limit. Split the file and import it in parts.");
        var errors = new List<string>();
        var records = new List<CsvRecord>();
        for (var i = 0; i < req.Values.Count; i++)
        {
            // The capacity is one larger to hold the null cell that goes in front of the values,
            // which shifts each value one position right before ParseRow reads the row.
            var row = new List<string?>(req.Values[i].Count + 1);
            row.Add(null);
            row.AddRange(req.Values[i]);
            try
            {
                // Value index 0 is labelled "row 2", because the header is CSV row 1.
                records.Add(TagCsv.ParseRow(row, $"row {i + 2}"));
            }
            catch (TagRowException ex)
            {
                // Parsing continues past failures, so every bad row is reported in one result
                // together with the count of rows that did parse.
                errors.Add(ex.Message);
            }
        }
        if (errors.Count > 0)
            return new TagBulkResult(records.Count, errors);

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Resolve each record's named device and group → its declared protocol / address style.
        // Unresolved names are reported per row before anything is written.
        var devices = await db.Devices.AsNoTracking().ToListAsync();
        var groups = await db.TagGroups.AsNoTracking().ToListAsync();
        var deviceById = devices.ToDictionary(d => d.Id);
        var issues = new List<string>();
        var resolved = new List<(TagDto Tag, int RowNo, string Group)>(records.Count);
        for (var i = 0; i < records.Count; i++)
        {
            var rec = records[i];
            int deviceId;
            // A pinned DeviceId sends every row to that device and ignores the row's device name.
            // Otherwise the name must match exactly one device, or the row is reported.
            if (req.DeviceId is int pinned)
            {
                if (!deviceById.TryGetValue(pinned, out _)) { issues.Add($"Names {rec.Slot} — target device not found."); continue; }
                deviceId = pinned;
            }
            else
            {
                var match = devices.Where(d => string.Equals(d.Name, rec.Device, StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count == 0) { issues.Add($"Names {rec.Slot}: no device named \"{rec.Device}\"."); continue; }
                if (match.Count > 1) { issues.Add($"Names {rec.Slot}: \"{rec.Device}\" is ambiguous — multiple devices share that name."); continue; }
                deviceId = match[0].Id;
            }
            var dev = deviceById[deviceId];
            int? groupId = null;
            // A blank group leaves the tag ungrouped. A named group must match exactly one group
            // on the resolved device.
            if (!string.IsNullOrWhiteSpace(rec.Group))
            {
                var gm = groups.Where(g => g.DeviceId == deviceId && string.Equals(g.Name, rec.Group, StringComparison.OrdinalIgnoreCase)).ToList();
                if (gm.Count == 0) { issues.Add($"Names {rec.Slot}: device \"{dev.Name}\" has no group named \"{rec.Group}\"."); continue; }
                if (gm.Count > 1) { issues.Add($"Names {rec.Slot}: group \"{rec.Group}\" is ambiguous on device \"{dev.Name}\"."); continue; }
                groupId = gm[0].Id;
            }
            // Id is 0 because the tag is not inserted yet. Byte order falls back to the device
            // default, poll rate always comes from the device, and i + 2 keeps the CSV row number.
            resolved.Add((new TagDto(0, deviceId, groupId, rec.Name, rec.Description,
                rec.Address, FloatTag.DowngradeForFloor(rec.DataType, dev.BaseAddress),
                rec.ByteOrder ?? dev.DefaultByteOrder,
                dev.DefaultPollRateMs, rec.Enabled, false, null, null,
                PushTarget: req.PushTarget), i + 2, rec.Group));
        }
        if (issues.Count > 0)
            return new TagBulkResult(records.Count, issues);

        // Clocked-rate pre-check: every named target group must exist on its device,
        // and every Clocked row / every named group must be an exactly one-second group.
        var nameKeys = new HashSet<(int, string)>();
        // The set removes duplicate (device, group) pairs, so a group named on many rows is
        // considered once.
        foreach (var (tag, _, groupName) in resolved)
            if (!string.IsNullOrWhiteSpace(groupName)) nameKeys.Add((tag.DeviceId, groupName!));
        var nameAssign = new List<(string Group, int DeviceId)>();
        foreach (var (deviceId, groupName) in nameKeys)
            if (groups.FirstOrDefault(g => g.DeviceId == deviceId
                && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase)) is { } g)
                nameAssign.Add((groupName, deviceId));
        // Builds the request shape ClockedRateGuard.Preflight checks: PushClocked when any row
        // targets Clocked, plus each named existing group added once via NamedGroupComparer.I.
        var rateBody = new TagBulkRequest();
        if (resolved.Any(r => r.Tag.PushTarget == Contracts.PushTargetSet.Clocked))
            rateBody.PushClocked = true;
        foreach (var pair in nameAssign)
            if (!rateBody.ClockedGroups.Contains(pair, NamedGroupComparer.I))
                rateBody.ClockedGroups.Add(pair);
        // The preflight runs before the first write below.
        ClockedRateGuard.Preflight(groups, rateBody);

        // Resolve (or create) every named group, then insert the whole file in one round-trip.
        // Groups the file names that don't exist yet are created at the end of their device's
        // existing groups — exactly as the tag editor does.
        var assign = new List<(int TagId, int GroupId)>();
        var created = new List<(string Name, int DeviceId)>();
        for (var i = 0; i < resolved.Count; i++)
        {
            var (tag, rowNo, groupName) = resolved[i];
            if (string.IsNullOrWhiteSpace(groupName)) continue;
            var g = groups.FirstOrDefault(g => g.DeviceId == tag.DeviceId
                && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
            if (g is null)
            {
                // New groups get a 1000 ms interval and a SortOrder one past the device's highest,
                // for example 4 becomes 5. With no groups on the device, Max returns null and the
                // order falls back to 1. A slot is allocated only for the Clocked target.
                g = new TagGroup
                {
                    DeviceId = tag.DeviceId,
                    Name = groupName!,
                    IntervalMs = 1000,
                    SortOrder = groups.Where(x => x.DeviceId == tag.DeviceId).Select(x => (int?)x.SortOrder).Max() + 1 ?? 1,
                    Slot = req.PushTarget == Contracts.PushTargetSet.Clocked ? GroupSlotAllocator.NextFree(groups, tag.DeviceId) : null,
                };
                // Adding the group to the local list lets later rows naming it reuse it, and later
                // sort orders and slots account for it.
                groups.Add(g);
                created.Add((g.Name, tag.DeviceId));
            }
            // i is the tag's position in resolved, which is later used as the index into the ids
            // the bulk insert returns, so those ids must come back in input order.
            assign.Add((i, g.Id));
        }
        // A single timestamp is shared by every audit entry from this import.
        var bulkHour = DateTime.UtcNow;
        foreach (var (name, deviceId) in created)
            await db.AuditLog.AddAsync(new AuditLogEntry
                {
                    Timestamp = bulkHour, Actor = user.Username, Action = "GroupAdded", DeviceId = deviceId,
                    Details = $"Created tag group \"{name}\" via CSV import"
                });
        // All tags go in with one call, and group ids are then set per tag by separate
        // ExecuteUpdateAsync statements.
        var ids = await new TagRepository(db).AddBulkAsync(resolved.Select(r => r.Tag).ToList());
        foreach (var (i, gid) in assign)
            await db.Tags.Where(t => t.Id == ids[i]).ExecuteUpdateAsync(s => s.SetProperty(t => t.GroupId, gid));
        // SaveChangesAsync flushes the tracked audit entries, which exist only when groups were
        // created.
        if (created.Count > 0) await db.SaveChangesAsync();
        // The enforcer is told resolved.Count tags were added and none changed.
        await TagLimitEnforcer.EnforceAsync(db, changed: 0, added: resolved.Count, user.Username);

        // These refreshes are started without being awaited, so the result returns without waiting
        // on them.
        _ = _sched.ReloadTagsAsync();
        _ = _logTags.RefreshAsync();

        // The clock rebuild starts only when some row targets Clocked.
        if (resolved.Any(r => r.Tag.PushTarget == Contracts.PushTargetSet.Clocked))
            _ = _clockDb.RebuildTagsAsync();

        return new TagBulkResult(resolved.Count, [], created.Select(c => c.Name).ToList());
    }
    public async Task<string> ExportCsvAsync(int? deviceId, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var devices = await db.Devices.AsNoTracking()
            .ToDictionaryAsync(d => d.Id);

        var groups = await db.TagGroups.AsNoTracking()
            .ToListAsync();

        // A null deviceId exports every device, ordered by device, then sort order, then name.
        var tags = await db.Tags.AsNoTracking()
            .Where(t => deviceId == null || t.DeviceId == deviceId)
            .OrderBy(t => t.DeviceId).ThenBy(t => t.SortOrder).ThenBy(t => t.Name)
            .ToListAsync();

        return TagCsv.Export(tags.Select(ToDto),
            id => devices.TryGetValue(id, out var d) ? (d.Name, d.Protocol, d.AddressStyle) : ("", DeviceProtocol.ModbusRtu, AddressStyle.ZeroBased),
            gid => gid != null ? groups.FirstOrDefault(g => g.Id == gid.Value)?.Name : null);
    }
}
