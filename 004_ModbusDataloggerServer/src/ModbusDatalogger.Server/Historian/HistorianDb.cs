/*
 * Finds, opens and creates the SQLite historian file in the directory of a given database path,
 * and supplies helpers for binding nullable parameters and converting between DateTime and epoch
 * milliseconds. EnsureSchema has to run before a read-only Open on a new installation, because
 * ReadOnly mode does not create a missing file.
 */
using Microsoft.Data.Sqlite;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// The historian file (historian.db beside the configuration database): raw rows in TagHistory,
/// the one-minute roll-up in TagHistory1m, per-tag counts in TagStats and key/value HistorianMeta.
/// Timestamps are epoch milliseconds, UTC.
/// </summary>
public static class HistorianDb
{
    public const string FileName = "historian.db";

    /// <summary>
    /// The given path is made absolute and its file name is swapped for historian.db. For example,
    /// "data/config.db" run from /srv becomes /srv/data/historian.db.
    /// </summary>
    public static string PathFor(string dbPath)
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dbPath))!, FileName);

    /// <summary>An open connection; read-only unless <paramref name="write"/>.</summary>
    public static SqliteConnection Open(string path, bool write)
    {
        // The writer asks for ReadWriteCreate and readers ask for ReadOnly. DefaultTimeout sets
        // how many seconds commands on this connection may run or wait before they fail.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = write ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadOnly,
            DefaultTimeout = 30,
        }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>Creates the file and its tables when missing (WAL, incremental auto-vacuum).</summary>
    public static void EnsureSchema(string path)
    {
        // The directory is created first because ReadWriteCreate creates the file but not a
        // missing parent directory.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        using var conn = Open(path, true);
        using var cmd = conn.CreateCommand();
        // SQLite only applies auto_vacuum before any table exists, so it comes first in the batch.
        // WAL mode is stored in the file and persists. The (TagId, Ts) primary keys allow at most
        // one row per tag per millisecond in each history table.
        cmd.CommandText =
            "PRAGMA auto_vacuum = INCREMENTAL; PRAGMA journal_mode = WAL;" +
            "CREATE TABLE IF NOT EXISTS TagHistory (TagId INTEGER NOT NULL, Ts INTEGER NOT NULL, Value REAL, " +
            "Quality INTEGER NOT NULL, PRIMARY KEY (TagId, Ts)) WITHOUT ROWID;" +
            "CREATE TABLE IF NOT EXISTS TagHistory1m (TagId INTEGER NOT NULL, Ts INTEGER NOT NULL, Avg REAL, Min REAL, " +
            "Max REAL, Sum REAL, Count INTEGER NOT NULL, PRIMARY KEY (TagId, Ts)) WITHOUT ROWID;" +
            "CREATE TABLE IF NOT EXISTS TagStats (TagId INTEGER PRIMARY KEY, FirstTs INTEGER NOT NULL, " +
            "LastTs INTEGER NOT NULL, Count INTEGER NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS HistorianMeta (Key TEXT PRIMARY KEY, Value TEXT);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// C# null becomes DBNull, so the column is stored as SQL NULL.
    /// </summary>
    public static void Add(SqliteCommand cmd, string name, object? value)
        => cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);

    /// <summary>
    /// SpecifyKind relabels the value without converting it, so a Local or Unspecified time is read
    /// as if it were already UTC. Sub-millisecond ticks are truncated; for example, 1970-01-01
    /// 00:00:01.0009 gives 1000.
    /// </summary>
    public static long ToMs(DateTime t)
        => (DateTime.SpecifyKind(t, DateTimeKind.Utc).Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// The result has Kind Utc because UnixEpoch does.
    /// </summary>
    public static DateTime FromMs(long ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

    public static string QualityText(byte quality) => LiveQuality.ToText(quality);
}
