using Microsoft.Data.Sqlite;

namespace ModbusDatalogger.Server.Historian;

/// <summary>Reads, writes and maintains the per-tag quality-coded history file, including the
/// 1-minute min/max/sum/count roll-up that chart aggregations read, so hour-scale queries touch
/// minutes instead of samples. Queries are watermark-aware: only minutes the roll-up has caught up
/// to come from it, the rest is scanned raw. Timestamps are epoch milliseconds.
/// Per-call connections keep it thread-safe with no shared state.</summary>
public sealed class HistorianStore
{
    private readonly HistorianOptions _options;

    public HistorianStore(HistorianOptions options) => _options = options;

    public string Path => _options.Path;

    private SqliteConnection Open() => HistorianDb.Open(_options.Path, false);

    private static string InList(IReadOnlyCollection<int> ids)
        => ids.Count == 0 ? "NULL" : string.Join(",", ids);

    /// <summary>Raw tag-value rows in a time window, one page at a time.
    /// Newest-first by default; pass <paramref name="descending"/>: false for oldest-first.</summary>
    public async Task<List<HistoryRow>> ReadRawAsync(IReadOnlyCollection<int> tagIds, long fromMs,
        long toMs, int offset, int limit, bool descending = true, bool goodOnly = false, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TagId, Ts, Value, Quality FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts BETWEEN $f AND $t" + (goodOnly ? " AND Value IS NOT NULL" : "")
            + " ORDER BY Ts " + (descending ? "DESC" : "ASC") + ", TagId LIMIT $lim OFFSET $off";
        HistorianDb.Add(cmd, "$f", fromMs);
        HistorianDb.Add(cmd, "$t", toMs);
        HistorianDb.Add(cmd, "$lim", limit);
        HistorianDb.Add(cmd, "$off", offset);
        return await ReadRowsAsync(cmd, ct);
    }

