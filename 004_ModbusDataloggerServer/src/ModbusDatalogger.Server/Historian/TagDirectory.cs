using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// Resolves a tag NAME (as queries pass it) to the numeric TagRecord ids of that exact tag.
/// Names are not unique — a never-edited tag has no tombstone, so a device rename can leave
/// two different tag.5 streams, and a FindId(name) would silently show the wrong one.
/// An explicit id always wins; the name is only the fallback for ad-hoc callers.
/// </summary>
public sealed class TagDirectory
{
    readonly IDbContextFactory<AppDbContext> _dbFactory;
    readonly CatalogState _catalog;
    readonly SemaphoreSlim _gate = new(1, 1);
    long _version = -1;
    Dictionary<int, TagRef> _byId = new();
    Dictionary<string, List<TagRef>> _byName = new(StringComparer.OrdinalIgnoreCase);

    public TagDirectory(IDbContextFactory<AppDbContext> dbFactory, CatalogState catalog)
    { _dbFactory = dbFactory; _catalog = catalog; }

    /// <summary>All tags ever (current + renamed-away + deleted), keyed by id.</summary>
    public async Task<IReadOnlyDictionary<int, TagRef>> AllAsync()
    { await EnsureAsync(); return _byId; }

    public async Task<TagRef?> GetAsync(int id)
    { await EnsureAsync(); return _byId.TryGetValue(id, out var t) ? t : null; }

    /// <summary>Every tag that is / was / ever-named <c>name</c>, current first.</summary>
    public async Task<IReadOnlyList<TagRef>> FindAsync(string name)
    { await EnsureAsync(); return _byName.TryGetValue(name.Trim(), out var l) ? l : Array.Empty<TagRef>(); }

    /// <summary>Ids of all tags ever named <c>name</c>.</summary>
    public async Task<List<int>> IdsAsync(string name) => (await FindAsync(name)).Select(t => t.Id).ToList();

    /// <summary>The current, non-deleted tag named <c>name</c>, or null.</summary>
    public async Task<TagRef?> CurrentAsync(string name)
        => (await FindAsync(name)).FirstOrDefault(t => !t.Deleted);

    async Task EnsureAsync()
    {
        var version = _catalog.Version;
        if (version == _version) return;
        await _gate.WaitAsync();
        try
        {
            if (version == _version) return; // another caller refreshed while we waited
            await using var db = await _dbFactory.CreateDbContextAsync();
            var devices = await db.Devices.AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Name);
            var tags = await db.Tags.AsNoTracking().Select(t => new
            {
                t.Id, t.Name, t.Unit, t.DeviceId, t.LogMode, t.LogIntervalMs, t.LogMaxIntervalSec, t.Decimals
            }).ToListAsync();
            var tombstones = await db.TagTombstones.AsNoTracking().ToListAsync();

            var byId = new Dictionary<int, TagRef>();
            foreach (var t in tags)
                byId[t.Id] = new TagRef(t.Id, t.Name, t.Unit, t.DeviceId,
                    devices.GetValueOrDefault(t.DeviceId, ""), false, t.LogMode, t.LogIntervalMs, t.LogMaxIntervalSec, t.Decimals);
            foreach (var t in tombstones.Where(t => !byId.ContainsKey(t.Id)))
                byId[t.Id] = new TagRef(t.Id, t.Name, t.Unit, t.DeviceId, t.DeviceName, true, LogMode.Periodic, 0, 0, 2);

            _byName = byId.Values.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(t => t.Deleted).ThenByDescending(t => t.Id).ToList(),
                    StringComparer.OrdinalIgnoreCase);
            _byId = byId;
            _version = version;
        }
        finally { _gate.Release(); }
    }
}
