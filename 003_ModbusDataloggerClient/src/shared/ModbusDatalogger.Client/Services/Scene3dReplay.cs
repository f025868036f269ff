namespace ModbusDatalogger.Client.Services;

/// <summary>One instant of the scene's history. <see cref="T"/> is UTC.</summary>
public readonly record struct ReplayMark(DateTime T, string Priority, string Name, string Tag);

/// <summary>
/// Past-time view of the scene's bound signals and alarms: every panel that a
/// live snapshot drives (bindings <b>and</b> alarm property conditions) reads
/// its history from here while the replay scrubber is active.
///
/// All data is the minute-aggregate trend (<see cref="TrendSeries"/>) plus the
/// persisted transition log (<see cref="AlarmEvent"/>) — both server-held, so a
/// replay needs no client snapshot buffer and reaches back exactly as far as
/// retention does. Alarm state is reconstructed by folding the <i>global</i>
/// transition stream: a rule that survives the window but whose Raised event
/// has aged out still shows its (recorded) measured value and message until its
/// first in-window event tells the truth.
/// </summary>
public sealed class Scene3dReplay
{
    public DateTime FromUtc { get; }
    public DateTime ToUtc { get; }

    private readonly Dictionary<string, Series> _series;
    private readonly List<RuleTrack> _rules;
    /// <summary>Raised transitions inside the window, for the marker strip.</summary>
    public IReadOnlyList<ReplayMark> Marks { get; }

