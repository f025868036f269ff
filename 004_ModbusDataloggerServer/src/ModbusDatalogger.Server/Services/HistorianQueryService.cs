using ModbusDatalogger.Server.Historian;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Trend queries by tag name: the window is split into at most <c>maxPoints</c> buckets (whole
/// seconds; whole minutes from one minute up, so the one-minute roll-up serves them) and every
/// tag ever carrying the name contributes to its series.
/// </summary>
public sealed class HistorianQueryService : IHistorianQueryService
{
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;

    public HistorianQueryService(HistorianStore store, TagDirectory tags)
    {
        _store = store;
        _tags = tags;
    }

    public async Task<List<TrendSeriesDto>> GetTrendAsync(IReadOnlyList<string> tags, DateTime fromUtc, DateTime toUtc, int maxPoints)
    {
        long fromMs = HistorianDb.ToMs(fromUtc), toMs = HistorianDb.ToMs(toUtc);
        var span = Math.Max(1, toMs - fromMs + 1);
        var bucketMs = Math.Max(1000, (span + Math.Max(1, maxPoints) - 1) / Math.Max(1, maxPoints));
        var unit = bucketMs >= RollupMaintainer.MinuteMs ? RollupMaintainer.MinuteMs : 1000;
        bucketMs = (bucketMs + unit - 1) / unit * unit;

        var result = new List<TrendSeriesDto>(tags.Count);
        foreach (var name in tags)
        {
            var refs = await _tags.FindAsync(name);
            var rows = refs.Count == 0
                ? new List<BucketRow>()
                : await _store.ReadBucketsAsync(refs.Select(r => r.Id).ToList(), fromMs, toMs, bucketMs);
            result.Add(new TrendSeriesDto
            {
                Tag = name,
                Unit = refs.FirstOrDefault()?.Unit ?? "",
                BucketSeconds = (int)(bucketMs / 1000),
                Points = rows.GroupBy(r => r.BucketTs).OrderBy(g => g.Key).Select(g => new TrendPointDto
                {
                    T = HistorianDb.FromMs(g.Key),
                    Avg = g.Sum(r => r.Sum) / Math.Max(1, g.Sum(r => r.Count)),
                    Min = g.Min(r => r.Min),
                    Max = g.Max(r => r.Max),
                }).ToList(),
            });
        }
        return result;
    }
}
