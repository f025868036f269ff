using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Forwarding;

namespace ModbusDatalogger.Server.Workers;

/// <summary>
/// Historian forwarding: every enabled forwarder, once per its interval, sends the history
/// rows newer than its watermark (its tags, at most a batch) to its destination and moves
/// the watermark on. A failed send keeps the watermark, so the rows go out on the next pass.
/// </summary>
public sealed class DataForwardingWorker : BackgroundService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;
    private readonly ISecretProtector _secrets;
    private readonly IHttpClientFactory _http;
    private readonly IFeatureGate _features;
    private readonly ILogger<DataForwardingWorker> _logger;
    private readonly Dictionary<int, DateTime> _due = new();
    private readonly SemaphoreSlim _run = new(1, 1);

    public DataForwardingWorker(IDbContextFactory<AppDbContext> dbFactory, HistorianStore store, TagDirectory tags,
        ISecretProtector secrets, IHttpClientFactory http, IFeatureGate features, ILogger<DataForwardingWorker> logger)
    {
        _dbFactory = dbFactory; _store = store; _tags = tags; _secrets = secrets; _http = http; _features = features; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    if (!await _features.IsEnabledAsync(Feature.Interop)) continue;
                    await using var db = await _dbFactory.CreateDbContextAsync(ct);
                    foreach (var f in await db.DataForwarders.Where(x => x.Enabled).ToListAsync(ct))
                    {
                        if (_due.TryGetValue(f.Id, out var due) && DateTime.UtcNow < due) continue;
                        _due[f.Id] = DateTime.UtcNow.AddSeconds(Math.Max(5, f.IntervalSec));
                        var (ok, message) = await RunAsync(db, f, ct);
                        if (!ok) _logger.LogWarning("Forwarder {Name}: {Message}", f.Name, message);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Forwarding pass failed"); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>One batch of <paramref name="f"/>, now; updates <paramref name="f"/> in place and saves it.</summary>
    public async Task<(bool ok, string message)> RunAsync(AppDbContext db, DataForwarder f, CancellationToken ct)
    {
        await _run.WaitAsync(ct);
        try
        {
            IForwardSink sink = f.Kind switch
            {
                "InfluxDb" => new InfluxSink(_http),
                "PostgreSql" or "SqlServer" => new SqlSink(),
                _ => throw new InvalidOperationException($"Unknown destination kind '{f.Kind}'.")
            };
            var tags = await SelectTagsAsync(f.TagFilter);
            var rows = tags.Count == 0 ? [] : await _store.ReadRawAsync(tags.Keys, f.WatermarkMs + 1,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0, Math.Max(1, f.BatchSize), descending: false, ct: ct);
            // A full batch may end inside one timestamp: leave that timestamp for the next pass.
            if (rows.Count >= f.BatchSize && rows[0].Ts != rows[^1].Ts)
                rows = rows.Where(r => r.Ts != rows[^1].Ts).ToList();
            if (rows.Count == 0)
            {
                f.LastError = "";
                await db.SaveChangesAsync(ct);
                return (true, "nothing new to send");
            }
            var batch = rows.Select(r =>
            {
                var t = tags[r.TagId];
                return new ForwardRow(r.Ts, t.Name, t.DeviceName, t.Unit ?? "", r.Value, r.Quality);
            }).ToList();
            await sink.WriteAsync(f, _secrets.Unprotect(f.Endpoint), _secrets.Unprotect(f.Token), batch, ct);
            f.WatermarkMs = rows[^1].Ts;
            f.LastSentUtc = DateTime.UtcNow;
            f.SentCount += batch.Count;
            f.LastError = "";
            await db.SaveChangesAsync(ct);
            return (true, $"{batch.Count} row(s) sent");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            f.LastError = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
            await db.SaveChangesAsync(CancellationToken.None);
            return (false, ex.Message);
        }
        finally { _run.Release(); }
    }

    /// <summary>The filter is a comma-separated list of tag-name prefixes or device names; empty means every tag.</summary>
    private async Task<Dictionary<int, TagRef>> SelectTagsAsync(string? filter)
    {
        var parts = (filter ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (await _tags.AllAsync()).Values
            .Where(t => parts.Length == 0 || parts.Any(p => t.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                                                            || t.DeviceName.Equals(p, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(t => t.Id);
    }
}
