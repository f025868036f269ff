/*
 * Runs as a hosted background service that moves samples from a bounded in-memory channel into the
 * historian in SQLite transactions. Producers call Enqueue, which never blocks. ExecuteAsync wakes
 * when data arrives or after 500 ms, waits 20 ms more so a burst can gather, and then calls Flush.
 * Flush puts the retry list ahead of the channel contents and writes the whole batch through one
 * read-write connection that is opened lazily. If the write fails, the connection is dropped and
 * the batch goes back to the front of the retry list. The roll-up pass runs only after a flush
 * that did not fail, and Stats reads the counters under the same locks the writer uses.
 */
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// The historian's single writer. Pollers enqueue samples without waiting; as they arrive the
/// queue is written in one transaction to TagHistory (TagStats upserted alongside) and the
/// one-minute roll-up is advanced. A batch that cannot be written stays in a retry backlog and
/// goes out with the next one. Samples recovered before the start are held until the first pass.
/// </summary>
public sealed class HistorianWriter : BackgroundService, IHistorianWriter
{
    /// <summary>
    /// When the channel holds this many samples, TryWrite returns false and Enqueue reports the
    /// sample as not accepted.
    /// </summary>
    private const int QueueCapacity = 200_000;
    /// <summary>
    /// Once the retry list passes this size, the oldest samples at its front are discarded.
    /// </summary>
    private const int RetryCapacity = 1_000_000;
    private static readonly TimeSpan FlushEvery = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan GatherFor = TimeSpan.FromMilliseconds(20);

