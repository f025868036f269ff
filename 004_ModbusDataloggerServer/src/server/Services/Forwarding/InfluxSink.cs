using System.Globalization;
using System.Text;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services.Forwarding;

/// <summary>
/// Writes batches to an InfluxDB 2.x/3 bucket using the line protocol over its
/// HTTP write API (<c>POST /api/v2/write</c>) — the same endpoint Telegraf
/// speaks, with a token.
/// </summary>
public sealed class InfluxSink(IHttpClientFactory http) : IForwardSink
{
    public async Task WriteAsync(DataForwarder f, string endpoint, string token,
        IReadOnlyList<ForwardRow> rows, CancellationToken ct)
    {
        var url = $"{endpoint.TrimEnd('/')}/api/v2/write?org={Uri.EscapeDataString(f.Org)}&bucket={Uri.EscapeDataString(f.Target)}&precision=ms";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(LineProtocol(rows), Encoding.UTF8, "text/plain"),
        };
        if (!string.IsNullOrWhiteSpace(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", token);

        var client = http.CreateClient("forwarding");
        client.Timeout = TimeSpan.FromSeconds(30);
        using var resp = await client.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new IOException($"InfluxDB {(int)resp.StatusCode}: {Trunc(body)}");
        }
    }

    /// <summary>One line per sample: a single <c>torroria</c> measurement keyed by
    /// tag. Quality is an integer field; value is a float (omitted when it is
    /// missing or not finite).</summary>
    internal static string LineProtocol(IEnumerable<ForwardRow> rows)
    {
        var sb = new StringBuilder();
        foreach (var r in rows)
        {
            sb.Append("torroria,tag=").Append(Esc(r.Tag))
              .Append(",device=").Append(Esc(r.Device));
            if (!string.IsNullOrEmpty(r.Unit))
                sb.Append(",unit=").Append(Esc(r.Unit));
            sb.Append(' ');
            if (r.Value is { } v && double.IsFinite(v))
                sb.Append("value=").Append(v.ToString("R", CultureInfo.InvariantCulture)).Append(',');
            sb.Append("quality=").Append(r.Quality).Append('i');
            sb.Append(' ').Append(r.Ts).Append('\n');
        }
        return sb.ToString();
    }

    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace(",", "\\,").Replace("=", "\\=").Replace(" ", "\\ ");

    private static string Trunc(string s) => s.Length <= 300 ? s : s[..300];
}

/// <summary>
/// Appends into a relational table (created if missing) using one
/// parameterised multi-row INSERT per batch — portable across SQL Server and
/// PostgreSQL, committed as a transaction. The key is <c>(tag, ts)</c> so a
/// re-send of the same (uncommitted) batch would be a no-op rather than a dupe.
/// </summary>
public sealed class SqlSink : IForwardSink
{
    public async Task WriteAsync(DataForwarder f, string connectionString, string token,
        IReadOnlyList<ForwardRow> rows, CancellationToken ct)
    {
        var pg = f.Kind == "PostgreSql";
        await using var conn = pg
            ? (System.Data.Common.DbConnection)new Npgsql.NpgsqlConnection(connectionString)
            : new Microsoft.Data.SqlClient.SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        var table = SafeTable(f.Target);
        await using (var create = conn.CreateCommand())
        {
            create.CommandText = pg
                ? "CREATE TABLE IF NOT EXISTS " + table + " (ts timestamptz NOT NULL, tag text NOT NULL,"
                  + " device text NOT NULL, unit text NOT NULL, value double precision NULL,"
                  + " quality smallint NOT NULL, PRIMARY KEY (tag, ts))"
                : $"IF OBJECT_ID(N'{table}', N'U') IS NULL CREATE TABLE {table} (ts datetime2(3) NOT NULL,"
                  + $" tag nvarchar(100) NOT NULL, device nvarchar(100) NOT NULL, unit nvarchar(20) NOT NULL,"
                  + $" value float NULL, quality smallint NOT NULL, CONSTRAINT PK_{table.Replace(".", "_")} PRIMARY KEY (tag, ts))";
            await create.ExecuteNonQueryAsync(ct);
        }

        await using var tx = await conn.BeginTransactionAsync(ct);
        // Chunk so a huge backlog still goes in modest statements; SQL Server
        // accepts at most 2100 parameters per statement.
        foreach (var chunk in rows.Chunk(pg ? 400 : 300))
        {
            await using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            var sb = new StringBuilder(pg
                ? "INSERT INTO " + table + " (ts, tag, device, unit, value, quality) VALUES "
                : $"INSERT INTO {table} (ts, tag, device, unit, value, quality) VALUES ");
            for (var i = 0; i < chunk.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append($"(@t{i},@g{i},@d{i},@u{i},@v{i},@q{i})");
                var r = chunk[i];
                Add(insert, $"@t{i}", DateTimeOffset.FromUnixTimeMilliseconds(r.Ts).UtcDateTime);
                Add(insert, $"@g{i}", r.Tag);
                Add(insert, $"@d{i}", r.Device);
                Add(insert, $"@u{i}", r.Unit);
                Add(insert, $"@v{i}", r.Value is { } v && double.IsFinite(v) ? v : (object)DBNull.Value);
                Add(insert, $"@q{i}", (short)r.Quality);
            }
            // Idempotent: rows already in the table are skipped (SQL Server
            // lacks ON CONFLICT, so it gets a NOT EXISTS filter instead).
            sb.Append(pg ? " ON CONFLICT (tag, ts) DO NOTHING" : "");
            insert.CommandText = pg ? sb.ToString() : WrapSqlServerIgnoreDuplicates(sb.ToString(), table);
            await insert.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    private static string WrapSqlServerIgnoreDuplicates(string insert, string table)
    {
        // Reuse the VALUES list as a derived table and insert only the rows
        // whose key is not present yet.
        var valuesPart = insert[insert.IndexOf("VALUES", StringComparison.Ordinal)..];
        return $"INSERT INTO {table} (ts, tag, device, unit, value, quality) SELECT s.ts, s.tag, s.device, s.unit, s.value, s.quality FROM ({valuesPart}) AS s(ts, tag, device, unit, value, quality) " +
               $"WHERE NOT EXISTS (SELECT 1 FROM {table} x WHERE x.tag = s.tag AND x.ts = s.ts)";
    }

    private static void Add(System.Data.Common.DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>Table names are validated (letters, digits, underscore, optional
    /// schema) — the name is the one place we can't parameterise.</summary>
    internal static bool IsSafeTable(string name)
    {
        try { SafeTable(name); return true; } catch (ArgumentException) { return false; }
    }

    internal static string SafeTable(string name)
    {
        var t = string.IsNullOrWhiteSpace(name) ? "torroria_history" : name.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(t, "^([A-Za-z_][A-Za-z0-9_]{0,62}\\.)?[A-Za-z_][A-Za-z0-9_]{0,62}$"))
            throw new ArgumentException("Table names are letters, digits and _ (optionally schema.table).");
        return t;
    }
}
