/*
 * Converts Tag entities into TagDto objects by loading the related data for all tags in three
 * batched queries instead of one per tag: device name and protocol, the device's tag groups, and
 * alarm rule counts. It then joins these in memory, keyed on device id and tag id.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public partial class TagService : ITagService
{
    private static async Task<List<TagDto>> BuildTagDtosAsync(List<Tag> tags, AppDbContext db)
    {
        // An empty input returns straight away and skips all three database queries.
        if (tags.Count == 0)
            return new List<TagDto>();

        var deviceIds = tags.Select(t => t.DeviceId).Distinct().ToList();
        var devices = await db.Devices.AsNoTracking()
            .Where(d => deviceIds.Contains(d.Id))
            .Select(d => new { d.Id, d.Name, d.Protocol }).ToDictionaryAsync(d => d.Id);

        var groups = await db.TagGroups.AsNoTracking()
            .Where(g => deviceIds.Contains(g.DeviceId)).ToListAsync();

        var tagIds = tags.Select(t => t.Id).ToList();
        // Counting happens in the database and skips rules with a null TagId. A tag with no rules
        // gets no dictionary entry, so it is given 0 below.
        var alarmCounts = await db.AlarmRules.AsNoTracking()
            .Where(r => r.TagId != null && tagIds.Contains(r.TagId.Value))
            .GroupBy(r => r.TagId!.Value)
            .Select(g => new { TagId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TagId, x => x.Count);

        // A tag whose device isn't found gets the name "?" and the ModbusTcp protocol. The group
        // list is filtered again for each tag.
        return tags.Select(t => new TagDto(t,
            devices.TryGetValue(t.DeviceId, out var d) ? d.Name : "?",
            devices.TryGetValue(t.DeviceId, out d) ? d.Protocol : DeviceProtocol.ModbusTcp,
            groups.Where(g => g.DeviceId == t.DeviceId).Select(g => new TagGroupDto(g.Id, g.Name)).ToList(),
            alarmCounts.TryGetValue(t.Id, out var c) ? c : 0)).ToList();
    }
}
