using Microsoft.Data.Sqlite;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// Maintains the one-minute rollup table the chart reads. Computing a day's
/// curve from raw rows means reading a million of them; one minute buckets
/// reduce that to 1,440 per tag. Only tags touched by new rows since the last
/// pass are recomputed, and a bucket is recomputed from the raw table in full.
/// Minutes younger than the grace period are left alone: they are still being
/// written and a premature figure would stay wrong.
///
/// The processed pass runs in its own transaction and advances the durable
/// watermark only together with the rows it covers, so a crash in the middle
/// redoes that minute and nothing else.
/// </summary>
public sealed class RollupMaintainer
{
    public const string WatermarkKey = "rollup.watermark";
    public const long MinuteMs = 60_000;
    private const long GraceMs = 5_000;

    private readonly HashSet<(int Tag, long Minute)> _dirty = new();
    private long _watermark = -1;
    private bool _catchingUp = true;

    /// <summary>Largest span recomputed in one pass while catching up.</summary>
    private const long CatchUpChunkMs = 6 * 60 * 60 * 1000;

    /// <summary>Newest minute start already folded into the rollup.</summary>
    public long Watermark => _watermark;
    public int DirtyCount => _dirty.Count;

    public static long FloorMinute(long ms) => ms - (((ms % MinuteMs) + MinuteMs) % MinuteMs);

    /// <summary>Files new raw rows for recomputation.</summary>
    public void Touch(IEnumerable<Sample> samples)
    {
        foreach (var s in samples) _dirty.Add((s.TagId, FloorMinute(s.Ts)));
    }

    /// <summary>True when a pass has anything to do.</summary>
    public bool HasWork(long nowMs)
    {
        if (_watermark < 0 || _catchingUp) return true;
        var cutoff = FloorMinute(nowMs - GraceMs);
        if (cutoff > _watermark) return true;
        foreach (var (_, m) in _dirty)
            if (m < cutoff) return true;
        return false;
    }

    /// <remarks>
    /// IO failures (a locked file, a crashed writer) propagate to the caller.
    /// </remarks>
    public void Process(SqliteConnection conn, long nowMs)
    {
        if (_watermark < 0) _watermark = LoadWatermark(conn, nowMs);
        var cutoff = FloorMinute(nowMs - GraceMs);

        if (cutoff <= _watermark && !_dirty.Any(d => d.Minute < _watermark))
        { _catchingUp = false; return; }

        using var tx = conn.BeginTransaction();
        long next;
        if (_catchingUp)
        {
            // At most one chunk per cycle, starting at the first minute that holds data.
            var from = NextDataMinute(conn, tx, _watermark, cutoff) ?? cutoff;
            next = Math.Min(from + CatchUpChunkMs, cutoff);
            if (next > from) RecomputeRange(conn, tx, from, next);
            if (next >= cutoff) _catchingUp = false;
        }
        else
        {
            next = Math.Max(_watermark, cutoff);
        }
        var due = _dirty.Where(d => d.Minute < next).ToList();

        if (due.Count > 0)
        {
            using var read = conn.CreateCommand();
            // AVG/MIN/MAX/SUM/COUNT ignore NULL.
            read.Transaction = tx;
            read.CommandText =
                "INSERT OR REPLACE INTO TagHistory1m (TagId, Ts, Avg, Min, Max, Sum, Count) " +
                "SELECT $t, $m, AVG(Value), MIN(Value), MAX(Value), SUM(Value), COUNT(Value) " +
                "FROM TagHistory WHERE TagId = $t AND Ts >= $m AND Ts < $e AND Value IS NOT NULL " +
                "HAVING COUNT(Value) > 0";
            var pt = read.Parameters.Add("$t", SqliteType.Integer);
            var pm = read.Parameters.Add("$m", SqliteType.Integer);
            var pe = read.Parameters.Add("$e", SqliteType.Integer);
            read.Prepare();
            foreach (var (tag, min) in due)
            {
                pt.Value = tag;
                pm.Value = min;
                pe.Value = min + MinuteMs;
                read.ExecuteNonQuery();
            }
        }

        if (next != _watermark) SaveWatermark(conn, tx, next);
        tx.Commit();
        foreach (var d in due) _dirty.Remove(d);
        _watermark = next;
    }

    private static long LoadWatermark(SqliteConnection conn, long nowMs)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM HistorianMeta WHERE Key = $k";
        cmd.Parameters.AddWithValue("$k", WatermarkKey);
        if (cmd.ExecuteScalar() is string s &&
            long.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return v;
        // First start with the minute index: cover what raw history already holds.
        cmd.CommandText = "SELECT MIN(FirstTs) FROM TagStats";
        cmd.Parameters.Clear();
        return cmd.ExecuteScalar() is long first ? FloorMinute(first) : FloorMinute(nowMs);
    }

    private static void SaveWatermark(SqliteConnection conn, SqliteTransaction tx, long value)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO HistorianMeta (Key, Value) VALUES ($k, $v) " +
                          "ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
        cmd.Parameters.AddWithValue("$k", WatermarkKey);
        cmd.Parameters.AddWithValue("$v", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// First minute start at or after <paramref name="from"/> that holds raw
    /// data; null when the span up to <paramref name="before"/> is silence.
    /// </summary>
    private static long? NextDataMinute(SqliteConnection conn, SqliteTransaction tx, long from, long before)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Driven by TagStats, narrowed to the tags still alive after `from`,
        // so dead tags are not probed once per chunk.
        cmd.CommandText =
            "SELECT MIN((SELECT MIN(Ts) FROM TagHistory h WHERE h.TagId = s.TagId AND h.Ts >= $f)) " +
            "FROM TagStats s WHERE s.LastTs >= $f AND s.FirstTs < $b";
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$b", before);
        return cmd.ExecuteScalar() is long ts && ts < before ? FloorMinute(ts) : null;
    }

    /// <summary>Folds the raw rows of every bucket in a range back in.</summary>
    private static void RecomputeRange(SqliteConnection conn, SqliteTransaction tx, long from, long to)
    {
        var tags = new List<int>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT TagId FROM TagStats WHERE LastTs >= $f AND FirstTs < $t";
            cmd.Parameters.AddWithValue("$f", from);
            cmd.Parameters.AddWithValue("$t", to);
            using var r = cmd.ExecuteReader();
            while (r.Read()) tags.Add(r.GetInt32(0));
        }
        using var read = conn.CreateCommand();
        read.Transaction = tx;
        read.CommandText =
            "INSERT OR REPLACE INTO TagHistory1m (TagId, Ts, Avg, Min, Max, Sum, Count) " +
            "SELECT TagId, (Ts / 60000) * 60000 AS M, AVG(Value), MIN(Value), MAX(Value), SUM(Value), COUNT(Value) " +
            "FROM TagHistory WHERE TagId = $t AND Ts >= $f AND Ts < $e AND Value IS NOT NULL " +
            "GROUP BY TagId, M";
        var pt = read.Parameters.Add("$t", SqliteType.Integer);
        read.Parameters.AddWithValue("$f", from);
        read.Parameters.AddWithValue("$e", to);
        read.Prepare();
        foreach (var tag in tags)
        {
            pt.Value = tag;
            read.ExecuteNonQuery();
        }
    }
}
