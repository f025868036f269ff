/*
 * Builds one page of tags matching an optional set of filters, with a total count of all matches.
 * The method opens its own context, adds each filter only when the matching query field is set,
 * counts the filtered rows, then orders and pages them. The page of entities is turned into DTOs
 * through ToDtosAsync on the same context.
 */
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace ModbusDatalogger.Server.Services;

public partial class TagService : ITagService
{
    public async Task<TagPageDto> QueryAsync(TagQuery query)
    {
        // The context lives until the method returns, so ToDtosAsync on the last line runs while
        // it is still open.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.Tags.AsNoTracking().AsQueryable();

        if (query.DeviceId != null)
            q = q.Where(t => t.DeviceId == query.DeviceId);

        // Group filter includes the selected group and all of its descendants.
        if (query.GroupId != null)
        {
            // All group id and parent pairs are loaded into memory so the descendant tree can be
            // walked without recursive SQL.
            var groupRows = await db.TagGroups.AsNoTracking()
                .Select(g => new { g.Id, g.ParentId }).ToListAsync();
            var ids = new HashSet<int> { query.GroupId.Value };
            bool grew;
            // Passes repeat until one adds nothing. With rows 3→2 listed before 2→1 and GroupId 1,
            // pass one adds 2, pass two adds 3, and pass three stops. HashSet.Add returns false
            // for known ids, so a parent cycle cannot loop forever.
            do
            {
                grew = false;
                foreach (var g in groupRows)
                    if (g.ParentId is int p && ids.Contains(p) && ids.Add(g.Id)) grew = true;
            } while (grew);
            // Tags with no group never match a group filter.
            q = q.Where(t => t.GroupId != null && ids.Contains(t.GroupId.Value));
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // The % on both sides makes each field match the text anywhere within it.
            var s = $"%{query.Search.Trim()}%";
            q = q.Where(t => EF.Functions.Like(t.Name, s)
                || EF.Functions.Like(t.Description, s)
                || EF.Functions.Like(t.NodeId, s)
                || EF.Functions.Like(t.Unit, s));
        }
        if (query.LogMode != null) q = q.Where(t => t.LogMode == query.LogMode);
        if (query.Enabled != null) q = q.Where(t => t.IsEnabled == query.Enabled);
        if (query.HasAlarms != null)
        {
            // This stays an unexecuted query and becomes a subquery in the SQL below.
            var withAlarms = db.AlarmRules.Where(r => r.TagId != null).Select(r => r.TagId!.Value);
            q = query.HasAlarms.Value
                ? q.Where(t => withAlarms.Contains(t.Id))
                : q.Where(t => !withAlarms.Contains(t.Id));
        }

        // The count is taken after filtering but before paging, so it covers all matches.
        var total = await q.CountAsync();

        // A null or unknown Sort falls to the name ordering, and "order" ignores Descending.
        q = query.Sort?.ToLowerInvariant() switch
        {
            "device" => query.Descending ? q.OrderByDescending(t => t.DeviceId).ThenBy(t => t.SortOrder).ThenBy(t => t.Name)
                                          : q.OrderBy(t => t.DeviceId).ThenBy(t => t.SortOrder).ThenBy(t => t.Name),
            "address" => query.Descending ? q.OrderByDescending(t => t.RegisterType).ThenByDescending(t => t.Address).ThenByDescending(t => t.NodeId)
                                           : q.OrderBy(t => t.RegisterType).ThenBy(t => t.Address).ThenBy(t => t.NodeId),
            "datatype" => query.Descending ? q.OrderByDescending(t => t.DataType).ThenBy(t => t.Name) : q.OrderBy(t => t.DataType).ThenBy(t => t.Name),
            "unit" => query.Descending ? q.OrderByDescending(t => t.Unit).ThenBy(t => t.Name) : q.OrderBy(t => t.Unit).ThenBy(t => t.Name),
            "logmode" => query.Descending ? q.OrderByDescending(t => t.LogMode).ThenBy(t => t.Name) : q.OrderBy(t => t.LogMode).ThenBy(t => t.Name),
            "updated" => query.Descending ? q.OrderByDescending(t => t.UpdatedAt) : q.OrderBy(t => t.UpdatedAt),
            "order" => q.OrderBy(t => t.SortOrder).ThenBy(t => t.Id),
            _ => query.Descending ? q.OrderByDescending(t => t.Name) : q.OrderBy(t => t.Name),
        };

        // A PageSize of 0 becomes 1 and 10000 becomes 5000. Page 0 becomes 1, and page 3 with size
        // 50 skips 100 rows.
        var pageSize = Math.Clamp(query.PageSize, 1, 5000);
        var page = Math.Max(1, query.Page);
        var items = await q.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

        return new TagPageDto { Items = await ToDtosAsync(db, items), Total = total, Page = page, PageSize = pageSize };
    }
}
