/*
 * Builds report data from the append-only history store. SelectAsync turns a filter into tag ids,
 * display names and a millisecond window. GetReportDataAsync returns one row per sample and
 * GetReportPivotAsync returns one row per timestamp with a column per tag. Both page raw reads
 * inside the store, or, when an aggregation bucket resolves, merge per-bucket statistics in
 * AggregateAsync and page in memory. The Excel and PDF exports reuse the pivot as a single capped
 * page, and the tag and connection lists join the tag directory, store statistics and the devices
 * table.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Helpers;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>Report data over the append-only history (time-series store).
/// Selection is by tag id from the catalogue: exact at any scale, and survives
/// a tag that later becomes duplicated. Raw reads page in the store
/// (offset/limit) instead of materialising a whole table.</summary>
public class ReportService : IReportService
{
    /// <summary>
    /// Upper bound on page size for both query methods; the Excel export asks for exactly one page
    /// of this size.
    /// </summary>
    public const int MaxExcelRows = 1_000_000;
    /// <summary>
    /// The PDF export reads a single pivot page of this size, so any rows beyond it are left out.
    /// </summary>
    public const int MaxPdfRows = 20_000;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;
    private readonly IReportSettingsService _settings;
    private readonly ILogger<ReportService> _logger;

    public ReportService(IDbContextFactory<AppDbContext> dbFactory, HistorianStore store,
        TagDirectory tags, IReportSettingsService settings, ILogger<ReportService> logger)
    {
        _dbFactory = dbFactory; _store = store; _tags = tags;
        _settings = settings; _logger = logger;
    }

    /// <summary>Resolve the filter to concrete tag ids (and the matching names:
    /// in request order when names are given, sorted otherwise) over a
    /// millisecond range.</summary>
    private async Task<Selection> SelectAsync(ReportFilterDto filter)
    {
        var all = await _tags.AllAsync();
        // A missing start means the epoch (0 ms), and a missing end means one day past now, so
        // rows stamped slightly ahead of the clock still fall inside.
        long from = filter.StartDate.HasValue ? HistorianDb.ToMs(filter.StartDate.Value.ToUniversalTime()) : 0;
        long to = filter.EndDate.HasValue
            ? HistorianDb.ToMs(filter.EndDate.Value.ToUniversalTime())
            : HistorianDb.ToMs(DateTime.UtcNow.AddDays(1));

        // Scope by what actually has data in the window.
        var stats = await _store.GetTagStatsAsync();
        // Interval overlap test: with from=100 and to=200, a tag spanning 50..120 is kept, and one
        // spanning 210..300 is dropped.
        var withData = stats.Where(s => s.LastTs >= from && s.FirstTs <= to).Select(s => s.TagId).ToHashSet();
        // Tags with no stored history drop out here, and store ids unknown to the directory never
        // enter the selection.
        IEnumerable<TagRef> sel = all.Values.Where(t => withData.Contains(t.Id));

        if (filter.ConnectionId.HasValue)
            sel = sel.Where(t => t.DeviceId == filter.ConnectionId.Value);

        List<string> names;
        if (filter.TagNames is { Count: > 0 })
        {
            // Preserve the caller's distinct order while resolving names to ids.
            var wanted = new HashSet<string>(filter.TagNames, StringComparer.OrdinalIgnoreCase);
            // sel is a lazy query, so these filters run again each time it is enumerated below.
            sel = sel.Where(t => wanted.Contains(t.Name));
            var scoped = sel.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names come from the caller's list, keeping its spelling and first occurrence:
            // ["B","a","b"] with tags A and B in scope gives ["B","a"].
            names = filter.TagNames.Where(scoped.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        else
        {
            names = sel.Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Several ids can share one name ignoring case, so ById may hold more entries than Names.
        return new Selection(sel.ToDictionary(t => t.Id), names, from, to);
    }

    public async Task<ReportDataDto> GetReportDataAsync(ReportFilterDto filter)
    {
        var sel = await SelectAsync(filter);
        // Page is at least 1 and size stays within 1..MaxExcelRows; a PageSize of 0 becomes 1.
        int page = Math.Max(1, filter.Page), size = Math.Clamp(filter.PageSize, 1, MaxExcelRows);
        var result = new ReportDataDto { Page = page, PageSize = size };
        // An empty selection returns no rows and leaves TotalCount at its default.
        if (sel.ById.Count == 0) return result;

        var bucket = ResolveBucket(filter.Aggregation);
        if (bucket is not null)
        {
            // Aggregated rows are paged in memory: newest bucket first, then by tag name.
            var rows = (await AggregateAsync(sel, (long)bucket.Value.TotalMilliseconds, filter.AggregateFunction));
            var ordered = rows.OrderByDescending(r => r.Timestamp).ThenBy(r => r.TagName).ToList();
            result.TotalCount = ordered.Count;
            result.Rows = ordered.Skip((page - 1) * size).Take(size).ToList();
            return result;
        }

        // Raw rows: paged in the store.
        result.TotalCount = (int)Math.Min(int.MaxValue,
            await _store.CountRawAsync(sel.Ids, sel.From, sel.To));
        // The offset skips earlier pages: page 3 with size 50 skips 100 rows.
        var raws = await _store.ReadRawAsync(sel.Ids, sel.From, sel.To, (page - 1) * size, size);
        // Id is a running 1-based number across pages (page 3, size 50 starts at 101). A null
        // value reads as 0, and raw and scaled values are the same.
        result.Rows = raws.Select((r, i) => new ReportDataRow
        {
            Id = (long)(page - 1) * size + i + 1,
            TagName = sel.NameOf(r.TagId),
            RawValue = r.Value ?? 0,
            ScaledValue = r.Value ?? 0,
            Unit = sel.ById[r.TagId].Unit,
            Timestamp = HistorianDb.FromMs(r.Ts),
        }).ToList();
        return result;
    }

    public async Task<ReportPivotDto> GetReportPivotAsync(ReportFilterDto filter)
    {
        var sel = await SelectAsync(filter);
        int page = Math.Max(1, filter.Page), size = Math.Clamp(filter.PageSize, 1, MaxExcelRows);
        var dto = new ReportPivotDto
        {
            Tags = sel.Names,
            Units = sel.Names.ToDictionary(n => n, n => sel.ById.Values.FirstOrDefault(t =>
                string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase))?.Unit ?? ""),
            Page = page, PageSize = size,
        };
        if (sel.ById.Count == 0) return dto;

        var bucket = ResolveBucket(filter.Aggregation);
        if (bucket is not null)
        {
            var rows = await AggregateAsync(sel, (long)bucket.Value.TotalMilliseconds, filter.AggregateFunction);
            // One pivot row per bucket timestamp, newest first. Within a bucket, names equal
            // ignoring case collapse, and the first value wins.
            var pivoted = rows.GroupBy(r => r.Timestamp).OrderByDescending(g => g.Key).Select(g => new ReportPivotRow
            {
                Timestamp = g.Key,
                Values = g.GroupBy(x => x.TagName, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(x => x.Key, x => (double?)x.First().ScaledValue),
            }).ToList();
            dto.TotalCount = pivoted.Count;
            dto.Rows = pivoted.Skip((page - 1) * size).Take(size).ToList();
            return dto;
        }

        // The store pages distinct timestamps and reports their total, and ReadAtAsync then
        // fetches every selected tag's cells at just those stamps.
        var (stamps, total) = await _store.ReadTimestampsAsync(sel.Ids, sel.From, sel.To, (page - 1) * size, size);
        dto.TotalCount = (int)Math.Min(int.MaxValue, total);
        var cells = await _store.ReadAtAsync(sel.Ids, stamps);
        var byTs = cells.GroupBy(c => c.Ts).ToDictionary(g => g.Key, g => g.ToList());
        // Rows follow the store's timestamp order. A timestamp with no cells gets an empty Values
        // map, and duplicate names keep their first cell.
        dto.Rows = stamps.Select(ts => new ReportPivotRow
        {
            Timestamp = HistorianDb.FromMs(ts),
            Values = (byTs.TryGetValue(ts, out var list) ? list : new List<HistoryRow>())
                .GroupBy(c => sel.NameOf(c.TagId), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value),
        }).ToList();
        return dto;
    }

    /// <summary>Time-bucketed aggregation: the store returns per-bucket
    /// min/max/sum/count, which are merged here per tag name and bucket.
    /// Memory O(tags × buckets).</summary>
    private async Task<List<ReportDataRow>> AggregateAsync(Selection sel, long bucketMs, string? function)
    {
        // The store returns statistics per tag id and bucket start.
        var buckets = await _store.ReadBucketsAsync(sel.Ids, sel.From, sel.To, bucketMs);
        string? fn = function?.Trim().ToLowerInvariant();
        // Grouping is by name, not id, so tags sharing a name merge per bucket.
        return buckets.GroupBy(b => (Tag: sel.NameOf(b.TagId), Bucket: b.BucketTs)).Select(g =>
        {
            long count = g.Sum(b => b.Count);
            // Anything other than min, max, sum or count, including null, averages as total sum
            // over total count. Sums 30 and 10 with counts 3 and 1 give 40/4 = 10, and Math.Max
            // guards a zero count.
            double value = fn switch
            {
                "min" => g.Min(b => b.Min),
                "max" => g.Max(b => b.Max),
                "sum" => g.Sum(b => b.Sum),
                "count" => count,
                _ => g.Sum(b => b.Sum) / Math.Max(1, count),
            };
            return new ReportDataRow
            {
                TagName = g.Key.Tag,
                Timestamp = HistorianDb.FromMs(g.Key.Bucket),
                Unit = sel.ById[g.First().TagId].Unit,
                RawValue = value, ScaledValue = value,
            };
        }).ToList();
    }

    public async Task<byte[]> GenerateExcelAsync(ReportFilterDto filter)
    {
        // Overwrites paging on the caller's filter object so the pivot is read as one page.
        filter.Page = 1; filter.PageSize = MaxExcelRows;
        var data = await GetReportPivotAsync(filter);
        var settings = await _settings.GetAsync();
        return ExcelReportGenerator.Generate(data, settings);
    }

    public async Task<byte[]> GeneratePdfAsync(ReportFilterDto filter)
    {
        filter.Page = 1; filter.PageSize = MaxPdfRows;
        var data = await GetReportPivotAsync(filter);
        // A TotalCount above the cap is only logged; the rows themselves are already limited by
        // the page size.
        if (data.TotalCount > MaxPdfRows)
        {
            _logger.LogInformation("PDF report truncated to the newest {Max} of {Total} rows",
                MaxPdfRows, data.TotalCount);
        }
        var settings = await _settings.GetAsync();
        return PdfReportGenerator.Generate(data, filter, settings);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " 1H " means one hour. Unrecognised strings
    /// fall back to raw rows, just like "raw".
    /// </summary>
    private static TimeSpan? ResolveBucket(string? aggregation) => (aggregation ?? "").Trim().ToLowerInvariant() switch
    {
        "raw" or "none" or "" => null,
        "1min" or "1m" or "minute" => TimeSpan.FromMinutes(1),
        "5m" => TimeSpan.FromMinutes(5),
        "15m" => TimeSpan.FromMinutes(15),
        "30m" => TimeSpan.FromMinutes(30),
        "hour" or "1h" or "hourly" => TimeSpan.FromHours(1),
        "day" or "1d" or "daily" => TimeSpan.FromDays(1),
        "week" or "1w" or "weekly" => TimeSpan.FromDays(7),
        _ => null,
    };

    public async Task<List<string>> GetAvailableTagsAsync(int? connectionId = null)
    {
        var all = await _tags.AllAsync();
        var stats = await _store.GetTagStatsAsync();
        // Unlike SelectAsync, any stored history counts here, with no time window.
        var withData = stats.Select(s => s.TagId).ToHashSet();
        return all.Values
            .Where(t => withData.Contains(t.Id)
                && (connectionId is null || t.DeviceId == connectionId))
            .Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<List<ReportConnectionDto>> GetConnectionsAsync()
    {
        var all = await _tags.AllAsync();
        var stats = await _store.GetTagStatsAsync();
        // Stats for tag ids unknown to the directory are summed under device id 0.
        var counts = stats.GroupBy(s => all.TryGetValue(s.TagId, out var t) ? t.DeviceId : 0)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Count));

        await using var db = await _dbFactory.CreateDbContextAsync();
        // GetSettings runs in memory after the rows are loaded.
        var connections = (await db.Devices.AsNoTracking().ToListAsync())
            .Select(d => new { d.Id, d.Name, d.IsEnabled, Settings = d.GetSettings() }).ToList();

        var list = connections.Select(c => new ReportConnectionDto
        {
            Id = c.Id,
            Name = c.Name,
            IpAddress = c.Settings.Describe(),
            Port = c.Settings is ModbusTcpSettings tcp ? tcp.Port : 0,
            IsActive = c.IsEnabled,
            RecordCount = counts.TryGetValue(c.Id, out var n) ? n : 0,
        }).ToList();

        // Also include device IDs present in history but missing from the
        // connections table (e.g. a device that was deleted).
        foreach (var kv in counts.Where(kv => kv.Key > 0 && list.All(x => x.Id != kv.Key)))
        {
            // The device name comes from the directory's first tag on that device, falling back to
            // "device #N".
            var tagName = all.Values.FirstOrDefault(t => t.DeviceId == kv.Key)?.DeviceName;
            list.Add(new ReportConnectionDto
            {
                Id = kv.Key, Name = (string.IsNullOrEmpty(tagName) ? $"device #{kv.Key}" : tagName) + " (deleted)",
                RecordCount = kv.Value,
            });
        }
        // Active devices come first, then those with the most records, then by name.
        return list.OrderByDescending(x => x.IsActive).ThenByDescending(x => x.RecordCount).ThenBy(x => x.Name).ToList();
    }

    /// <summary>A selection of the concrete tags an export covers.</summary>
    private sealed record Selection(Dictionary<int, TagRef> ById, List<string> Names, long From, long To)
    {
        /// <summary>
        /// Builds a new list on each access.
        /// </summary>
        public List<int> Ids => ById.Keys.ToList();
        /// <summary>
        /// Ids missing from the selection render as "#" followed by the id.
        /// </summary>
        public string NameOf(int id) => ById.TryGetValue(id, out var t) ? t.Name : $"#{id}";
    }
}
