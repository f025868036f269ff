/*
 * Turns a tag list into read requests. Tags are grouped by table, and the tables are processed in
 * enum key order. Within a table, tags are sorted by address and then by id, and each tag joins
 * the current block when the hole after it is within the gap and the widened block still fits the
 * ceiling. Otherwise the tag starts a new block.
 */
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Drivers.Modbus;

// Pure function: groups tags by Function Code and packs them into maximal consecutive
// runs, honoring the device's configured per-request ceilings and gap tolerance.
public static class ModbusScanPlanner
{
    public static List<ReadBlock> Plan(IEnumerable<TagDefinition> tags, ModbusSettingsBase s)
    {
        var result = new List<ReadBlock>();

        foreach (var group in tags.GroupBy(t => t.RegisterType).OrderBy(g => g.Key))
        {
            // The ceilings are clamped to Modbus per-request limits: 1 to 2000 bits or 1 to 125
            // registers.
            int ceiling = TagRules.IsBitTable(group.Key)
                ? Math.Clamp(s.MaxBlockBits, 1, 2000)
                : Math.Clamp(s.MaxBlockRegisters, 1, 125);
            int gap = Math.Max(0, s.MaxBlockGap);

            ReadBlock? current = null;
            foreach (var tag in group.OrderBy(t => t.Address).ThenBy(t => t.Id))
            {
                int end = tag.Address + tag.Width;
                // With gap 2, a block at Start 10 with Count 2 and a tag at 14 of width 2 gives a
                // hole of 2 and a span of 6, so the tag joins when the ceiling allows 6.
                // Overlapping tags give a negative hole.
                if (current != null
                    && tag.Address - (current.Start + current.Count) <= gap
                    && (end - current.Start) <= ceiling)
                {
                    // Max keeps Count unchanged when the tag already lies inside the block.
                    current.Count = Math.Max(current.Count, end - current.Start);
                    current.Tags.Add(tag);
                    continue;
                }

                current = new ReadBlock { Table = group.Key, Start = tag.Address, Count = Math.Min(tag.Width, ceiling) };
                current.Tags.Add(tag);
                result.Add(current);
            }
        }

        return result;
    }
}
