using System.Globalization;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Historian data housekeeping. Maximum retention has two triggers -- the time limit and the
/// size cap -- and NEVER guesses at which data is more valuable: "more valuable" is a
/// judgement for the end user (which tags, which plants, which regulators), so it must be
/// expressed through the retention settings.
/// </summary>
public class DataRotationService : IDataRotationService
{
    /// <summary>Data younger than this is never pruned for a size cap.</summary>
    public const int SizePruneFloorDays = 30;

    /// <summary>Per run, never prune more than this share of all rows inside the cap.</summary>
    public const double MaxSizePruneFraction = 0.10;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;
    private readonly ILogger<DataRotationService> _logger;
    private readonly IAuditLogService _audit;

    public DataRotationService(
        IDbContextFactory<AppDbContext> dbFactory,
        HistorianStore store,
        TagDirectory tags,
        ILogger<DataRotationService> logger,
        IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _store = store;
        _tags = tags;
        _logger = logger;
        _audit = audit;
    }

    public async Task<int> RotateDataAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var policy = await db.StoragePolicies.FirstOrDefaultAsync();
        if (policy is null || !policy.AutoRotateEnabled)
        {
            _logger.LogInformation("Data rotation skipped: policy not configured or disabled");
            return 0;
        }

        var cutoff = DateTime.UtcNow.AddDays(-policy.RetentionDays);
        var deleted = await DeleteOlderThanAsync(cutoff, policy.ArchiveBeforePurge, "retention");

        // Size trigger. Enforced against the historian's actual file, in steps of whole time
        // windows, oldest first. Two rules keep this from destroying the data an operator most
        // needs: nothing younger than SizePruneFloorDays is ever deleted for size, and a run
        // prunes at most MaxSizePruneFraction of all rows -- if it cannot get back inside the
        // cap within that, it stops and warns. A full disk is not worth losing the last month.
        var summary = await _store.GetSummaryAsync();
        var used = summary.UsedBytes;
        var max = (long)policy.MaxDatabaseSizeMb * 1024 * 1024;
        if (used > max)
        {
            var floor = DateTime.UtcNow.AddDays(-SizePruneFloorDays);
            var budget = (long)(summary.TotalRows * MaxSizePruneFraction);
            long sizeDeleted = 0;

            while (used > max * 0.9 && sizeDeleted < budget)
            {
                var oldest = await _store.OldestTsAsync();
                if (oldest is null || oldest.Value >= HistorianDb.ToMs(floor)) break;

                var slice = HistorianDb.FromMs(oldest.Value).AddHours(6);
                var to = slice < floor ? slice : floor;

                var n = await DeleteOlderThanAsync(to, policy.ArchiveBeforePurge, "size-cap");
                if (n == 0) break;
                sizeDeleted += n;

                summary = await _store.GetSummaryAsync();
                used = summary.UsedBytes;
            }
            deleted += sizeDeleted;

            if (used > max)
            {
                var msg = $"Historian uses {used / (1024 * 1024)} MB, above the {policy.MaxDatabaseSizeMb} MB cap, " +
                          $"but data from the last {SizePruneFloorDays} days is protected and at most {MaxSizePruneFraction:P0} of rows are pruned per run. " +
                          "Raise the cap, shorten retention or add disk.";
                _logger.LogWarning(msg);
                db.DiagnosticLogEntries.Add(new DiagnosticLogEntry
                {
                    Timestamp = DateTime.UtcNow, Level = "Warning", Source = "Rotation",
                    Event = "Storage cap exceeded: data protected", Message = msg
                });
            }
        }

        policy.LastRotationAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        if (deleted > 0)
        {
            await _audit.LogAsync("SYSTEM", "System", "Data Rotation Completed", "System",
                details: $"Deleted {deleted} historian samples older than {cutoff:yyyy-MM-dd} (retention {policy.RetentionDays} d) "
                         + $"or by size cap; used size now {used / (1024 * 1024)} MB"
                         + (policy.ArchiveBeforePurge ? "; samples archived first" : ""));
        }

