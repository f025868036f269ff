using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Latest value, quality, timestamp and short-term history for every tag, fed by the live push.
/// Shared by every widget so two gauges on the same tag cannot disagree.
/// </summary>
public sealed class HmiLiveData
{
    /// <summary>Current numeric value, keyed by tag name.</summary>
    public Dictionary<string, double> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Qualities { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> Times { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Client variables set by screen actions and scripts; kept apart from <see cref="Values"/>.</summary>
    public Dictionary<string, object?> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Samples for trend widgets and sparklines, trimmed on every append.</summary>
    public Dictionary<string, List<(DateTime T, double V)>> History { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long a sample is kept in <see cref="History"/>.</summary>
    public TimeSpan HistoryWindow { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Most severe active alarm state per tag, for the indicator a widget uses.</summary>
    public Dictionary<string, TagAlarm> TagAlarms { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every active alarm, for the alarm-summary widget.</summary>
    public List<ActiveAlarm> Alarms { get; set; } = [];

    /// <summary>Reading for <paramref name="tag"/>, or <c>null</c> when the tag has no value yet.</summary>
    public double? Value(string tag) => string.IsNullOrEmpty(tag) || !Values.TryGetValue(tag, out var v) ? null : v;

    /// <summary>The recorded quality of <paramref name="tag"/>, or <c>Good</c> when none is recorded.</summary>
    public string Quality(string tag) => string.IsNullOrEmpty(tag) || !Qualities.TryGetValue(tag, out var q) ? "Good" : q;

    /// <summary>The sampled values of <paramref name="tag"/>, oldest first, or <c>null</c> when it has no history.</summary>
    public List<double>? HistoryValues(string tag)
        => string.IsNullOrEmpty(tag) || !History.TryGetValue(tag, out var list) ? null : list.Select(x => x.V).ToList();

    /// <summary>Apply a batch of pushed values.</summary>
    public void Apply(IEnumerable<LiveDataPoint> points)
    {
        var now = DateTime.Now;
        foreach (var p in points)
        {
            Values[p.TagName] = p.Value;
            Qualities[p.TagName] = p.Quality;
            Times[p.TagName] = p.Timestamp;
            AppendHistory(p.TagName, p.Value, now);
        }
    }

    /// <summary>Sample history from the current values, so trends keep moving between pushes.</summary>
    public void SampleHistory()
    {
        var now = DateTime.Now;
        foreach (var (tag, v) in Values) AppendHistory(tag, v, now, minGapMs: 900);
    }

    private void AppendHistory(string tag, double v, DateTime now, int minGapMs = 400)
    {
        if (!History.TryGetValue(tag, out var list)) History[tag] = list = [];

        if (list.Count > 0 && (now - list[^1].T).TotalMilliseconds < minGapMs) return;

        list.Add((now, v));
        var cutoff = now - HistoryWindow;
        var i = 0;
        while (i < list.Count && list[i].T < cutoff) i++;
        if (i > 0) list.RemoveRange(0, i);
    }

    public void SetAlarms(List<ActiveAlarm> alarms)
    {
        Alarms = alarms;
        TagAlarms = AlarmIndication.ByTag(alarms);
    }
}

/// <summary>
/// What an expression sees of the running screen: live tags, qualities, client variables and the
/// screen's parameters.
/// </summary>
public sealed class HmiScope(HmiLiveData data, IReadOnlyDictionary<string, string>? parameters = null) : IExprScope
{
    public bool TryTag(string name, out double value) => data.Values.TryGetValue(name, out value);

    /// <summary>A tag with a value but no quality report counts as good; an unknown tag has none.</summary>
    public string? Quality(string name) => data.Qualities.TryGetValue(name, out var q) ? q : data.Values.ContainsKey(name) ? "Good" : null;

    public string? Param(string name) => parameters is not null && parameters.TryGetValue(name, out var v) ? v : null;

    public object? Var(string name) => data.Vars.TryGetValue(name, out var v) ? v : null;

    public DateTime Now => DateTime.Now;
}

/// <summary>An event raised by a widget in a running screen.</summary>
public sealed record HmiWidgetEvent(HmiWidget Source, BoundWidget Bound, ModbusDatalogger.Client.Services.HmiScreen Owner, IReadOnlyDictionary<string, string>? Params, Microsoft.AspNetCore.Components.Web.MouseEventArgs Mouse);

/// <summary>One widget, with its live value reduced to what the markup needs to draw it.</summary>
public readonly record struct BoundWidget(HmiWidget W, double? Value, string Text, bool Visible, bool Blink, string Tooltip, string Quality);
