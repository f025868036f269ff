/*
 * Serves reads and writes of tags and tag folders against the database, opening a short-lived
 * context from the factory in each method so no entity tracking carries over between calls. Tag
 * reads load rows untracked and pass them through ToDtosAsync, which adds device name, protocol,
 * folder path and alarm-rule count using a fixed number of batched queries. GroupPath turns a
 * folder id into a slash-joined path and is shared by DTO projection and the scripting catalog.
 * SaveGroupAsync validates a folder, saves it, writes an audit entry and bumps the shared catalog
 * version. AfterChange pairs that bump with a polling restart request, and AuditAsync folds a list
 * of change lines into one audit entry.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Tag and tag-folder CRUD (phase 12). Configuration changes are picked up
/// when the polling loop restarts.
/// </summary>
public partial class TagService : ITagService
{
    /// <summary>
    /// Caps how many change lines AuditAsync writes into the audit detail; with 25 lines, 20 are
    /// shown followed by "… and 5 more".
    /// </summary>
    private const int AuditDetailRows = 20;

    /// <summary>
    /// A factory rather than one context, because each method creates and disposes its own context
    /// with await using.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly IFeatureGate _features;
    private readonly IPollingControlService _control;
    /// <summary>
    /// Shared version counter: changes call Bump, and GetCatalogAsync stamps its result with the
    /// current Version.
    /// </summary>
    private readonly CatalogState _catalog;

    public TagService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        IFeatureGate features, IPollingControlService control, CatalogState catalog)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _features = features;
        _control = control;
        _catalog = catalog;
    }

    // --- Reads ---------------------------------------------------------------

    public async Task<TagDto?> GetAsync(int id)
    {
        // Indexing [0] is valid because ToDtosAsync returns one DTO per input tag, in input order.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var t = await db.Tags.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return t == null ? null : (await ToDtosAsync(db, new List<Tag> { t }))[0];
    }

    public async Task<TagDto?> GetByNameAsync(string name)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var t = await db.Tags.AsNoTracking().FirstOrDefaultAsync(x => x.Name == name);
        return t == null ? null : (await ToDtosAsync(db, new List<Tag> { t }))[0];
    }

    // --- DTO projection ------------------------------------------------------

    /// <summary>
    /// Batch projection: a constant number of queries (one for the page's devices, one for
    /// referenced folders) regardless of page size, instead of per-row lookups.
    /// </summary>
    private static async Task<List<TagDto>> ToDtosAsync(AppDbContext db, List<Tag> tags)
    {
        // An empty tag list skips the device query and leaves every DTO with the fallback device
        // values.
        var deviceIds = tags.Select(t => t.DeviceId).Distinct().ToList();
        var byDevice = deviceIds.Count == 0
            ? new Dictionary<int, Device>()
            : (await db.Devices.AsNoTracking().Where(d => deviceIds.Contains(d.Id)).ToListAsync())
                .ToDictionary(d => d.Id);

        // Only the folders this page references (grouped tags can live several levels deep).
        var referenced = tags.Where(t => t.GroupId.HasValue).Select(t => t.GroupId!.Value).Distinct().ToList();
        // The referenced ids only decide whether folders are loaded at all; once any tag is
        // grouped, every folder row is fetched and none are filtered by those ids.
        var groups = referenced.Count == 0
            ? new List<TagGroup>()
            : await db.TagGroups.AsNoTracking().ToListAsync();  // needed for ancestors, not just the named rows
        var tagIds = tags.Select(t => t.Id).ToList();
        // Tags without alarm rules get no dictionary entry, so GetValueOrDefault below reports 0
        // for them.
        var alarmCounts = await db.AlarmRules.AsNoTracking().Where(r => r.TagId != null && tagIds.Contains(r.TagId.Value))
            .GroupBy(r => r.TagId!.Value).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count);

        return tags.Select(t =>
        {
            // When the device row is missing, dev stays null and the DTO gets an empty DeviceName
            // and the ModbusTcp protocol.
            byDevice.TryGetValue(t.DeviceId, out var dev);
            return new TagDto
            {
                Id = t.Id, Name = t.Name, DeviceId = t.DeviceId,
                DeviceName = dev?.Name ?? "", Protocol = dev?.Protocol ?? DeviceProtocol.ModbusTcp,
                GroupId = t.GroupId, GroupPath = GroupPath(groups, t.GroupId),
                Description = t.Description, IsEnabled = t.IsEnabled, SortOrder = t.SortOrder,
                RegisterType = t.RegisterType, Address = t.Address, BitIndex = t.BitIndex,
                NodeId = t.NodeId, DataType = t.DataType, ByteOrder = t.ByteOrder,
                Length = t.Length, ScanRateMs = t.ScanRateMs,
                ScalingType = t.ScalingType, RawLow = t.RawLow, RawHigh = t.RawHigh,
                ScaledLow = t.ScaledLow, ScaledHigh = t.ScaledHigh, Gain = t.Gain, Offset = t.Offset,
                ClampLow = t.ClampLow, ClampHigh = t.ClampHigh, Unit = t.Unit, Decimals = t.Decimals,
                EngLow = t.EngLow, EngHigh = t.EngHigh,
                Access = t.Access, WriteMin = t.WriteMin, WriteMax = t.WriteMax,
                LogMode = t.LogMode, LogIntervalMs = t.LogIntervalMs, LogDeadband = t.LogDeadband,
                LogDeadbandMode = t.LogDeadbandMode, LogMaxIntervalSec = t.LogMaxIntervalSec,
                ShowOnDashboard = t.ShowOnDashboard, TileColor = t.TileColor, TileFontSize = t.TileFontSize,
                TileSize = t.TileSize,
                Version = t.Version, CreatedAt = t.CreatedAt, UpdatedAt = t.UpdatedAt,
                AlarmCount = alarmCounts.GetValueOrDefault(t.Id),
            };
        }).ToList();
    }

    /// <summary>Folder path of a leaf tag, built by walking ParentId up to the root (depth-capped).</summary>
    public static string? GroupPath(IReadOnlyList<TagGroup> groups, int? groupId)
    {
        // An ungrouped tag has no path.
        if (!groupId.HasValue) return null;
        var parts = new List<string>();
        int? id = groupId;
        // The guard stops after 32 steps, so a ParentId loop cannot spin forever; with A(1, no
        // parent), B(2, parent 1), C(3, parent 2) and groupId 3, parts grows C, then B/C, then
        // A/B/C, giving "A/B/C".
        for (int guard = 0; id.HasValue && guard++ < 32; )
        {
            var g = groups.FirstOrDefault(x => x.Id == id);
            // A missing folder ends the walk and keeps whatever was collected below it; if the
            // starting folder itself is missing the result is null.
            if (g == null) break;
            parts.Insert(0, g.Name);
            id = g.ParentId;
        }
        return parts.Count == 0 ? null : string.Join("/", parts);
    }

    /// <summary>
    /// Plain field copy: DeviceName, Protocol, GroupPath and AlarmCount keep their defaults, unlike
    /// the values ToDtosAsync fills in.
    /// </summary>
    public static TagDto ToDto(Tag t) => new()
    {
        Id = t.Id, Name = t.Name, DeviceId = t.DeviceId, GroupId = t.GroupId,
        Description = t.Description, IsEnabled = t.IsEnabled, SortOrder = t.SortOrder,
        RegisterType = t.RegisterType, Address = t.Address, BitIndex = t.BitIndex,
        NodeId = t.NodeId, DataType = t.DataType, ByteOrder = t.ByteOrder, Length = t.Length,
        ScanRateMs = t.ScanRateMs,
        ScalingType = t.ScalingType, RawLow = t.RawLow, RawHigh = t.RawHigh,
        ScaledLow = t.ScaledLow, ScaledHigh = t.ScaledHigh, Gain = t.Gain, Offset = t.Offset,
        ClampLow = t.ClampLow, ClampHigh = t.ClampHigh, Unit = t.Unit, Decimals = t.Decimals,
        EngLow = t.EngLow, EngHigh = t.EngHigh,
        Access = t.Access, WriteMin = t.WriteMin, WriteMax = t.WriteMax,
        LogMode = t.LogMode, LogIntervalMs = t.LogIntervalMs, LogDeadband = t.LogDeadband,
        LogDeadbandMode = t.LogDeadbandMode, LogMaxIntervalSec = t.LogMaxIntervalSec,
        ShowOnDashboard = t.ShowOnDashboard, TileColor = t.TileColor, TileFontSize = t.TileFontSize,
        TileSize = t.TileSize,
        Version = t.Version, CreatedAt = t.CreatedAt, UpdatedAt = t.UpdatedAt,
    };

    /// <summary>
    /// Copy the editable fields only. Identity (Id, CreatedAt) and the
    /// concurrency token (Version) are never taken from the client.
    /// </summary>
    public static void Apply(TagDto d, Tag t)
    {
        // d.Name must be non-null, since Trim is called on it directly.
        t.Name = d.Name.Trim();
        t.DeviceId = d.DeviceId;
        t.GroupId = d.GroupId;
        t.Description = d.Description ?? "";
        t.IsEnabled = d.IsEnabled;
        t.SortOrder = d.SortOrder;
        t.RegisterType = d.RegisterType;
        t.Address = d.Address;
        t.BitIndex = d.BitIndex;
        // A null NodeId is stored as an empty string, and surrounding spaces are removed.
        t.NodeId = (d.NodeId ?? "").Trim();
        t.DataType = d.DataType;
        t.ByteOrder = d.ByteOrder;
        // Length is kept only for String tags; every other data type stores 0 whatever the client
        // sent.
        t.Length = d.DataType == TagDataType.String ? d.Length : 0;
        t.ScanRateMs = d.ScanRateMs;
        t.ScalingType = d.ScalingType;
        t.RawLow = d.RawLow; t.RawHigh = d.RawHigh;
        t.ScaledLow = d.ScaledLow; t.ScaledHigh = d.ScaledHigh;
        t.Gain = d.Gain; t.Offset = d.Offset;
        t.ClampLow = d.ClampLow; t.ClampHigh = d.ClampHigh;
        t.Unit = d.Unit ?? "";
        t.Decimals = d.Decimals;
        t.EngLow = d.EngLow; t.EngHigh = d.EngHigh;
        t.Access = d.Access; t.WriteMin = d.WriteMin; t.WriteMax = d.WriteMax;
        t.LogMode = d.LogMode; t.LogIntervalMs = d.LogIntervalMs; t.LogDeadband = d.LogDeadband;
        t.LogDeadbandMode = d.LogDeadbandMode; t.LogMaxIntervalSec = d.LogMaxIntervalSec;
        t.ShowOnDashboard = d.ShowOnDashboard; t.TileColor = d.TileColor ?? "";
        // A null or empty TileSize is stored as "medium".
        t.TileFontSize = d.TileFontSize; t.TileSize = string.IsNullOrEmpty(d.TileSize) ? "medium" : d.TileSize;
    }

    /// <summary>
    /// Falls back to a readable label, for example "device 7" when id 7 is not in the dictionary.
    /// </summary>
    private static string DeviceName(Dictionary<int, Device> devices, int id) =>
        devices.TryGetValue(id, out var d) ? d.Name : $"device {id}";

    /// <summary>Per-row validation used by bulk save (phase 12.4).</summary>
    private static System.Collections.Generic.IEnumerable<string> ValidateRow(TagDto dto, Device device,
        List<TagGroup> groups)
    {
        // Runs lazily: TagRules messages come first, then the folder check, and callers see
        // nothing until they enumerate.
        foreach (var p in TagRules.Validate(dto, device.Protocol))
            yield return p;
        // Passes only if the folder appears in the supplied groups list with the same device id as
        // the tag, so that list must hold the candidate folders.
        if (dto.GroupId.HasValue && !groups.Any(g => g.Id == dto.GroupId && g.DeviceId == dto.DeviceId))
            yield return "Folder does not belong to the tag's device.";
    }

    private async Task AuditAsync(UserContext user, List<string> lines, Dictionary<string, string> renames)
    {
        // An empty change list writes no audit entry.
        if (lines.Count == 0) return;
        // A single line titles the entry with its first word, so "Pump1 created" gives "Tag
        // Pump1"; three lines give "Tags changed (3)".
        var title = lines.Count == 1 ? "Tag " + lines[0].Split(' ')[0] : $"Tags changed ({lines.Count})";
        var detail = string.Join("\n", lines.Take(AuditDetailRows));
        if (lines.Count > AuditDetailRows) detail += $"\n… and {lines.Count - AuditDetailRows} more";
        // Each rename is listed as key → value after the detail lines and is not subject to the
        // AuditDetailRows cap.
        if (renames.Count > 0)
            detail += "\nRenamed: " + string.Join(", ", renames.Select(r => r.Key + " → " + r.Value));
        // AuditSuffix is appended to the detail text as is.
        await _audit.LogAsync(user.UserId, user.UserName, title, "Config", "Tag", null, null, null,
                              user.Ip, detail + user.AuditSuffix);
    }

    /// <summary>
    /// Bumps the catalog version so catalog readers see a new stamp, then asks the polling loop to
    /// restart, which is when configuration changes take effect.
    /// </summary>
    private void AfterChange()
    {
        _catalog.Bump();              // compiled scripts read tags by name (phase 15.4)
        _control.RequestRestart();
    }

    /// <summary>Smallest catalog the scripting layer needs, stamped with the config version.</summary>
    public async Task<TagCatalogDto> GetCatalogAsync()
    {
        // The version is read before the queries, so a Bump landing while they run leaves this
        // result stamped with the earlier value.
        var version = _catalog.Version;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Device order here also decides the order of the synthetic communication tags appended
        // after the real ones.
        var devices = await db.Devices.AsNoTracking().OrderBy(d => d.SortOrder).ThenBy(d => d.Name)
            .ToListAsync();
        var groups = await db.TagGroups.AsNoTracking().ToListAsync();
        // Real tags are listed by name, ahead of all synthetic entries.
        var all = await db.Tags.AsNoTracking().OrderBy(t => t.Name).ToListAsync();
        var byId = devices.ToDictionary(d => d.Id);
        var items = all.Select(t =>
        {
            // A tag whose device row is missing gets an empty device name, so its Path is just the
            // folder path or empty.
            var deviceName = byId.TryGetValue(t.DeviceId, out var d) ? d.Name : "";
            // Path joins device and folder, so device "PLC1" with folder "Line/Tank" gives
            // "PLC1/Line/Tank", and an ungrouped tag gives "PLC1".
            var folder = GroupPath(groups, t.GroupId);
            return new TagCatalogItem
            {
                Id = t.Id, Name = t.Name, DeviceId = t.DeviceId, DeviceName = deviceName,
                Path = folder == null ? deviceName : deviceName + "/" + folder,
                Description = t.Description, Unit = t.Unit, DataType = t.DataType,
                Writable = t.Access == TagAccess.ReadWrite, IsEnabled = t.IsEnabled,
                Decimals = t.Decimals, EngLow = t.EngLow, EngHigh = t.EngHigh,
                WriteMin = t.WriteMin, WriteMax = t.WriteMax, LogMode = t.LogMode,
                ShowOnDashboard = t.ShowOnDashboard, TileColor = t.TileColor,
                TileFontSize = t.TileFontSize, TileSize = t.TileSize, SortOrder = t.SortOrder,
            };
        }).ToList();
        // Synthetic device-health tags (negative ids never collide with real ones).
        items.AddRange(devices.Where(d => d.IsEnabled).Select(d => new TagCatalogItem
        {
            Id = -d.Id,
            Name = "_Comms." + d.Name,
            DeviceId = d.Id,
            DeviceName = d.Name,
            Path = "System",
            Description = "Communication OK with " + d.Name + " (1 = OK, 0 = failed)",
            DataType = TagDataType.Bool,
            Decimals = 0,
            IsSystem = true,
            LogMode = LogMode.Disabled,
            ShowOnDashboard = false,
        }));
        // Only enabled devices get a synthetic entry; device 5 named "PLC1" appears as id -5 with
        // name "_Comms.PLC1" under the "System" path.
        return new TagCatalogDto { Version = version.ToString(), Tags = items };
    }

    public async Task<List<TagReferenceDto>> GetReferencesAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only the name is fetched, since references are searched by tag name.
        var name = await db.Tags.AsNoTracking().Where(t => t.Id == id).Select(t => t.Name)
            .FirstOrDefaultAsync();
        // An unknown id yields an empty list without searching.
        return name == null ? new List<TagReferenceDto>() : await TagReferences.FindAsync(db, new[] { name });
    }

    public async Task<int> CountLicensedTagsAsync()
    {
        // Only enabled tags on ENABLED devices count: disabled devices' tags are skipped by the
        // polling loop, so counting them would falsely block an over-limit fleet.
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Tags.CountAsync(t => t.IsEnabled && t.Device.IsEnabled);
    }

    public async Task<List<TagGroupDto>> GetGroupsAsync(int deviceId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Sorting by parent, then sort order, then name keeps each folder's children together.
        var groups = await db.TagGroups.AsNoTracking()
            .Where(g => g.DeviceId == deviceId)
            .OrderBy(g => g.ParentId).ThenBy(g => g.SortOrder).ThenBy(g => g.Name)
            .ToListAsync();
        // Counts only tags filed directly in each folder; tags in subfolders do not add to their
        // ancestors, and a folder with no tags reports 0.
        var counts = await db.Tags.AsNoTracking().Where(t => t.DeviceId == deviceId && t.GroupId != null)
            .GroupBy(t => t.GroupId!.Value).Select(x => new { x.Key, Count = x.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count);
        return groups.Select(g => new TagGroupDto
        {
            Id = g.Id, DeviceId = g.DeviceId, ParentId = g.ParentId, Name = g.Name, SortOrder = g.SortOrder,
            TagCount = counts.GetValueOrDefault(g.Id),
        }).ToList();
    }

    /// <summary>
    /// Create or update a folder (phase 12.3). Names are unique per parent (case-insensitive);
    /// parents must exist on the same device and cannot form a cycle.
    /// </summary>
    public async Task<ServiceResult<TagGroupDto>> SaveGroupAsync(TagGroupDto g, UserContext user)
    {
        // A null name is treated as empty and then rejected by the length check.
        var name = (g.Name ?? "").Trim();
        // Length is checked after trimming, so a name of only spaces becomes empty and fails with
        // 400.
        if (name.Length == 0 || name.Length > 100)
            return ServiceResult<TagGroupDto>.Fail(400, "Folder name must be 1-100 characters and cannot contain '/'.");
        if (name.Contains('/'))
            return ServiceResult<TagGroupDto>.Fail(400, "Folder name must be 1-100 characters and cannot contain '/'.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var dev = await db.Devices.AnyAsync(d => d.Id == g.DeviceId);
        if (!dev) return ServiceResult<TagGroupDto>.Fail(404, "Device not found.");
        // Sibling names are loaded and compared in memory ignoring case, so "Pumps" clashes with
        // "pumps"; excluding g.Id lets a folder keep its own name when renamed.
        if ((await db.TagGroups.Where(x => x.DeviceId == g.DeviceId && x.ParentId == g.ParentId && x.Id != g.Id)
                .Select(x => x.Name).ToListAsync())
                .Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
        {
            return ServiceResult<TagGroupDto>.Fail(409, "A folder named '" + name + "' already exists here.");
        }

        if (g.ParentId.HasValue)
        {
            // Validate the new parent: belongs to the same device, and assigning it cannot
            // introduce a cycle (parent must not be the row itself or any of its descendants).
            var all = await db.TagGroups.AsNoTracking().Where(x => x.DeviceId == g.DeviceId).ToListAsync();
            // The parent must be a folder of this same device.
            if (!all.Any(x => x.Id == g.ParentId))
                return ServiceResult<TagGroupDto>.Fail(400, "Parent folder not found on this device.");
            // Walks from the proposed parent up to the root; moving folder 4 under its child 7
            // visits 7, then 7's parent 4, which matches g.Id and is rejected.
            int? walk = g.ParentId;
            while (walk.HasValue)
            {
                // A new folder (Id 0) cannot be its own ancestor, so the match is ignored for it.
                if (walk == g.Id && g.Id != 0)
                    return ServiceResult<TagGroupDto>.Fail(400, "A folder cannot be moved into itself.");
                walk = all.First(x => x.Id == walk).ParentId;
            }
        }

        TagGroup entity;
        // An update looks the folder up only on the given device; when none matches it throws
        // KeyNotFoundException instead of returning a failed ServiceResult.
        if (g.Id > 0)
        {
            var existing = await db.TagGroups.FirstOrDefaultAsync(x => x.Id == g.Id && x.DeviceId == g.DeviceId);
            entity = existing ?? throw new KeyNotFoundException();
            entity.Name = name;
            entity.ParentId = g.ParentId;
            entity.SortOrder = g.SortOrder;
        }
        else
        {
            entity = new TagGroup { DeviceId = g.DeviceId, ParentId = g.ParentId, Name = name, SortOrder = g.SortOrder };
            db.TagGroups.Add(entity);
        }
        // Saving first gives a new folder its database Id, which the audit entry and the returned
        // DTO both use.
        await db.SaveChangesAsync();
        // Unlike AuditAsync, which appends AuditSuffix to detail text, here the suffix is passed
        // alone with leading spaces and semicolons stripped.
        await _audit.LogAsync(user.UserId, user.UserName,
            g.Id > 0 ? "Tag folder updated" : "Tag folder created", "Config", "TagGroup",
            entity.Id.ToString(), null, name, user.Ip,
            user.AuditSuffix.TrimStart(' ', ';'));
        // Only the catalog version is bumped, because folder paths feed catalog Path values; no
        // polling restart is requested here, unlike AfterChange.
        _catalog.Bump();
        return ServiceResult<TagGroupDto>.Ok(new TagGroupDto
        {
            Id = entity.Id, DeviceId = entity.DeviceId, ParentId = entity.ParentId, Name = entity.Name,
            SortOrder = entity.SortOrder,
        }, "OK");
    }

}
