using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Tag CRUD, bulk operations, validation and CSV import/export
///
/// Bulk apply is all-or-nothing by design: every create/update is validated
/// first (addresses decoded in the device's own protocol and grid, names
/// checked for collisions against the database and within the batch), and
/// if anything is wrong NOTHING is written - the error list says exactly
/// which row needs fixing. A half-applied hundred-tag edit is much harder
/// to recover from than a rejected one
/// </summary>
public partial class TagService : ITagService
{
    // ----------------------------------------------------------------- CRUD

    public async Task<TagPageDto> GetPageAsync(TagQuery q)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.Tags.AsNoTracking();

        if (q.DeviceId is { } dev)  query = query.Where(t => t.DeviceId == dev);
        if (q.GroupId is { } grp)   query = query.Where(t => t.GroupId == grp);

        if (!string.IsNullOrWhiteSpace(q.Type) &&
            Enum.TryParse<TagType>(q.Type, true, out var type))
            query = query.Where(t => t.Type == type);

        if (q.Enabled is { } en)    query = query.Where(t => t.Enabled == en);

        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            var s = q.Search.Trim();
            query = query.Where(t => t.Name.Contains(s) ||
                                     (t.Description != null && t.Description.Contains(s)));
        }

        var total = await query.CountAsync();

        query = (q.Sort?.ToLowerInvariant(), q.Desc) switch
        {
            ("name", true)        => query.OrderByDescending(t => t.Name),
            ("name", false)       => query.OrderBy(t => t.Name),
            ("device", true)      => query.OrderByDescending(t => t.DeviceId).ThenBy(t => t.Name),
            ("device", false)     => query.OrderBy(t => t.DeviceId).ThenBy(t => t.Name),
            ("type", true)        => query.OrderByDescending(t => t.Type),
            ("type", false)       => query.OrderBy(t => t.Type),
            ("historize", true)   => query.OrderByDescending(t => t.Historize),
            ("historize", false)  => query.OrderBy(t => t.Historize),
            ("enabled", true)     => query.OrderByDescending(t => t.Enabled),
            ("enabled", false)    => query.OrderBy(t => t.Enabled),
            ("updated", true)     => query.OrderByDescending(t => t.UpdatedAtUtc),
            ("updated", false)    => query.OrderBy(t => t.UpdatedAtUtc),
            (_, false)            => query.OrderBy(t => t.Name),
            _                     => query.OrderBy(t => t.DeviceId).ThenBy(t => t.Name),
        };

        // one query for the group paths, then the page - previously up to
        // 200 correlated subqueries per request. Group ids that no longer
        // exist resolve to null, same as before
        var ids  = query.Skip(q.Skip).Take(q.Take).Select(t => t.Id);
        var rows = await (from t in db.Tags where ids.Contains(t.Id) select new { t.Id, t.GroupId })
                        .ToListAsync();
        var idList = rows.Select(r => r.Id).ToList();
        var paths  = await GroupService.ResolvePathsAsync(db, rows.Select(r => r.GroupId));
        var items  = await query.Skip(q.Skip).Take(q.Take)
                        .Select(t => new TagDto
                        {
                            Id = t.Id,       DeviceId = t.DeviceId, GroupId = t.GroupId,
                            Name = t.Name,   Description = t.Description,
                            Type = t.Type.ToString(),
                            Unit = t.Unit,   Historize = t.Historize, Enabled = t.Enabled,
                            Scale = t.Scale, Offset = t.Offset, Deadband = t.Deadband,
                            MinValue = t.MinValue, MaxValue = t.MaxValue,
                            RetentionDays = t.RetentionDays,
                            ReadOnly = t.ReadOnly,  ScanGroup = t.ScanGroup,
                            ConfigJson = t.ConfigJson,
                            UpdatedAtUtc = t.UpdatedAtUtc,
                        })
                        .ToListAsync();
        for (int i = 0; i < items.Count; i++)
        {
            var r = rows[idList.IndexOf(items[i].Id)];
            if (r.GroupId.HasValue && paths.TryGetValue(r.GroupId.Value, out var p))
                items[i].GroupPath = p;
        }

        return new TagPageDto { Items = items, Total = total, Skip = q.Skip, Take = q.Take };
    }

    public async Task<TagDto?> GetAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var t = await db.Tags.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (t is null) return null;

        var dto = ToDto(t);
        if (t.GroupId is { } gid)
        {
            var r = await ServiceHelpers.SafeCallAsync(ctx =>
                GroupService.ResolvePathAsync(ctx, gid));
            if (r.Success) dto.GroupPath = r.Value;
        }
        return dto;
    }

    public async Task<ApplyResult<TagDto>> CreateAsync(TagDto dto, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.AsNoTracking()
                             .FirstOrDefaultAsync(d => d.Id == dto.DeviceId);
        if (device is null) return Fail("create", "Device not found.");

        var tag = new Tag();
        dto.Id = 0;
        Apply(tag, dto);

        var errors = await ValidateAsync(db, tag, rollback: null, device);
        if (errors.Count > 0) return Fail(errors);

        db.Tags.Add(tag); await db.SaveChangesAsync();

        if (tag.Historize)
            await ServiceHelpers.SafeCallAsync(ctx =>
                TimeSeriesWriter.EnsureStorageAsync(ctx, tag));

        return Ok("create", ToDto(tag),
                  success: $"Created tag '{tag.Name}'.",
                  signal:  TagChangedSignalR.Joined(tag.DeviceId));
    }

    public async Task<ApplyResult<TagDto>> UpdateAsync(int id, TagDto dto, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tag = await db.Tags.FirstOrDefaultAsync(t => t.Id == id);
        if (tag is null) return Fail("update", "Tag not found.");

        var before = ToDto(tag);
        var device = await db.Devices.AsNoTracking()
                             .FirstAsync(d => d.Id == tag.DeviceId);
        Apply(tag, dto);

        var errors = await ValidateAsync(db, tag, rollback: before, device);
        if (errors.Count > 0) return Fail(errors);

        await db.SaveChangesAsync();

        if (tag.Historize && !before.Historize)
            await ServiceHelpers.SafeCallAsync(ctx =>
                TimeSeriesWriter.EnsureStorageAsync(ctx, tag));

        return Ok("update", ToDto(tag),
                  diff:    AuditDiff.Compare(before, ToDto(tag)),
                  success: $"Updated tag '{tag.Name}'.",
                  signal:  TagChangedSignalR.Joined(tag.DeviceId));
    }

    public async Task<ApplyResult<bool>> DeleteAsync(int id, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tag = await db.Tags.FirstOrDefaultAsync(t => t.Id == id);
        if (tag is null) return Fail("delete", "Tag not found.");

        var dto    = ToDto(tag);
        var table  = TimeSeriesWriter.SafeIdentifier(TimeSeriesWriter.TableName(tag.Id));
        var devId  = tag.DeviceId;

        // alarm and controller rows that reference this tag in config (not a
        // TagAlarms/TagNotifyRules FK, so db.Tags.Remove alone leaves them
        // silently matching nothing on the next evaluation pass) are deleted
        // alongside it, all in the same transaction so the cascade can't
        // partially apply
        await using var tx = await db.Database.BeginTransactionAsync();
        foreach (var a in await db.TagAlarms
                                  .Where(a => a.ExpressionJson.Contains("\"" + id + "\""))
                                  .ToListAsync())
            db.TagAlarms.Remove(a);
        foreach (var n in await db.TagNotifyRules
                                  .Where(n => n.ExpressionJson.Contains("\"" + id + "\""))
                                  .ToListAsync())
            db.TagNotifyRules.Remove(n);
        foreach (var c in await db.Controllers
                                  .Where(c => c.ConfigJson.Contains("\"" + id + "\""))
                                  .ToListAsync())
        {
            foreach (var loop in c.GetLoops().Where(l => l.ValueTag == id))
                loop.ValueTag = null;

            c.ConfigJson = new ModbusDatalogger.Contracts.ControllerConfig
            {
                Type = c.Type.ToString(),
                Loops = c.GetLoops().ToArray(),
            }.ToJson();
        }
        db.Tags.Remove(tag);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // drop the data table in a few small autocommits; SQLite upgrades
        // the connection to an exclusive lock, so only the DROP itself
        // happens while the writer is frozen
        var r = await ServiceHelpers.SafeCallAsync(ctx =>
            TimeSeriesWriter.DropStorageAsync(ctx, id));
        if (!r.Success)
            return Ok("delete", true,
                      success: $"Tag '{dto.Name}' deleted.",
                      warnings: [r.Error!],
                      signal:  TagChangedSignalR.Left(devId, _ => TimeSpan.Zero));

        return Ok("delete", true,
                  success: $"Tag '{dto.Name}' deleted.",
                  signal:  TagChangedSignalR.Left(devId, _ => TimeSpan.Zero));
    }

    // ------------------------------------------------------------ bulk

    public async Task<TagBulkResult> BulkAsync(TagBulkRequest req, UserContext user)
    {
        var result = new TagBulkResult();

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Resolve every operation first. an error in any of them fails the
        // whole batch, so nothing is written until the entire request is
        // known to be applicable.
        var deviceIds = req.Create.Select(d => d.DeviceId)
                            .Concat(req.Update.Select(d => d.DeviceId))
                            .ToHashSet();
        var devices = await db.Devices.AsNoTracking()
                              .Where(d => deviceIds.Contains(d.Id))
                              .ToDictionaryAsync(d => d.Id);

        var plan = new List<TagEntry>();     // validated tags, ready to apply

        // ----- creates

        foreach (var dto in req.Create)
        {
            dto.Id = 0;
            if (!devices.TryGetValue(dto.DeviceId, out var device))
            {
                result.Errors.Add(new TagRowError
                {
                    Operation = "create", Index = dto.Index, Name = dto.Name,
                    Message = $"Device {dto.DeviceId} not found.",
                });
                continue;
            }

            var tag = new Tag();
            var structErrors = Apply(tag, dto);
            foreach (var e in structErrors)
                result.Errors.Add(new TagRowError
                {
                    Operation = "create", Index = dto.Index, Name = dto.Name, Message = e,
                });
            if (structErrors.Count > 0) continue;

            plan.Add(new TagEntry(tag, device, dto.Index));
        }

        // ----- updates

        foreach (var dto in req.Update)
        {
            var tag = await db.Tags.FirstOrDefaultAsync(t => t.Id == dto.Id);
            if (tag is null)
            {
                result.Errors.Add(new TagRowError
                {
                    Operation = "update", Index = dto.Index, TagId = dto.Id,
                    Name = dto.Name, Message = $"Tag {dto.Id} not found.",
                });
                continue;
            }

            var device = devices.TryGetValue(tag.DeviceId, out var d2)
                ? d2 : await db.Devices.AsNoTracking().FirstAsync(d => d.Id == tag.DeviceId);

            var before = ToDto(tag);
            var structErrors = Apply(tag, dto);
            foreach (var e in structErrors)
                result.Errors.Add(new TagRowError
                {
                    Operation = "update", Index = dto.Index, TagId = dto.Id,
                    Name = dto.Name, Message = e,
                });
            if (structErrors.Count > 0) continue;

            if (AuditDiff.Compare(before, ToDto(tag)).Count == 0)
            {
                result.Unchanged++;
                continue;
            }

            plan.Add(new TagEntry(tag, device, dto.Index, Update: true));
        }

        if (result.Errors.Count > 0) return result;

        // Validate the whole plan against itself and the database. Names and
        // addresses are form-only here; expression/formula *syntax* isn't
        // checked (the web UI does that client-side) because a Jint parse
        // here would be expensive and a broken formula simply errors out of
        // every sample rather than corrupting other tags.

        var allNames = await db.Tags
            .Where(t => !t.IsDeleted)
            .Select(t => new { t.Id, t.DeviceId, t.Name })
            .ToListAsync();

        // names already taken by tags this batch isn't updating
        var takenByOthers = allNames
            .Where(t => !req.Update.Any(u => u.Id == t.Id) || t.Id != 0)
            .Where(t => !plan.Any(p => p.Update && p.Tag.Id == t.Id))
            .ToLookup(t => t.DeviceId, t => t.Name);

        foreach (var grp in plan.GroupBy(p => p.Tag.DeviceId))
        {
            var protocol = grp.First().Device.Protocol;
            var style    = grp.First().Device.GetSettings()
                              is ModbusSettingsBase m ? m.AddressStyle : AddressStyle.ZeroBased;

            foreach (var entry in grp)
            {
                // exercises the property setter (throws on bad input) and
                // decodes the register range in this device's grid
                var decoder = Protocol.For(protocol);
                try
                {
                    decoder.AddressFormat.Parse(entry.Tag.Address, style);
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
                {
                    result.Errors.Add(new TagRowError
                    {
                        Operation = entry.Update ? "update" : "create",
                        Index = entry.Index, TagId = entry.Update ? entry.Tag.Id : 0,
                        Name = entry.Tag.Name,
                        Message = $"address '{entry.Tag.Address}': {ex.Message}",
                    });
                    continue;
                }

                // name collision: database (excluding this tag) or another
                // entry in the plan
                if (takenByOthers[entry.Tag.DeviceId]
                        .Contains(entry.Tag.Name, StringComparer.OrdinalIgnoreCase) ||
                    plan.Any(o => o.Tag.DeviceId == entry.Tag.DeviceId &&
                                  !ReferenceEquals(o, entry) &&
                                  o.Tag.Name.Equals(entry.Tag.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Errors.Add(new TagRowError
                    {
                        Operation = entry.Update ? "update" : "create",
                        Index = entry.Index, TagId = entry.Update ? entry.Tag.Id : 0,
                        Name = entry.Tag.Name,
                        Message = $"Name '{entry.Tag.Name}' is already used on this device.",
                    });
                    continue;
                }

                // group must belong to the right device; resolution depends
                // on path/id mix: by id, by full path, or by single name
                if (entry.Tag.GroupId is { } gid)
                {
                    var path = await ServiceHelpers.SafeCallAsync(ctx =>
                        GroupService.ResolvePathAsync(ctx, gid));
                    if (!path.Success || path.Value is null)
                        result.Errors.Add(new TagRowError
                        {
                            Operation = entry.Update ? "update" : "create",
                            Index = entry.Index, TagId = entry.Update ? entry.Tag.Id : 0,
                            Name = entry.Tag.Name,
                            Message = "Folder not found.",
                        });
                    else if (entry.Tag.DeviceId != grp.Key)
                        result.Errors.Add(new TagRowError
                        {
                            Operation = entry.Update ? "update" : "create",
                            Index = entry.Index, TagId = entry.Update ? entry.Tag.Id : 0,
                            Name = entry.Tag.Name,
                            Message = $"Folder '{path.Value}' belongs to a different device.",
                        });
                }
            }
        }

        if (result.Errors.Count > 0) return result;

        result.Created = plan.Count(p => !p.Update);
        result.Updated = plan.Count(p => p.Update);

        if (req.DryRun) return result;

        // ----- apply
        foreach (var grp in plan.GroupBy(p => p.Tag.DeviceId))
            foreach (var entry in grp)
            {
                if (entry.Update)
                    db.Tags.Update(entry.Tag);
                else
                    db.Tags.Add(entry.Tag);
            }

        await db.SaveChangesAsync();

        foreach (var entry in plan.Where(p => p.Tag.Historize))
            await ServiceHelpers.SafeCallAsync(ctx =>
                TimeSeriesWriter.EnsureStorageAsync(ctx, entry.Tag));

        result.Warnings.Add($"{result.Updated} updated, {result.Created} created.");
        return result;
    }

    /// <summary>
    /// Apply a CSV import's changes in one go: split it into tags that
    /// already exist (update) and those that don't (create), auto-create any
    /// folder path it names that isn't there yet on the device, then hand the
    /// expanded dto list to <see cref="BulkAsync"/> so validation and the
    /// all-or-nothing apply stay in one place
    ///
    /// A new tag with no Device column goes to req.DefaultDeviceId (the
    /// device that was open when the file was imported - exports always
    /// carry Device, so that's not even the common path)
    ///
    /// a file might reference a path nothing has been created under yet (a
    /// folder added after the export, or exported from a server that had
    /// different folders), which would otherwise fail the whole import
    ///
    /// Updates are skipped entirely when nothing differs from what's already
    /// stored, so re-importing an unchanged export counts every row as
    /// unchanged instead of rewriting it
    /// </summary>
    public async Task<TagBulkResult> CsvImportAsync(CsvImportRequest req, UserContext user)
    {
        var warnings = new List<string>();
        var records  = TagCsv.Parse(req.Csv, warnings);

        var result = new TagBulkResult { Warnings = warnings };
        if (records.Count == 0)
        {
            result.Errors.Add(new TagRowError
            {
                Operation = "import",
                Message   = warnings.FirstOrDefault() ?? "The file contains no tag rows.",
            });
            return result;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var devices = await db.Devices.AsNoTracking().ToListAsync();
        var groups  = await db.TagGroups.AsNoTracking().ToListAsync();
        var tags    = await db.Tags.AsNoTracking().ToListAsync();
        var byName  = tags.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        var defaultDevice = req.DefaultDeviceId is { } dd
            ? devices.FirstOrDefault(d => d.Id == dd) : null;

        var core = new TagBulkRequest { DryRun = true };

        var toCreate = new List<(string Verb, int Line)>();       // (verb, line) per queued row
        var newGroups = new HashSet<(int DeviceId, string Path)>();
        var pending = new List<(TagDto Dto, int DeviceId, string Path)>();

        foreach (var rec in records)
        {
            var name = rec.Get("Tag Name");
            if (name.Length == 0)
            {
                result.Errors.Add(new TagRowError
                {
                    Operation = "import", Index = rec.Line,
                    Message   = "Tag Name is empty.",
                });
                continue;
            }

            Device? device = null;
            if (rec.Has("Device") && rec.Get("Device").Length > 0)
            {
                device = devices.FirstOrDefault(d =>
                    string.Equals(d.Name, rec.Get("Device"), StringComparison.OrdinalIgnoreCase));
                if (device is null)
                {
                    result.Errors.Add(new TagRowError
                    {
                        Operation = "import", Index = rec.Line, Name = name,
                        Message   = $"Device '{rec.Get("Device")}' not found.",
                    });
                    continue;
                }
            }

            TagDto dto;
            string verb;
            if (byName.TryGetValue(name, out var existing))
            {
                dto = ToDto(existing);
                verb = "update";
                if (device is null)
                {
                    device = devices.First(d => d.Id == existing.DeviceId);
                }
            }
            else
            {
                // new tag: no Device column -> the device currently open in
                // the list
                if (device is null) device = defaultDevice;
                if (device is null)
                {
                    result.Errors.Add(new TagRowError
                    {
                        Operation = "import", Index = rec.Line, Name = name,
                        Message   = "New tag needs a Device column (or choose a "
                                  + "target device).",
                    });
                    continue;
                }

                dto = NewTagDefaults(device);
                verb = "create";
            }

            dto.DeviceId = device.Id;
            var problems = TagCsv.Apply(rec, dto, device.Protocol,
                ((device.GetSettings() as ModbusSettingsBase)?.AddressStyle) ?? AddressStyle.ZeroBased);
            foreach (var p in problems)
                result.Errors.Add(new TagRowError
                {
                    Operation = "import", Index = rec.Line, Name = name, Message = p,
                });
            if (problems.Count > 0) continue;

            if (rec.Has("Group"))
            {
                var path = string.Join("/",
                    rec.Get("Group").Split('/', StringSplitOptions.RemoveEmptyEntries
                                              | StringSplitOptions.TrimEntries));
                if (path.Length == 0)
                    dto.GroupId = null;
                else
                {
                    var id = FindGroup(groups, device.Id, path);
                    if (id is not null)
                        dto.GroupId = id;
                    else
                    {
                        newGroups.Add((device.Id, path));
                        pending.Add((dto, device.Id, path));
                        dto.GroupId = null;
                    }
                }
            }

            if (verb == "update")
            {
                if (AuditDiff.Compare(ToDto(existing!), dto, "").Count == 0)
                {
                    result.Unchanged++;
                    continue;
                }

                core.Update.Add(dto);
            }
            else
            {
                core.Create.Add(dto);
            }
            toCreate.Add((verb, rec.Line));
        }

        if (result.Errors.Count > 0) return result;

        var first = await BulkAsync(core, user);
        if (first.Errors.Count > 0)
        {
            foreach (var e in first.Errors)
            {
                var line = e.Operation switch
                {
                    "create" => toCreate.Where(l => l.Item1 == "create").ElementAtOrDefault(e.Index).Item2,
                    "update" => toCreate.Where(l => l.Item1 == "update").ElementAtOrDefault(e.Index).Item2,
                    _        => 0,
                };
                result.Errors.Add(new TagRowError
                {
                    Operation = "import", Index = line,
                    TagId = e.TagId, Name = e.Name, Message = e.Message,
                });
            }
            return result;
        }

        result.Created = core.Create.Count;
        result.Updated = core.Update.Count;

        if (newGroups.Count > 0)
            result.Warnings.Add($"{newGroups.Count} folder(s) will be created.");

        if (req.DryRun) return result;

        // create missing groups parent-first; BulkAsync would fail on the
        // group column otherwise
        foreach (var (deviceId, path) in newGroups)
        {
            int? parent = null;
            foreach (var part in path.Split('/'))
            {
                var g = groups.FirstOrDefault(x => x.DeviceId == deviceId
                    && (x.ParentId ?? 0) == (parent ?? 0)
                    && string.Equals(x.Name, part, StringComparison.OrdinalIgnoreCase));
                if (g is null)
                {
                    var dto = new TagGroup { DeviceId = deviceId, ParentId = parent, Name = part };
                    db.TagGroups.Add(dto);
                    await db.SaveChangesAsync();
                    groups.Add(dto);
                    g = dto;
                }
                parent = g.Id;
            }
        }
        foreach (var (dto, id, path) in pending)
            dto.GroupId = FindGroup(groups, id, path);

        core.DryRun = false;
        var second = await BulkAsync(core, user);
        second.Warnings.InsertRange(0, warnings);
        second.Unchanged += result.Unchanged;
        return second;
    }

    // ----------------------------------------------------------------- CSV

    public async Task<(string Csv, int Count)> ExportCsvAsync(int deviceId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.AsNoTracking()
                             .FirstOrDefaultAsync(d => d.Id == deviceId);

        // oldest version of each of these present in any retained TagAudit
        // row. a tag created and then deleted before an export still
        // round-trips, instead of dropping back to device defaults. capped at
        // 500; a tag whose every version has aged out of the retention window
        // still falls back to defaults.
        var resurrected = new Dictionary<int, TagDto>();
        var gone = await db.Tags.IgnoreQueryFilters().AsNoTracking()
                       .Where(t => t.DeviceId == deviceId && t.IsDeleted)
                       .OrderByDescending(t => t.UpdatedAtUtc)
                       .Take(500).Select(t => t.Id).ToListAsync();
        if (gone.Count > 0)
        {
            foreach (var tagId in gone)
                resurrected[tagId] = NewTagDefaults(device!);

            var batches = gone.Chunk(400);
            foreach (var batch in batches)
            {
                var ids = batch.ToHashSet();
                var rows = await db.TagAudit.AsNoTracking().Where(a => ids.Contains(a.TagId))
                                   .OrderBy(a => a.AtUtc).ToListAsync();
                var seen = new HashSet<int>();
                foreach (var row in rows)
                {
                    if (!seen.Add(row.TagId)) continue;   // only keep the first per tag
                    if (row.Kind != "Create" || row.After is null) continue;
                    if (JsonSerializer.Deserialize<TagDto>(row.After) is { } dto)
                        resurrected[row.TagId] = dto;
                }
            }
        }

        var dtos = await db.Tags.AsNoTracking().Where(t => t.DeviceId == deviceId)
                           .OrderBy(t => t.Name).ToListAsync();
        var rows2 = dtos.Select(t => resurrected.Remove(t.Id, out var base_)
            ? (ToDto(t), base_) : (ToDto(t), (TagDto?)null)).ToList();
        foreach (var kv in resurrected)
            rows2.Add((kv.Value, null));

        var paths = await GroupService.ResolvePathsAsync(db, dtos.Select(t => t.GroupId));
        var style = (device!.GetSettings() as ModbusSettingsBase)?.AddressStyle ?? AddressStyle.ZeroBased;

        var csv = TagCsv.Export(rows2, device.Protocol, style,
            gid => gid is { } id && paths.TryGetValue(id, out var p) ? p : null,
            deviceNames: new Dictionary<int, string> { [device.Id] = device.Name });
        return (csv, rows2.Count);
    }

    // ----------------------------------------------------- validation core

    private async Task<List<string>> ValidateAsync(
        AppDbContext db, Tag tag, TagDto? rollback, Device device)
    {
        var errors = new List<string>();

        // exercises the property setter, throws on bad input
        var decoder = Protocol.For(device.Protocol);
        var style = device.GetSettings() is ModbusSettingsBase m ? m.AddressStyle : AddressStyle.ZeroBased;
        try
        {
            decoder.AddressFormat.Parse(tag.Address, style);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            errors.Add($"address '{tag.Address}': {ex.Message}");
        }

        // name collision (excluding this tag itself)
        var clash = await db.Tags
            .Where(t => t.DeviceId == tag.DeviceId && t.Id != tag.Id)
            .AnyAsync(t => t.Name == tag.Name);
        if (clash) errors.Add($"Name '{tag.Name}' is already used on this device.");

        // group must live on the same device
        if (tag.GroupId is { } gid)
        {
            var r = await ServiceHelpers.SafeCallAsync(ctx => GroupService.ResolvePathAsync(ctx, gid));
            if (!r.Success || r.Value is null)
                errors.Add("Folder not found.");
            else if (tag.DeviceId != tag.GroupId && device.Id != tag.GroupId)
            {
                // resolve the group's device by reusing db itself (no second
                // context, avoids the SQLite lock from two live DbContexts
                // in one logical operation)
                var groupDeviceId = await db.TagGroups
                                       .Where(g => g.Id == gid)
                                       .Select(g => (int?)g.DeviceId)
                                       .FirstOrDefaultAsync();
                if (groupDeviceId != tag.DeviceId)
                    errors.Add($"Folder '{r.Value}' belongs to a different device.");
            }
        }

        return errors;
    }

    /// <summary>
    /// Applies a DTO onto an entity, returning structural validation problems
    /// (bad type, out-of-range number). Address/name/group resolution is left
    /// to <see cref="ValidateAsync"/> so the single-tag and bulk paths share it.
    /// Returning the list (rather than attaching it somewhere) lets the bulk
    /// path report each problem against the right row
    /// </summary>
    private static List<string> Apply(Tag tag, TagDto dto)
    {
        var errors = new List<string>();

        tag.Name        = dto.Name.Trim();
        tag.Description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description.Trim();

        tag.DeviceId    = dto.DeviceId;
        tag.GroupId     = dto.GroupId;
        tag.Address     = dto.Address.Trim();

        if (!Enum.TryParse(dto.Type, true, out TagType t))
            errors.Add($"Type '{dto.Type}' is not valid.");
        else
            tag.Type = t;

        tag.Unit            = dto.Unit;
        tag.Historize       = dto.Historize;
        tag.Enabled         = dto.Enabled;

        if (dto.Scale is { } sc && (sc == 0 || double.IsNaN(sc) || double.IsInfinity(sc)))
            errors.Add("Scale factor can't be zero.");
        tag.Scale           = dto.Scale;
        tag.Offset          = dto.Offset;
        tag.Deadband        = dto.Deadband;
        tag.MinValue        = dto.MinValue;
        tag.MaxValue        = dto.MaxValue;
        if (dto.RetentionDays is { } rd && rd < 0)
            errors.Add("Retention days can't be negative.");
        tag.RetentionDays   = dto.RetentionDays;
        tag.ReadOnly        = dto.ReadOnly;
        tag.ScanGroup       = dto.ScanGroup?.Trim();
        tag.ConfigJson      = string.IsNullOrWhiteSpace(dto.ConfigJson)
                                ? null : dto.ConfigJson.Trim();

        return errors;
    }

    private static TagDto ToDto(Tag t) => new()
    {
        Id = t.Id, DeviceId = t.DeviceId, GroupId = t.GroupId,
        Name = t.Name, Description = t.Description, Address = t.Address,
        Type = t.Type.ToString(), Unit = t.Unit,
        Historize = t.Historize, Enabled = t.Enabled,
        Scale = t.Scale, Offset = t.Offset, Deadband = t.Deadband,
        MinValue = t.MinValue, MaxValue = t.MaxValue,
        RetentionDays = t.RetentionDays, ReadOnly = t.ReadOnly, ScanGroup = t.ScanGroup,
        ConfigJson = t.ConfigJson, UpdatedAtUtc = t.UpdatedAtUtc,
    };

    /// <summary>
    /// Default values for a tag on the given device before a user picks
    /// anything: address zero, no name, unspecified type
    /// </summary>
    private static TagDto NewTagDefaults(Device d)
        => new() { DeviceId = d.Id, Address = "0", Name = "",
                   Type = TagType.Unspecified.ToString() };

    /// <summary>Walks a full "A/B/C" path down from a root, one name at a time</summary>
    private static int? FindGroup(List<TagGroup> groups, int deviceId, string path)
    {
        int? current = null;
        foreach (var name in path.Split('/',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var g = groups.FirstOrDefault(x =>
                x.DeviceId == deviceId
                && (x.ParentId is null ? current is null : x.ParentId == current)
                && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (g is null) return null;
            current = g.Id;
        }
        return current;
    }

    private sealed record TagEntry(Tag Tag, Device Device, int Index, bool Update = false);
}