    private readonly HistorianOptions _options;
    private readonly ILogger<HistorianWriter> _logger;
    private readonly Channel<Sample> _queue = Channel.CreateBounded<Sample>(
        new BoundedChannelOptions(QueueCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// This list also serves as the lock object shared by AddRecovered, Flush and Stats.
    /// </summary>
    private readonly List<Sample> _retry = new();
    private readonly RollupMaintainer _rollup = new();
    /// <summary>
    /// Holds one (UTC minute, rows written) entry per successful write, pruned to the last 60
    /// minutes.
    /// </summary>
    private readonly Queue<(long Minute, long Rows)> _recent = new();
    /// <summary>
    /// Only Flush uses this connection. It is opened on demand and disposed after a failure, so the
    /// next attempt reconnects.
    /// </summary>
    private SqliteConnection? _conn;
    private long _total;
    /// <summary>
    /// Makes the failure warning and the "resumed" message appear once per outage rather than on
    /// every pass.
    /// </summary>
    private bool _failing;

    public HistorianWriter(HistorianOptions options, ILogger<HistorianWriter> logger)
    {
        _options = options;
        _logger = logger;
    }

    public bool Enqueue(in Sample sample) => _queue.Writer.TryWrite(sample);

    /// <summary>Samples recovered from an older store; written with the first batch.</summary>
    public void AddRecovered(List<Sample> samples)
    {
        lock (_retry) _retry.AddRange(samples);
    }

    public HistorianWriterStats Stats
    {
        get
        {
            long hour;
            lock (_recent)
            {
                // The minute index counts from DateTime's zero. Entries newer than now minus 60
                // are counted; at minute 1000, that means minutes 941 through 1000.
                var since = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute - 60;
                hour = _recent.Where(r => r.Minute > since).Sum(r => r.Rows);
            }
            int backlog;
            lock (_retry) backlog = _retry.Count;
            return new HistorianWriterStats
            {
                QueueDepth = _queue.Reader.Count,
                RetryBacklog = backlog,
                TotalRows = Interlocked.Read(ref _total),
                WrittenLastHour = hour,
            };
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A read-only open fails if the file or the TagStats table is missing. That failure is
            // only logged, and TotalRows then counts only rows written by this run.
            using var conn = HistorianDb.Open(_options.Path, false);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(SUM(Count), 0) FROM TagStats";
            Interlocked.Add(ref _total, Convert.ToInt64(cmd.ExecuteScalar()));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Historian totals could not be read from {Path}", _options.Path);
        }

        try
        {
            // Write as soon as samples arrive (a poll's burst is gathered for a moment), and at
            // least every half second for the backlog and the roll-up: queued samples are "buffered".
            while (!stoppingToken.IsCancellationRequested)
            {
                // WhenAny does not throw on cancellation. The Delay on the next line does throw
                // once stopping starts, and that exception ends the loop.
                await Task.WhenAny(_queue.Reader.WaitToReadAsync(stoppingToken).AsTask(), Task.Delay(FlushEvery, stoppingToken));
                await Task.Delay(GatherFor, stoppingToken);
                Flush();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Writes what the pollers handed over before they stopped (also when stopped before the loop ran).</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels and awaits ExecuteAsync, so this last Flush never overlaps a loop
        // pass.
        await base.StopAsync(cancellationToken);
        Flush();
        _conn?.Dispose();
        _conn = null;
    }

    private void Flush()
    {
        List<Sample> batch;
        lock (_retry)
        {
            // The list is copied and cleared under the lock, so samples that AddRecovered adds
            // during the write go into a fresh list.
            batch = new List<Sample>(_retry);
            _retry.Clear();
        }
        while (_queue.Reader.TryRead(out var s)) batch.Add(s);

        // An empty batch skips the write but still lets the roll-up advance.
        if (batch.Count > 0)
        {
            try
            {
                Write(batch);
                if (_failing) _logger.LogInformation("Historian writes resumed");
                _failing = false;
            }
            catch (Exception ex)
            {
                _conn?.Dispose();
                _conn = null;
                lock (_retry)
                {
                    // The failed batch is inserted at the front so it stays ahead of anything
                    // added while it was being written.
                    _retry.InsertRange(0, batch);
                    // For example, if the list holds 1,200,000 samples, the first 200,000 are
                    // removed.
                    if (_retry.Count > RetryCapacity) _retry.RemoveRange(0, _retry.Count - RetryCapacity);
                }
                if (!_failing) _logger.LogWarning(ex, "Historian write failed; {Count} sample(s) kept for retry", batch.Count);
                _failing = true;
                // Returning here skips the roll-up while writes are failing.
                return;
            }
        }

        try
        {
            var now = HistorianDb.ToMs(DateTime.UtcNow);
            if (_rollup.HasWork(now))
            {
                _conn ??= HistorianDb.Open(_options.Path, true);
                _rollup.Process(_conn, now);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Historian roll-up pass failed");
        }
    }

    private void Write(List<Sample> batch)
    {
        _conn ??= HistorianDb.Open(_options.Path, true);
        // The inserts and TagStats updates commit together. Any exception before Commit rolls back
        // all of them, and the caller re-queues the whole batch.
        using var tx = _conn.BeginTransaction();
        using var ins = _conn.CreateCommand();
        ins.Transaction = tx;
        // Timestamps are strictly increasing per tag; a repeat (e.g. a recovered sample) is kept once.
        ins.CommandText = "INSERT OR IGNORE INTO TagHistory (TagId, Ts, Value, Quality) VALUES ($t, $ts, $v, $q)";
        // The parameters are prepared once and their values are swapped for each sample.
        var pt = ins.Parameters.Add("$t", SqliteType.Integer);
        var pts = ins.Parameters.Add("$ts", SqliteType.Integer);
        var pv = ins.Parameters.Add("$v", SqliteType.Real);
        var pq = ins.Parameters.Add("$q", SqliteType.Integer);
        ins.Prepare();

        var written = new List<Sample>(batch.Count);
        var stats = new Dictionary<int, (long First, long Last, long Count)>();
        foreach (var s in batch)
        {
            pt.Value = s.TagId;
            pts.Value = s.Ts;
            pv.Value = s.Value.HasValue ? s.Value.Value : DBNull.Value;
            pq.Value = s.Quality;
            // A count of 0 means the (TagId, Ts) row already existed. Such a sample is left out of
            // the stats, the roll-up and the totals.
            if (ins.ExecuteNonQuery() == 0) continue;
            written.Add(s);
            // Per-tag values are folded in memory. For example, tag 5 at Ts 300, 100 and 200 gives
            // (100, 300, 3).
            stats[s.TagId] = stats.TryGetValue(s.TagId, out var st)
                ? (Math.Min(st.First, s.Ts), Math.Max(st.Last, s.Ts), st.Count + 1)
                : (s.Ts, s.Ts, 1);
        }

        using (var up = _conn.CreateCommand())
        {
            up.Transaction = tx;
            // The upsert merges with the stored row. For example, stored (50, 250, 10) plus (100,
            // 300, 3) becomes (50, 300, 13).
            up.CommandText = "INSERT INTO TagStats (TagId, FirstTs, LastTs, Count) VALUES ($t, $f, $l, $n) " +
                             "ON CONFLICT(TagId) DO UPDATE SET FirstTs = MIN(FirstTs, excluded.FirstTs), " +
                             "LastTs = MAX(LastTs, excluded.LastTs), Count = Count + excluded.Count";
            var ut = up.Parameters.Add("$t", SqliteType.Integer);
            var uf = up.Parameters.Add("$f", SqliteType.Integer);
            var ul = up.Parameters.Add("$l", SqliteType.Integer);
            var un = up.Parameters.Add("$n", SqliteType.Integer);
            up.Prepare();
            foreach (var (tag, st) in stats)
            {
                ut.Value = tag;
                uf.Value = st.First;
                ul.Value = st.Last;
                un.Value = st.Count;
                up.ExecuteNonQuery();
            }
        }
        tx.Commit();

        // This runs after Commit, so the roll-up is only told about rows that are actually stored.
        _rollup.Touch(written);
        Interlocked.Add(ref _total, written.Count);
        lock (_recent)
        {
            var minute = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
            _recent.Enqueue((minute, written.Count));
            while (_recent.Count > 0 && _recent.Peek().Minute <= minute - 60) _recent.Dequeue();
        }
    }
}
