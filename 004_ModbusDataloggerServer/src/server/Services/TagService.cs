/*
 * Deletes a tag folder by moving its tags and sub-folders up to its parent, then audits the change
 * and bumps the catalog. It also resolves a slash-separated folder path to a group id and builds
 * default values for a new tag.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public partial class TagService : ITagService
{
    public async Task<ServiceResult> DeleteGroupAsync(int id, UserContext user)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var g = await db.TagGroups.FirstOrDefaultAsync(x => x.Id == id);
        // An unknown id returns a 404 result and changes nothing.
        if (g == null) return ServiceResult.Fail(404, "Folder not found.");

        // Hoist child tags + sub-folders up to this folder's parent (tags aren't owned
        // by their folder, so deleting it just orphans them unless we move them out).
        await db.Tags.Where(t => t.GroupId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.GroupId, g.ParentId));
        // These bulk updates run against the database immediately, before SaveChangesAsync.
        // Children of a top-level folder end up with a null parent.
        await db.TagGroups.Where(x => x.ParentId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ParentId, g.ParentId));

        db.TagGroups.Remove(g);
        await db.SaveChangesAsync();
        await _audit.LogAsync(user.UserId, user.UserName, "Tag folder deleted", "Config",
            "TagGroup", id.ToString(), g.Name, ip: user.Ip);
        _catalog.Bump();
        return ServiceResult.Ok("Folder deleted");
    }

    static int? FindGroup(List<TagGroup> groups, int deviceId, string path)
    {
        int? parent = null;
        // Each segment must match a folder of this device, ignoring case, under the previous
        // match. For "A/B", A is found with a null parent, then B under A's id. Any unmatched
        // segment returns null.
        foreach (var part in path.Split('/'))
        {
            var g = groups.FirstOrDefault(x => x.DeviceId == deviceId && x.ParentId == parent
                && string.Equals(x.Name, part, StringComparison.OrdinalIgnoreCase));
            if (g == null) return null;
            parent = g.Id;
        }
        return parent;
    }

    /// <summary>
    /// The logging interval starts from the device's default scan rate.
    /// </summary>
    public static TagDto NewTagDefaults(Device device) => new()
    {
        DeviceId = device.Id,
        DataType = TagRules.UsesSymbolicAddress(device.Protocol)
            ? TagDataType.Int16 : TagDataType.Int16,
        RegisterType = RegisterType.HoldingRegister,
        LogMode = LogMode.Periodic,
        LogIntervalMs = device.DefaultScanRateMs,
        LogMaxIntervalSec = 600,
        IsEnabled = true,
        ShowOnDashboard = true,
    };
}
