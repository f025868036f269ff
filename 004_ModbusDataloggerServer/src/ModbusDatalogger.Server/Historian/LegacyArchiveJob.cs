/*
 * Exports a legacy historian table to monthly compressed CSV files and then drops it, as a hosted
 * background job. It waits for database initialization, reads the table's time range and row
 * count, and writes one file per calendar month through HistorianArchiveWriter. After each month
 * it stores a running row total and a month marker in the historian metadata, so a restart resumes
 * past finished months. The table is dropped only after its current row count is checked against
 * that running total. The static Progress object holds the state that a status panel reads.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// Exports the historian rows a v1.x data.db still carries in
/// `_v15_DataLogEntries` to plain gzip-CSV monthly files, then drops the table.
///
/// Runs once, at a spare moment after start, and only when the table exists.
/// A failure leaves the table untouched and is retried at the next start,
/// because the progress marker advances only after a month is on disk, and the
/// table is dropped only when the archived row count covers the table's count.
/// </summary>
public sealed class LegacyHistorianArchiveJob : BackgroundService
{
    /// <summary>
    /// Static, so every reader sees the state of the single job instance without resolving it from
    /// the container.
    /// </summary>
    public static LegacyArchiveProgress Progress { get; } = new();
    public const string LegacyTable = "_v15_DataLogEntries";
    /// <summary>
    /// Metadata key holding the first day of the last finished month, written in round-trip format.
    /// </summary>
    private const string ProgressKey = "legacyArchive.doneThrough";

    private readonly IServiceProvider _services;
    private readonly HistorianStore _store;
    private readonly DatabaseInitializer _init;
    private readonly ILogger<LegacyHistorianArchiveJob> _logger;

    public LegacyHistorianArchiveJob(IServiceProvider services, HistorianStore store,
        DatabaseInitializer init, ILogger<LegacyHistorianArchiveJob> logger)
    { _services = services; _store = store; _init = init; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Polls once a second until the initializer reports ready; a cancelled token ends the wait
        // by throwing out of Task.Delay.
        while (!_init.IsReady && !stoppingToken.IsCancellationRequested)
            await Task.Delay(1000, stoppingToken);
        // Wait for the station to settle before the read burst competes for the disk.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        // Cancellation from shutdown is swallowed silently; any other exception is put into
        // Progress.Error for the panel and logged, and the table stays in place.
        try { await RunAsync(stoppingToken); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Progress.Error = ex.Message;
            _logger.LogError(ex, "Archiving the v1.x historian failed; it will be retried at the next start");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var scope = _services.CreateScope();
        await using var db = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync(ct);
        var legacy = await SchemaMigrator.TableExistsAsync(db, LegacyTable);
        // When the table is gone, nothing is archived; the stored row total is shown as both total
        // and done.
        if (!legacy)
        {
            // The first pass dropped it: report what it read so the panel keeps its numbers.
            if (long.TryParse(await _store.GetMetaAsync("legacyArchive.rows", ct), out var priorRows))
            { Progress.Total = Progress.Done = priorRows; Progress.Completed = true; }
            return;
        }
        var conn = db.Database.GetDbConnection();
        // The raw ADO.NET commands below need an open connection, and the context may not have
        // opened it yet.
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
        // Archive files go in archive/legacy-history beside the database file, taken from the
        // connection's data source.
        var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(conn.DataSource))!, "archive", "legacy-history");

        var progress = await _store.GetMetaAsync(ProgressKey, ct);
        // A missing or unreadable marker gives null, so the export starts at the earliest month in
        // the table.
        DateTime? doneThrough = DateTime.TryParse(progress,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var pd) ? pd : null;

        var (minTs, maxTs, total) = await RangeAsync(conn, ct);
        Progress.Running = true;
        Progress.Total = total;
        // Done resumes from the stored total, so rows archived in an earlier run still count
        // toward verification.
        Progress.Done = long.TryParse(await _store.GetMetaAsync("legacyArchive.rows", ct), out var rows0) ? rows0 : 0;
        _logger.LogInformation("Archiving {Count} v1.x historian rows to {Dir}", total, dir);

        if (total > 0 && minTs.HasValue)
        {
            // Month by month, resuming past whatever was already archived.
            var month = new DateTime(minTs.Value.Year, minTs.Value.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            // Example: earliest row 2023-03-14 gives March 1; a marker of 2023-05-01 moves the
            // start to June 1. With the latest row on 2023-07-20, June and July are written, and
            // August 1 exceeds the maximum and ends the loop.
            if (doneThrough.HasValue && doneThrough.Value >= month)
                month = doneThrough.Value.AddMonths(1);
            while (month <= maxTs!.Value)
            {
                ct.ThrowIfCancellationRequested();
                var next = month.AddMonths(1);
                var (file, written, _) = await HistorianArchiveWriter.WriteAsync(dir,
                    $"legacy-history_{month:yyyy-MM}.csv.gz",
                    "Id,TimestampUtc,DeviceId,TagId,TagName,RawValue,ScaledValue,Unit",
                    async write =>
                    {
                        await using var cmd = conn.CreateCommand();
                        // Rows are picked by a half-open range, from the month start up to but not
                        // including the next month's start, so no row falls into two files.
                        cmd.CommandText = $"SELECT \"Id\", \"Timestamp\", \"DeviceConfigId\", \"RegisterDefinitionId\", \"TagName\", \"RawValue\", \"ScaledValue\", \"Unit\" FROM \"{LegacyTable}\" WHERE \"Timestamp\" >= $a AND \"Timestamp\" < $b ORDER BY \"Timestamp\"";
                        // Bounds are passed as invariant-culture text in year-month-day order; the
                        // text sorts in the same order as the dates.
                        AddParam(cmd, "$a", month.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        AddParam(cmd, "$b", next.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        await using var r = await cmd.ExecuteReaderAsync(ct);
                        while (await r.ReadAsync(ct))
                        {
                            // Numbers use the invariant culture, and "R" keeps doubles exact on
                            // round trip; text columns go through Csv, and nulls become empty
                            // fields.
                            await write(string.Join(',',
                                r.GetInt64(0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                r.GetString(1),
                                r.GetInt32(2).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                r.GetInt32(3).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                HistorianArchiveWriter.Csv(r.IsDBNull(4) ? "" : r.GetString(4)),
                                r.GetDouble(5).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                                r.GetDouble(6).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                                HistorianArchiveWriter.Csv(r.IsDBNull(7) ? "" : r.GetString(7))));
                        }
                    });
                // An empty month leaves no file or checksum sidecar, but its marker still
                // advances.
                if (written == 0) { File.Delete(file); File.Delete(file + ".sha256"); }
                Progress.Done += written;
                await _store.SetMetaAsync("legacyArchive.rows", Progress.Done.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
                // The row total is saved before the month marker; both are written only after the
                // month's file is finished.
                await _store.SetMetaAsync(ProgressKey, month.ToString("O", System.Globalization.CultureInfo.InvariantCulture), ct);
                month = next;
            }
        }

        // Verify the count before touching the table.
        var archivedCount = await CountAsync(conn, ct);
        // Example: 1,000 rows archived across runs against 1,000 in the table lets the drop go
        // ahead; 998 keeps the table and reports the gap.
        if (Progress.Done < archivedCount)
        {
            Progress.Error = $"Archive verification failed: {Progress.Done} rows archived but the table holds {archivedCount}. The table was kept.";
            _logger.LogError(Progress.Error);
            Progress.Running = false;
            return;
        }
        // A CommandTimeout of 0 means no timeout, so a slow drop of a large table is not cut off.
        await using (var drop = conn.CreateCommand())
        { drop.CommandText = $"DROP TABLE \"{LegacyTable}\""; drop.CommandTimeout = 0; await drop.ExecuteNonQueryAsync(ct); }
        Progress.Running = false;
        Progress.Completed = true;
        await scope.ServiceProvider.GetRequiredService<IAuditLogService>().LogAsync(
            "SYSTEM", "System", "v1.x historian archived", "System", "Archive", dir,
            null, null, null,
            $"{Progress.Done} rows exported to gzip CSV with SHA-256 manifests in {dir}; the table was removed. " +
            $"Use System → Compact to return the space to the disk.");
        await scope.ServiceProvider.GetRequiredService<IDiagnosticsService>().LogAsync(
            "Info", "Upgrade", "v1.x historian archived",
            $"{Progress.Done} rows archived to {dir}; table removed.", null);
    }

    private static async Task<(DateTime? Min, DateTime? Max, long Count)> RangeAsync(DbConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT MIN(\"Timestamp\"), MAX(\"Timestamp\"), COUNT(*) FROM \"{LegacyTable}\"";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // On an empty table MIN is NULL, so the result is no range and a count of zero.
        if (!await r.ReadAsync(ct) || r.IsDBNull(0)) return (null, null, 0);
        return (Parse(r.GetString(0)), Parse(r.GetString(1)), r.GetInt64(2));
    }

    private static async Task<long> CountAsync(DbConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM \"{LegacyTable}\"";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Timestamps without a zone are read as UTC and returned as UTC.
    /// </summary>
    private static DateTime Parse(string s) => DateTime.Parse(s,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// Named parameters keep the month bounds out of the SQL text.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object value)
    { var p = cmd.CreateParameter(); p.ParameterName = name; p.Value = value; cmd.Parameters.Add(p); }
}

/// <summary>Observable state of the v1.x historian archive, for the System panel.</summary>
public sealed class LegacyArchiveProgress
{
    /// <summary>
    /// Set while months are being written and cleared when the job stops without an exception.
    /// </summary>
    public bool Running { get; set; }
    public bool Completed { get; set; }
    public long Total { get; set; }
    public long Done { get; set; }
    /// <summary>
    /// Holds the last failure message, either an exception message or a failed count check.
    /// </summary>
    public string? Error { get; set; }
}