    /// <summary>Tags whose series holds at least one sample.</summary>
    public IEnumerable<string> TagsWithData => _series.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key);

    private Scene3dReplay(DateTime fromUtc, DateTime toUtc,
        Dictionary<string, Series> series, List<RuleTrack> rules, List<ReplayMark> marks)
    {
        FromUtc = fromUtc; ToUtc = toUtc;
        _series = series; _rules = rules; Marks = marks;
    }

    /// <summary>Build from a window's trend series + transition log (any DateTime
    /// kind) plus the current active list.</summary>
    public static Scene3dReplay Build(DateTime fromUtc, DateTime toUtc,
        IEnumerable<TrendSeries> series, IEnumerable<AlarmEvent> events,
        IEnumerable<ActiveAlarm>? current = null)
    {
        fromUtc = Utc(fromUtc);
        toUtc = Utc(toUtc);

        var sm = new Dictionary<string, Series>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in series)
            if (!string.IsNullOrWhiteSpace(s.Tag) && !sm.ContainsKey(s.Tag))
                sm[s.Tag] = new Series(s);

        var rules = new List<RuleTrack>();
        var marks = new List<ReplayMark>();
        var seen = new HashSet<int>();
        foreach (var g in events.GroupBy(e => e.RuleId))
        {
            var list = g.OrderBy(e => Utc(e.Timestamp)).ThenBy(e => e.Id).ToList();
            var rt = new RuleTrack(g.Key, Inferred(list[0], fromUtc));
            var s = rt.Initial;
            foreach (var e in list)
            {
                var ts = Utc(e.Timestamp);
                var next = Apply(s, e, ts);
                if (!ReferenceEquals(next, s)) rt.Steps.Add((ts.Ticks, next));
                s = next;
                if (e.Transition == "Raised" && ts >= fromUtc && ts <= toUtc)
                    marks.Add(new ReplayMark(ts, e.Priority, e.RuleName, e.Tag));
            }
            rules.Add(rt);
            seen.Add(g.Key);
        }

        // Rules still active but whose Raised aged out of the event log: present
        // from the window start with their recorded value/message.
        foreach (var a in current ?? Enumerable.Empty<ActiveAlarm>())
            if (seen.Add(a.RuleId))
                rules.Add(new RuleTrack(a.RuleId,
                    new Snap(a.State, Utc(a.RaisedAt), a.Value, a.Message, a.Priority, a.Name, a.Tag)));

        return new Scene3dReplay(fromUtc, toUtc, sm, rules, marks.OrderBy(m => m.T).ToList());
    }

    // ---- signals ----

    /// <summary>Value of an <c>@&lt;tag&gt;</c> binding at an instant; null outside
    /// the observed range (hold/gap rules at <see cref="MaxHold"/>).</summary>
    public double? ValueAt(string tag, DateTime utc) =>
        _series.TryGetValue(tag, out var s) ? s.At(Utc(utc).Ticks) : null;

    /// <summary>All bindable inputs at an instant (tags without a series are
    /// omitted).</summary>
    public Dictionary<string, double?> ValuesAt(DateTime utc)
    {
        long t = Utc(utc).Ticks;
        var o = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in _series) o[k] = v.At(t);
        return o;
    }

    // ---- alarms ----

    /// <summary>Active set as of an instant: rules whose Raised preceded it and
    /// whose return to normal had not yet been completed. A transition at the
    /// exact instant already applies.</summary>
    public List<ActiveAlarm> AlarmsAt(DateTime utc)
    {
        long t = Utc(utc).Ticks;
        var o = new List<ActiveAlarm>();
        foreach (var r in _rules)
        {
            var s = r.At(t);
            if (s == null) continue;
            o.Add(new ActiveAlarm
            {
                RuleId = r.RuleId, Name = s.Name, Tag = s.Tag, Priority = s.Priority,
                State = s.State, RaisedAt = s.RaisedAt, Value = s.Value, Message = s.Message,
            });
        }
        return o;
    }

    /// <summary>Samples of one tag over [<paramref name="fromUtc"/>,
    /// <paramref name="toUtc"/>]: bucket midpoints for analog series, step edges
    /// for discrete ones.</summary>
    public IReadOnlyList<(DateTime T, double V)> History(string tag, DateTime fromUtc, DateTime toUtc) =>
        _series.TryGetValue(tag, out var s) ? s.Range(Utc(fromUtc).Ticks, Utc(toUtc).Ticks)
                                            : Array.Empty<(DateTime, double)>();

    // ---- helpers ----

    public static DateTime Utc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };

    private static Snap? Inferred(AlarmEvent first, DateTime fromUtc)
    {
        var stamp = Min(Utc(first.Timestamp), fromUtc);
        return first.Transition switch
        {
            "Acknowledged" => new Snap("Unacked", stamp, first.Value, first.Message ?? "", first.Priority, first.RuleName, first.Tag),
            "Cleared" => new Snap("Acked", stamp, first.Value, first.Message ?? "", first.Priority, first.RuleName, first.Tag),
            _ => null, // Raised/Shelved/unknown: that event itself is the state (or we can't tell)
        };
    }

    /// <summary>Fold one transition. Returns the same instance when nothing
    /// changes, so unchanged steps are not stored.</summary>
    private static Snap? Apply(Snap? s, AlarmEvent e, DateTime ts) => e.Transition switch
    {
        "Raised" => new Snap("Unacked", ts, e.Value, e.Message ?? "", e.Priority, e.RuleName, e.Tag),
        "Acknowledged" => s is null ? null : s.State switch
        {
            "Unacked" => s with { State = "Acked" },
            "RtnUnacked" => null,
            _ => s,
        },
        "Cleared" => s is null ? null : s.State switch
        {
            "Unacked" => s with { State = "RtnUnacked" },
            "Acked" => null,
            _ => s,
        },
        "Shelved" => null,
        _ => s,
    };

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    private sealed record Snap(string State, DateTime RaisedAt, double Value, string Message, string Priority, string Name, string Tag);

    private sealed class RuleTrack
    {
        public int RuleId { get; }
        public Snap? Initial { get; }
        public List<(long Tick, Snap? Snap)> Steps { get; } = [];
        public RuleTrack(int ruleId, Snap? initial) { RuleId = ruleId; Initial = initial; }
        public Snap? At(long tick)
        {
            int lo = 0, hi = Steps.Count - 1, best = -1;
            while (lo <= hi) { int m = (lo + hi) >> 1; if (Steps[m].Tick <= tick) { best = m; lo = m + 1; } else hi = m - 1; }
            return best < 0 ? Initial : Steps[best].Snap;
        }
    }

    /// <summary>Longest "last known value" carry across a gap in a series'
    /// data (sampler downtime). Beyond this the series goes unknown until data
    /// resumes.</summary>
    public static readonly TimeSpan MaxHold = TimeSpan.FromMinutes(15);

    private sealed class Series
    {
        private readonly long[] _start;
        /// <summary>Bucket midpoints (analog interpolation anchors).</summary>
        private readonly long[] _mid;
        private readonly double[] _avg;
        private readonly double[] _lo;
        private readonly double[] _hi;
        /// <summary>Integer Min/Max throughout and a range of at most 16: a
        /// discrete word (phase code, summary/discrete bits), held as steps
        /// between samples.</summary>
        private readonly bool _discrete;
        private readonly long _gap;
        private readonly long _hold = Scene3dReplay.MaxHold.Ticks;

        public int Count => _start.Length;

        public Series(TrendSeries s)
        {
            var pts = s.Points.OrderBy(p => p.T).ToList();
            int n = pts.Count;
            _start = new long[n]; _mid = new long[n];
            _avg = new double[n]; _lo = new double[n]; _hi = new double[n];
            long bucket = TimeSpan.FromSeconds(Math.Max(1, s.BucketSeconds)).Ticks;
            for (int i = 0; i < n; i++)
            {
                _start[i] = Utc(pts[i].T).Ticks;
                _mid[i] = _start[i] + bucket / 2;
                _avg[i] = pts[i].Avg; _lo[i] = pts[i].Min; _hi[i] = pts[i].Max;
            }
            // The sampling cadence: the median gap between consecutive buckets,
            // at least one bucket. Interpolation does not bridge a gap wider than
            // 2.5x the cadence; it holds/steps instead.
            var gaps = new List<long>(Math.Max(0, n - 1));
            for (int i = 1; i < n; i++) gaps.Add(_start[i] - _start[i - 1]);
            gaps.Sort();
            long cadence = gaps.Count > 0 ? Math.Max(bucket, gaps[gaps.Count / 2]) : bucket;
            _gap = cadence * 5 / 2;
            _discrete = n > 0 && pts.All(p => IsInt(p.Min) && IsInt(p.Max))
                        && pts.Max(p => p.Max) - pts.Min(p => p.Min) <= 16;
        }

        private static bool IsInt(double v) => Math.Abs(v - Math.Round(v)) < 1e-9;

        /// <summary>Value at an instant; null before the first sample or beyond
        /// the hold window after the last (or inside a gap longer than one).</summary>
        public double? At(long tick)
        {
            int n = _start.Length;
            if (n == 0) return null;
            if (_discrete)
            {
                // Discrete words step: the last sample holds forward until the
                // hold elapses.
                int i = Last(_start, tick);
                if (i < 0 || tick - _start[i] > _hold) return null;
                return _lo[i] != _hi[i] ? (_avg[i] - _lo[i] < _hi[i] - _avg[i] ? _lo[i] : _hi[i])
                                        : _lo[i];
            }
            int j = Last(_mid, tick);
            if (j < 0) return tick < _start[0] ? null : _avg[0];
            if (j < n - 1)
            {
                long dt = _mid[j + 1] - _mid[j];
                if (dt <= _gap)
                    return _avg[j] + (_avg[j + 1] - _avg[j]) * ((double)(tick - _mid[j]) / dt);
                if (tick >= _start[j + 1]) return _avg[j + 1];
            }
            return tick - _start[j] > _hold ? null : _avg[j];
        }

        public IReadOnlyList<(DateTime, double)> Range(long from, long to)
        {
            var o = new List<(DateTime, double)>();
            if (!_discrete)
            {
                for (int i = Math.Max(0, Last(_mid, from)); i < _mid.Length && _mid[i] <= to; i++)
                    if (_mid[i] >= from) o.Add((new DateTime(_mid[i], DateTimeKind.Utc), _avg[i]));
                return o;
            }
            // Step series: an edge at each sample start, preceded by the held value.
            var prev = At(from);
            if (prev is double f) o.Add((new DateTime(from, DateTimeKind.Utc), f));
            for (int i = Math.Max(0, Last(_start, from) + 1); i < _start.Length && _start[i] <= to; i++)
            {
                var v = At(_start[i]);
                if (v is not double d) continue;
                if (prev is double p) o.Add((new DateTime(_start[i] - 1, DateTimeKind.Utc), p));
                o.Add((new DateTime(_start[i], DateTimeKind.Utc), d));
                prev = d;
            }
            if (At(to) is double e) o.Add((new DateTime(to, DateTimeKind.Utc), e));
            return o;
        }

        /// <summary>Last index with value[index] &lt;= tick, or -1.</summary>
        private static int Last(long[] a, long tick)
        {
            int lo = 0, hi = a.Length - 1, best = -1;
            while (lo <= hi) { int m = (lo + hi) >> 1; if (a[m] <= tick) { best = m; lo = m + 1; } else hi = m - 1; }
            return best;
        }
    }
}