    /// <summary>Row count for the raw window. With <paramref name="goodOnly"/>, samples whose value
    /// is null are excluded so the count matches the rows returned by the same filter.</summary>
    public async Task<long> CountRawAsync(IReadOnlyCollection<int> tagIds, long fromMs, long toMs,
        bool goodOnly = false, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts BETWEEN $f AND $t" + (goodOnly ? " AND Value IS NOT NULL" : "");
        HistorianDb.Add(cmd, "$f", fromMs);
        HistorianDb.Add(cmd, "$t", toMs);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>Full-resolution series for one tag.</summary>
    public Task<List<HistoryRow>> ReadSeriesAsync(int tagId, long fromMs, long toMs, CancellationToken ct = default)
        => ReadSeriesAsync(new[] { tagId }, fromMs, toMs, ct);

    /// <summary>Full-resolution series for several tags in one chronological pass.</summary>
    public async Task<List<HistoryRow>> ReadSeriesAsync(IReadOnlyCollection<int> tagIds, long fromMs,
        long toMs, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TagId, Ts, Value, Quality FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts BETWEEN $f AND $t ORDER BY Ts";
        HistorianDb.Add(cmd, "$f", fromMs);
        HistorianDb.Add(cmd, "$t", toMs);
        return await ReadRowsAsync(cmd, ct);
    }

    /// <summary>The latest sample of any of the given tags strictly before <paramref name="beforeMs"/>,
    /// reaching back no further than <paramref name="notOlderThanMs"/>; null when there is none.</summary>
    public async Task<HistoryRow?> ReadPriorAsync(IReadOnlyCollection<int> tagIds, long beforeMs,
        long notOlderThanMs, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TagId, Ts, Value, Quality FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts < $b AND Ts >= $o ORDER BY Ts DESC LIMIT 1";
        HistorianDb.Add(cmd, "$b", beforeMs);
        HistorianDb.Add(cmd, "$o", notOlderThanMs);
        var rows = await ReadRowsAsync(cmd, ct);
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>Time-bucketed min/max/avg per tag. For a minute-multiple bucket the span the roll-up
    /// watermark covers is read from the 1-minute roll-up; the edges outside it (and every other
    /// bucket size) are aggregated from raw samples. Partials are merged in code as min-of-mins,
    /// max-of-maxes and sum÷count.</summary>
    public async Task<List<BucketRow>> ReadBucketsAsync(IReadOnlyCollection<int> tagIds, long fromMs,
        long toMs, long bucketMs, CancellationToken ct = default)
    {
        bucketMs = Math.Max(1, bucketMs);
        if (tagIds.Count == 0 || toMs < fromMs)
        {
            return new List<BucketRow>();
        }

        await using var conn = Open();
        long rFrom = 0, rTo = 0; // half-open rolled range (ms), 0 = none
        if (bucketMs % 60000L == 0)
        {
            await using var w = conn.CreateCommand();
            w.CommandText = "SELECT Value FROM HistorianMeta WHERE Key = $k";
            HistorianDb.Add(w, "$k", "rollup.watermark");
            if (await w.ExecuteScalarAsync(ct) is string s && long.TryParse(s, out var wm))
            {
                rFrom = RollupMaintainer.FloorMinute(fromMs + 60000L - 1);
                rTo = Math.Min(RollupMaintainer.FloorMinute(toMs + 1), wm);
            }
        }

        var acc = new Dictionary<(int, long), (double min, double max, double sum, long n)>();
        if (rTo > rFrom)
        {
            await AccumRawAsync(fromMs, rFrom - 1);
            await using var rb = conn.CreateCommand();
            rb.CommandText = "SELECT TagId, (Ts / $b) * $b AS Bk, MIN(Min), MAX(Max), SUM(Sum), SUM(Count) "
                + "FROM TagHistory1m WHERE TagId IN (" + InList(tagIds) + ") AND Ts >= $f AND Ts < $t GROUP BY TagId, Bk";
            HistorianDb.Add(rb, "$b", bucketMs);
            HistorianDb.Add(rb, "$f", rFrom);
            HistorianDb.Add(rb, "$t", rTo);
            await using var rr = await rb.ExecuteReaderAsync(ct);
            while (await rr.ReadAsync(ct))
            {
                AddBucket(rr.GetInt32(0), rr.GetInt64(1), rr.GetDouble(2), rr.GetDouble(3), rr.GetDouble(4), rr.GetInt64(5));
            }
            await AccumRawAsync(rTo, toMs);
        }
        else
        {
            await AccumRawAsync(fromMs, toMs);
        }

        return acc.Select(kv => new BucketRow(kv.Key.Item1, kv.Key.Item2, kv.Value.sum / kv.Value.n,
            kv.Value.min, kv.Value.max, kv.Value.sum, kv.Value.n))
            .OrderBy(b => b.BucketTs).ThenBy(b => b.TagId).ToList();

        void AddBucket(int tag, long bk, double min, double max, double sum, long count)
        {
            if (count <= 0)
            {
                return;
            }
            var key = (tag, bk);
            acc[key] = acc.TryGetValue(key, out var a)
                ? (Math.Min(a.min, min), Math.Max(a.max, max), a.sum + sum, a.n + count)
                : (min, max, sum, count);
        }

        async Task AccumRawAsync(long f, long t)
        {
            if (t < f)
            {
                return;
            }
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT TagId, (Ts / $b) * $b AS Bk, MIN(Value), MAX(Value), SUM(Value), COUNT(Value) "
                + "FROM TagHistory WHERE TagId IN (" + InList(tagIds) + ") AND Ts BETWEEN $f AND $t AND Value IS NOT NULL GROUP BY TagId, Bk";
            HistorianDb.Add(cmd, "$b", bucketMs);
            HistorianDb.Add(cmd, "$f", f);
            HistorianDb.Add(cmd, "$t", t);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                AddBucket(r.GetInt32(0), r.GetInt64(1), r.GetDouble(2), r.GetDouble(3), r.GetDouble(4), r.GetInt64(5));
            }
        }
    }

    /// <summary>Distinct good-sample timestamps in a window, newest first, one page of them, plus the
    /// total number of distinct timestamps — paging by timestamps rather than rows makes a page a
    /// time slice.</summary>
    public async Task<(List<long> stamps, long total)> ReadTimestampsAsync(IReadOnlyCollection<int> tagIds,
        long fromMs, long toMs, int offset, int limit, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var count = conn.CreateCommand();
        count.CommandText = "SELECT COUNT(DISTINCT Ts) FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts BETWEEN $f AND $t AND Value IS NOT NULL";
        HistorianDb.Add(count, "$f", fromMs);
        HistorianDb.Add(count, "$t", toMs);
        var total = Convert.ToInt64(await count.ExecuteScalarAsync(ct));

        var stamps = new List<long>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT Ts FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts BETWEEN $f AND $t AND Value IS NOT NULL ORDER BY Ts DESC LIMIT $lim OFFSET $off";
        HistorianDb.Add(cmd, "$f", fromMs);
        HistorianDb.Add(cmd, "$t", toMs);
        HistorianDb.Add(cmd, "$lim", limit);
        HistorianDb.Add(cmd, "$off", offset);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            stamps.Add(r.GetInt64(0));
        }

        return (stamps, total);
    }

