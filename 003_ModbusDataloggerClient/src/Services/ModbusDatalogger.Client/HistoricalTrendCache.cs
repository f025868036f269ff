namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Holds historical data for trend widgets. Each distinct (tag, minutes) the screen asks for
/// gets fetched once per <see cref="RefreshEvery"/> and then served from the cache.
///
/// <para>
/// A <c>trend</c> widget asks <see cref="For"/> for its one series; a <c>chart</c> widget
/// fetches every tag in its pen list via <see cref="Pens"/>.
/// </para>
/// </summary>
public class HistoricalTrendCache
{
    private readonly Dictionary<(string tag, int minutes), (DateTime fetchedAt, List<(DateTime t, double v)> points)> _cache = new();
    private readonly ApiClient _api;

    public HistoricalTrendCache(ApiClient api) => _api = api;

    // A historical window does not move noticeably inside a minute, so re-fetching it on
    // every poll would only cost database reads.
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(60);

    /// <summary>Fetches every (tag, minutes) any trend-ish widget on the current screen asks for.</summary>
    /// <remarks>
    /// A widget with no explicit window (0) is painted from the live values and is not fetched.
    /// </remarks>
    public async Task RefreshAsync(IEnumerable<HmiWidget> widgets)
    {
        var keys = new HashSet<(string tag, int minutes)>();
        foreach (var w in widgets)
        {
            if (w.TrendMinutes <= 0)
            {
                continue;
            }
            if (w.Type == "trend" && !string.IsNullOrEmpty(w.Tag))
            {
                keys.Add((w.Tag, w.TrendMinutes));
            }
            else if (w.Type == "chart")
            {
                foreach (var tag in Pens(w))
                {
                    keys.Add((tag, w.TrendMinutes));
                }
            }
        }

        foreach (var key in keys)
        {
            if (_cache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.fetchedAt < RefreshEvery)
            {
                continue;
            }
            try
            {
                var series = (await _api.GetTrendAsync(new[] { key.tag }, key.minutes, 240)).Data;
                var points = series?.FirstOrDefault()?.Points;
                _cache[key] = (DateTime.UtcNow,
                    points?.Select(p => (p.T.ToLocalTime(), p.Avg)).ToList() ?? new());
            }
            catch
            {
                _cache[key] = (DateTime.UtcNow, cached.points ?? new());
            }
        }
    }

    /// <summary>
    /// Historical values for a trend widget with a window, or null while they have not been
    /// fetched yet. Any other widget gets the live values unchanged.
    /// </summary>
    public List<double>? For(HmiWidget w, List<double>? live)
    {
        if (w.Type != "trend" || w.TrendMinutes <= 0) return live;
        return _cache.TryGetValue((w.Tag, w.TrendMinutes), out var v) ? v.points.Select(p => p.v).ToList() : null;
    }

    /// <summary>
    /// Raw cached series, or null while still loading/not asked for.
    /// </summary>
    public IReadOnlyList<(DateTime t, double v)>? Series(string tag, int minutes) =>
        _cache.TryGetValue((tag, minutes), out var v) ? v.points : null;

    /// <summary>The distinct non-empty tags in a widget's comma-separated Pens, else its own tag.</summary>
    public static IEnumerable<string> Pens(HmiWidget w)
    {
        var tags = w.Pens.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tags.Length == 0 ? (string.IsNullOrEmpty(w.Tag) ? [] : [w.Tag]) : tags;
    }
}