        _logger.LogInformation("Data rotation completed: {Count} samples deleted", deleted);
        return (int)Math.Min(int.MaxValue, deleted);
    }

    public async Task<int> PurgeOlderThanAsync(int retentionDays)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var policy = await db.StoragePolicies.FirstOrDefaultAsync();
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, retentionDays));

        var deleted = await DeleteOlderThanAsync(cutoff, policy?.ArchiveBeforePurge ?? true, "manual");

        if (policy != null)
        {
            policy.LastRotationAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        _logger.LogInformation("Manual purge completed: {Count} samples deleted", deleted);
        return (int)Math.Min(int.MaxValue, deleted);
    }

    private async Task<long> DeleteOlderThanAsync(DateTime cutoffUtc, bool archive, string why)
    {
        var cutoffMs = HistorianDb.ToMs(cutoffUtc);

        if (archive)
        {
            await ArchiveAsync(cutoffMs, cutoffUtc, why);
        }

        return await _store.DeleteOlderThanAsync(cutoffMs);
    }

    /// <summary>
    /// Writes everything about to be purged to a compressed, checksummed CSV off the
    /// database, so rotation does not turn "samples deleted" into "the data is gone".
    /// Streamed in one-week windows: a long outage can make this hundreds of millions of rows.
    /// </summary>
    private async Task ArchiveAsync(long cutoffMs, DateTime cutoffUtc, string why)
    {
        var stats = (await _store.GetTagStatsAsync()).Where(s => s.FirstTs < cutoffMs).ToList();
        if (stats.Count == 0) return;

        var names = await _tags.AllAsync();
        const long week = 7L * 24 * 60 * 60 * 1000;

        var (path, rows, sha) = await HistorianArchiveWriter.WriteAsync(
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_store.Path))!, "archive"),
            $"historian_{why}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_before_{cutoffUtc:yyyyMMdd}.csv.gz",
            "TimestampUtc,TagId,TagName,DeviceName,Value,Quality,Unit",
            async write =>
            {
                foreach (var s in stats)
                {
                    names.TryGetValue(s.TagId, out var tag);
                    for (var from = s.FirstTs; from < cutoffMs; from += week)
                    {
                        var to = Math.Min(cutoffMs - 1, from + week - 1);
                        foreach (var r in await _store.ReadSeriesAsync(s.TagId, from, to))
                        {
                            await write(string.Join(',',
                                HistorianDb.FromMs(r.Ts).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                r.TagId.ToString(CultureInfo.InvariantCulture),
                                HistorianArchiveWriter.Csv(tag?.Name ?? ""),
                                HistorianArchiveWriter.Csv(tag?.DeviceName ?? ""),
                                r.Value?.ToString("R", CultureInfo.InvariantCulture) ?? "",
                                HistorianDb.QualityText(r.Quality),
                                HistorianArchiveWriter.Csv(tag?.Unit ?? "")));
                        }
                    }
                }
            });

        if (rows == 0) { File.Delete(path); File.Delete(path + ".sha256"); return; }

        await _audit.LogAsync("SYSTEM", "System", "Historian Archived Before Purge", "System", "Archive", Path.GetFileName(path),
            details: $"{rows} samples before {cutoffUtc:u} ({why}); SHA-256 {sha}");
    }

    /// <summary>
    /// Compacts the app database AND the historian file, and reports their combined size.
    /// </summary>
    public async Task<long> VacuumAsync()
    {
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            db.Database.SetCommandTimeout(TimeSpan.FromHours(1));
            await db.Database.ExecuteSqlRawAsync("VACUUM;");
        }

        await _store.VacuumAsync();
        return await GetDatabaseSizeBytesAsync();
    }

    /// <summary>
    /// The size the operator sees: the app database plus the historian file.
    /// </summary>
    public async Task<long> GetDatabaseSizeBytesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var appDb = await ScalarAsync(db, "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size();");
        var historian = await _store.GetSummaryAsync();
        return appDb + historian.FileBytes;
    }

    /// <summary>Bytes actually holding data (excludes free pages), so VACUUM visibly reclaims them.</summary>
    internal static Task<long> GetUsedBytesAsync(AppDbContext db)
        => ScalarAsync(db, "SELECT (page_count - freelist_count) * page_size FROM pragma_page_count(), pragma_freelist_count(), pragma_page_size();");

    // These statements may return NULL -> null-safe conversion.
    private static async Task<long> ScalarAsync(AppDbContext db, string sql)
    {
        var conn = db.Database.GetDbConnection();
        var opened = conn.State != System.Data.ConnectionState.Open;
        if (opened) await conn.OpenAsync();
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            var r = await cmd.ExecuteScalarAsync();
            return r is null or DBNull ? 0 : Convert.ToInt64(r);
        }
        finally
        {
            if (opened) await conn.CloseAsync();
        }
    }
}
