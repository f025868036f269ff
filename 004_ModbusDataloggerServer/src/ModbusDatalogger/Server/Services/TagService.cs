/*
 * Applies a batch of tag deletes, updates and creates as one unit after checking the whole batch
 * first. The check builds a projected final set of tags, keyed by id with negative keys for new
 * rows, and tests it for missing rows, stale versions, device checks, duplicate names and the
 * licensed tag cap. Any error or a dry run returns before anything is written. Otherwise one
 * transaction deletes rows and leaves tombstones, applies edits and inserts, repairs name-keyed
 * references, and commits before the audit is written.
 */
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace ModbusDatalogger.Server.Services;

public partial class TagService : ITagService
{
    public async Task<TagBulkResult> BulkAsync(TagBulkRequest req, UserContext user)
    {
        var result = new TagBulkResult();
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Everything needed to validate, warn about, and normalize a row.
        var devices = await db.Devices.AsNoTracking().ToDictionaryAsync(d => d.Id);
        var groups = await db.TagGroups.AsNoTracking().ToListAsync();

        // Id, name, device and enabled flag of every stored tag.
        var finalNames = await db.Tags.AsNoTracking()
            .Select(t => new { t.Id, t.Name, t.DeviceId, t.IsEnabled })
            .ToDictionaryAsync(t => t.Id);

        // Baseline for the license check: a tag counts only if it and its device are both enabled,
        // and a tag whose device is not found is not counted.
        int enabledBefore = finalNames.Values.Count(t =>
            t.IsEnabled && devices.TryGetValue(t.DeviceId, out var d) && d.IsEnabled);
        Dictionary<int, string> beforeNames = finalNames.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        Dictionary<int, (int DeviceId, bool IsEnabled)> beforeState = finalNames.ToDictionary(
            kv => kv.Key,
            kv => (kv.Value.DeviceId, kv.Value.IsEnabled));
        // Duplicate delete ids are reported and counted once, and each error's Index is the
        // position in this de-duplicated list, not in req.Delete.
        var deleteIds = req.Delete.Distinct().ToList();

        foreach (var (id, i) in deleteIds.Select((id, i) => (id, i)))
        {
            // Known ids are dropped from the projection, so a deleted tag's name stops colliding
            // and its tag stops counting toward the cap.
            if (!beforeNames.ContainsKey(id))
                result.Errors.Add(new TagRowError
                {
                    Operation = "delete",
                    Index = i,
                    TagId = id,
                    Message = "Tag not found.",
                });
            else
            {
                beforeNames.Remove(id);
                beforeState.Remove(id);
            }
        }

        var updateIds = req.Update.Select(u => u.Id).ToList();
        // Loaded with tracking because these same entities are edited in place and saved in the
        // apply phase.
        var tags = await db.Tags.Where(t => updateIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id);

        for (int i = 0; i < req.Update.Count; i++)
        {
            var dto = req.Update[i];
            void Err(string message) => result.Errors.Add(new TagRowError
            {
                Operation = "update",
                Index = i,
                TagId = dto.Id,
                Name = dto.Name,
                Message = message,
            });

            // Only the first failing check in this chain is reported for a row, but every
            // ValidateRow message is reported.
            if (!tags.TryGetValue(dto.Id, out var existing))
                Err("Tag not found.");
            else if (deleteIds.Contains(dto.Id))
                Err("Tag is also being deleted.");
            else if (dto.Version != existing.Version)
                Err($"'{existing.Name}' was changed by someone else. Reload and try again.");
            else if (!devices.TryGetValue(dto.DeviceId, out var dev))
                Err("Device not found.");
            else
            {
                foreach (var m in ValidateRow(dto, dev, groups)) Err(m);
                // The projection takes the new name and state even when ValidateRow reported
                // errors, so the duplicate and cap checks still see this row.
                beforeNames[dto.Id] = dto.Name.Trim();
                beforeState[dto.Id] = (dto.DeviceId, dto.IsEnabled);
            }
        }

        for (int i = 0; i < req.Create.Count; i++)
        {
            var dto = req.Create[i];
            void Err(string message) => result.Errors.Add(new TagRowError
            {
                Operation = "create",
                Index = i,
                Name = dto.Name,
                Message = message,
            });

            if (!devices.TryGetValue(dto.DeviceId, out var dev))
                Err("Device not found.");
            else
            {
                foreach (var m in ValidateRow(dto, dev, groups)) Err(m);
                // Negative keys for rows not created yet, so they never
                // collide with a real positive id.
                beforeNames[-(i + 1)] = dto.Name.Trim();
                beforeState[-(i + 1)] = (dto.DeviceId, dto.IsEnabled);
            }
        }

        // Names the other side of a collision in the error text, using the stored device of an
        // existing tag.
        string Other(KeyValuePair<int, string> o) =>
            o.Key < 0
                ? "another new tag"
                : $"tag #{o.Key} on {DeviceName(devices, finalNames[o.Key].DeviceId)}";

        // ── duplicate names within the final set ────────────────────
        foreach (var dupes in beforeNames
                     .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
        {
            // Every member of a duplicate group gets its own error, which lists all the others.
            foreach (var (id, name) in dupes)
            {
                // A negative key maps back to its create index: key -1 is index 0 and key -3 is
                // index 2.
                if (id < 0)
                    result.Errors.Add(new TagRowError
                    {
                        Operation = "create",
                        Index = -id - 1,
                        Name = name,
                        Message = $"Tag name '{name}' is already used ({string.Join(", ", dupes.Where(o => o.Key != id).Select(o => Other(o)))}).",
                    });
                else if (req.Update.Any(u => u.Id == id))
                    result.Errors.Add(new TagRowError
                    {
                        Operation = "update",
                        Index = req.Update.FindIndex(u => u.Id == id),
                        TagId = id,
                        Name = name,
                        Message = $"Tag name '{name}' is already used ({string.Join(", ", dupes.Where(o => o.Key != id).Select(o => Other(o)))}).",
                    });
                // else: a row you are NOT changing collides. Not this request's fault.
            }
        }

        // ── license cap ─────────────────────────────────────────────
        int? cap = await _features.GetMaxTagsAsync();
        // Same rule as the baseline, applied to the projected state. With a cap of 100, a batch
        // that moves 120 enabled tags to 115 passes, because it does not raise the count; a batch
        // that moves 100 to 101 fails.
        int after = beforeState.Values.Count(s =>
            s.IsEnabled && devices.TryGetValue(s.DeviceId, out var d) && d.IsEnabled);
        if (cap is int m0 && after > m0 && after > enabledBefore)
        {
            var edition = await _features.GetEditionAsync();
            result.Errors.Add(new TagRowError
            {
                Operation = "license",
                Message = $"Your {edition} license allows {m0} tags on enabled devices; " +
                          $"this change would make {after}. " +
                          $"Disable or delete tags, or upgrade the license.",
            });
        }

        // On error or dry run, the counts are the requested row counts and nothing has been
        // written.
        if (result.Errors.Count > 0 || req.DryRun)
        {
            result.Created = req.Create.Count;
            result.Updated = req.Update.Count;
            result.Deleted = deleteIds.Count;
            return result;
        }

        // ── apply ───────────────────────────────────────────────────
        await using var tx = await db.Database.BeginTransactionAsync();

        // One timestamp is shared by every tombstone, update and create in this batch.
        var now = DateTime.UtcNow;
        var audit = new List<string>();

        // Load the rows to delete before they go; each leaves a tombstone.
        var doomed = deleteIds.Count == 0
            ? new List<Tag>()
            : await db.Tags.Where(t => deleteIds.Contains(t.Id)).ToListAsync();
        if (deleteIds.Count > 0)
        {
            // Captured before removal, so alarm rules that refer to a tag only by name can still
            // be matched.
            var doomedNames = doomed.Select(t => t.Name).ToList();

            // Alarm rules bound to a deleted tag by id or by name go with it.
            var doomedAlarms = await db.AlarmRules.Where(r =>
                    (r.TagId != null && deleteIds.Contains(r.TagId.Value))
                    || doomedNames.Contains(r.Tag))
                .ToListAsync();
            if (doomedAlarms.Count > 0)
            {
                db.AlarmRules.RemoveRange(doomedAlarms);
                result.Warnings.Add($"{doomedAlarms.Count} alarm rule(s) bound to the deleted tags were removed.");
            }

            foreach (var t in doomed)
            {
                // The tombstone keeps the device name as it was at deletion time, alongside the
                // tag's id, name and unit.
                db.TagTombstones.Add(new TagTombstone
                {
                    Id = t.Id,
                    Name = t.Name,
                    Unit = t.Unit,
                    DeviceId = t.DeviceId,
                    DeviceName = DeviceName(devices, t.DeviceId),
                    DeletedAt = now,
                });
                audit.Add($"deleted '{t.Name}' ({DeviceName(devices, t.DeviceId)})");
            }
            db.Tags.RemoveRange(doomed);
            result.Deleted = doomed.Count;
        }

        // A renamed tag orphans every reference keyed by NAME. One transaction
        // around the whole batch, so the rename and its repair cannot half-apply.
        var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dto in req.Update)
        {
            // Present for every update here, since a missing id would have produced an error and
            // stopped the batch before this point.
            var t = tags[dto.Id];
            // Before-image of the fields Apply sets.
            var before = ToDto(t);
            Apply(dto, t);
            var changes = AuditDiff.Compare(before, ToDto(t));
            // An edit that changes nothing keeps its version and leaves no audit entry.
            if (changes.Count == 0) { result.Unchanged++; continue; }

            // An ordinal compare, so a case-only rename still counts as a rename and its
            // references get repaired.
            if (!string.Equals(before.Name, t.Name, StringComparison.Ordinal))
                renamed[before.Name] = t.Name;

            // The bump makes any other client still holding the old Version fail the version check
            // on its next save.
            t.Version++;
            t.UpdatedAt = now;
            audit.Add($"updated '{t.Name}': " + string.Join("; ", changes));
            result.Updated++;
        }

        var creatingIds = new List<Tag>();
        foreach (var dto in req.Create)
        {
            // New tags start at version 1.
            var tag = new Tag { CreatedAt = now, UpdatedAt = now, Version = 1 };
            Apply(dto, tag);
            db.Tags.Add(tag);
            creatingIds.Add(tag);
            audit.Add($"created '{tag.Name}' on {DeviceName(devices, tag.DeviceId)} " +
                      $"({TagRules.FormatAddress(dto, devices[dto.DeviceId].Protocol)}, {dto.DataType})");
        }

        // This save assigns database ids to the new tags, so CreatedIds is read only after it.
        await db.SaveChangesAsync();
        result.Created = creatingIds.Count;
        result.CreatedIds = creatingIds.Select(t => t.Id).ToList();

        // Runs after the deletes, edits and inserts are saved, within the same transaction.
        int repaired = await TagReferences.RenameAsync(db, renamed);
        if (repaired > 0)
            result.Warnings.Add($"Renamed tag references updated in {repaired} place(s) " +
                                "(alarms, screens, OEE, parameters).");
        await db.SaveChangesAsync();

        // Rebinds every alarm rule's TagId to the tag whose Name equals the rule's Tag text. A
        // rule with no matching tag gets NULL, because the subquery returns no row.
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE \"AlarmRules\" SET \"TagId\" = " +
            "(SELECT \"Id\" FROM \"Tags\" WHERE \"Tags\".\"Name\" = \"AlarmRules\".\"Tag\")");

        // Nothing written above is committed until this point.
        await tx.CommitAsync();
        result.Applied = true;

        // Runs after the commit, so audit entries are written only for a batch that was applied.
        await AuditAsync(user, audit, renamed);
        // Reached only on a committed batch, never on a dry run or an error.
        AfterChange();

        return result;
    }
}