    /// <summary>Every good sample of the given tags at exactly the given timestamps — fills in all
    /// tags at a page's timestamps. Tag ids and timestamps are numeric, so the IN lists cannot carry
    /// SQL.</summary>
    public async Task<List<HistoryRow>> ReadAtAsync(IReadOnlyCollection<int> tagIds,
        IReadOnlyCollection<long> stamps, CancellationToken ct = default)
    {
        if (stamps.Count == 0)
        {
            return new List<HistoryRow>();
        }

        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TagId, Ts, Value, Quality FROM TagHistory WHERE TagId IN (" + InList(tagIds)
            + ") AND Ts IN (" + string.Join(",", stamps) + ") AND Value IS NOT NULL";
        return await ReadRowsAsync(cmd, ct);
    }

    /// <summary>Per-tag sample count and time span.</summary>
    public async Task<List<TagStat>> GetTagStatsAsync(CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TagId, FirstTs, LastTs, Count FROM TagStats WHERE Count > 0";
        var list = new List<TagStat>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new TagStat(r.GetInt32(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3)));
        }
        return list;
    }

    /// <summary>Database-wide totals: rows, tags with data, oldest/newest sample and file size.</summary>
    public async Task<HistorianSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        var sum = new HistorianSummary();
        if (!File.Exists(_options.Path))
        {
            return sum;
        }
        await using var conn = Open();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COALESCE(SUM(Count),0), COUNT(*), MIN(FirstTs), MAX(LastTs) "
                + "FROM TagStats WHERE Count > 0";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                sum.TotalRows = r.GetInt64(0);
                sum.TagsWithData = r.GetInt64(1);
                if (!r.IsDBNull(2)) sum.Oldest = HistorianDb.FromMs(r.GetInt64(2));
                if (!r.IsDBNull(3)) sum.Newest = HistorianDb.FromMs(r.GetInt64(3));
            }
        }
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT page_count * page_size, (page_count - freelist_count) * page_size "
                + "FROM pragma_page_count(), pragma_freelist_count(), pragma_page_size()";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                sum.FileBytes = r.GetInt64(0);
                sum.UsedBytes = r.GetInt64(1);
            }
        }
        return sum;
    }

    /// <summary>Oldest stored sample (ms epoch), null when the file is empty.</summary>
    public async Task<long?> OldestTsAsync(CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MIN(FirstTs) FROM TagStats WHERE Count > 0";
        var result = await cmd.ExecuteScalarAsync(ct);
        return result is null or DBNull ? null : Convert.ToInt64(result);
    }

    /// <summary>Deletes everything older than <paramref name="cutoffMs"/> per tag, one transaction
    /// each, yielding between tags. When <paramref name="beforeDelete"/> is supplied each tag's doomed
    /// rows are passed to it first in week-wide windows. Returns rows removed.</summary>
    public async Task<long> DeleteOlderThanAsync(long cutoffMs, Func<IReadOnlyList<HistoryRow>, Task>? beforeDelete = null,
        CancellationToken ct = default)
    {
        long total = 0;
        var stats = await GetTagStatsAsync(ct);
        foreach (var st in stats.Where(s => s.FirstTs < cutoffMs))
        {
            if (beforeDelete != null)
            {
                var wFrom = st.FirstTs;
                while (wFrom < cutoffMs)
                {
                    var wUpper = Math.Min(cutoffMs - 1, wFrom + 7L * 24 * 60 * 60 * 1000);
                    var rows = await ReadSeriesAsync(st.TagId, wFrom, wUpper, ct);
                    if (rows.Count > 0)
                    {
                        await beforeDelete(rows);
                    }
                    wFrom = wUpper + 1;
                }
            }
            await using var conn = HistorianDb.Open(_options.Path, true);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
            long removed;
            await using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM TagHistory WHERE TagId = $t AND Ts < $c";
                HistorianDb.Add(del, "$t", st.TagId);
                HistorianDb.Add(del, "$c", cutoffMs);
                removed = await del.ExecuteNonQueryAsync(ct);
            }
            await using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM TagHistory1m WHERE TagId = $t AND Ts < $c";
                HistorianDb.Add(del, "$t", st.TagId);
                HistorianDb.Add(del, "$c", RollupMaintainer.FloorMinute(cutoffMs));
                await del.ExecuteNonQueryAsync(ct);
            }
            await using (var upd = conn.CreateCommand())
            {
                upd.Transaction = tx;
                upd.CommandText = "UPDATE TagStats SET Count = MAX(0, Count - $n), "
                    + "FirstTs = COALESCE((SELECT MIN(Ts) FROM TagHistory WHERE TagId = $t), LastTs) "
                    + "WHERE TagId = $t";
                HistorianDb.Add(upd, "$n", removed);
                HistorianDb.Add(upd, "$t", st.TagId);
                await upd.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            total += removed;
            await Task.Yield();
        }
        if (total > 0)
        {
            await IncrementalVacuumAsync(ct);
        }
        return total;
    }

    /// <summary>Reclaims freed pages incrementally (run after every prune).</summary>
    public async Task IncrementalVacuumAsync(CancellationToken ct = default)
    {
        await using var conn = HistorianDb.Open(_options.Path, true);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA incremental_vacuum;";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Full VACUUM — rewrites the file, no timeout.</summary>
    public async Task VacuumAsync(CancellationToken ct = default)
    {
        await using var conn = HistorianDb.Open(_options.Path, true);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM;";
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Writes a consistent hot copy of the file to <paramref name="file"/> (VACUUM INTO);
    /// paths containing a single quote are rejected.</summary>
    public async Task BackupToAsync(string file, CancellationToken ct = default)
    {
        if (file.Contains('\''))
        {
            throw new ArgumentException("Invalid backup path.");
        }
        await using var conn = HistorianDb.Open(_options.Path, true);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM INTO '" + file + "'";
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Reads one metadata value.</summary>
    public async Task<string?> GetMetaAsync(string key, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM HistorianMeta WHERE Key = $k";
        HistorianDb.Add(cmd, "$k", key);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>Upserts one metadata value.</summary>
    public async Task SetMetaAsync(string key, string? value, CancellationToken ct = default)
    {
        await using var conn = HistorianDb.Open(_options.Path, true);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO HistorianMeta (Key, Value) VALUES ($k, $v) "
            + "ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
        HistorianDb.Add(cmd, "$k", key);
        HistorianDb.Add(cmd, "$v", value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<List<HistoryRow>> ReadRowsAsync(SqliteCommand cmd, CancellationToken ct)
    {
        var list = new List<HistoryRow>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new HistoryRow(r.GetInt32(0), r.GetInt64(1),
                r.IsDBNull(2) ? null : r.GetDouble(2), (byte)r.GetInt32(3)));
        }
        return list;
    }
}
