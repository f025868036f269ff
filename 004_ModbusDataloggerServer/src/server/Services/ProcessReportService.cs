using System.Globalization;
using ModbusDatalogger.Server.Demos;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Builds shift / 12-hour process reports over the historian.
///
/// Numbers come from the 15-minute rollups read through <see cref="HistorianStore.ReadBucketsAsync"/>.
/// The window-wide figures are computed over the WHOLE interval from those rollups, independently
/// of the hourly grid.  The hourly grid exists for the hour-by-hour chart, which merges each local
/// hour's buckets.  Reports are NOT stored anywhere: each request re-reads history and builds the
/// document.
///
/// The hourly buckets follow the PLANT calendar: each bucket is keyed by the start of the plant
/// hour it falls in, and the grid starts at the plant hour containing FROM.
/// </summary>
public class ProcessReportService : IProcessReportService
{
    /// <summary>
    /// Everything defined in this release — a thin alias over
    /// <see cref="WaterTreatmentReports.All"/>.
    /// </summary>
    public static IReadOnlyList<ProcessReportDefinition> Definitions { get; } = WaterTreatmentReports.All();

    /// <summary>Longest window a report can cover, so a pasted/edited URL cannot trigger a runaway query.</summary>
    public const int MaxDays = 31;

    private const long HourMs = 3_600_000;
    private const long QuarterMs = 900_000;

    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;
    private readonly IAlarmService _alarms;

    /// <summary>
    /// Start of the plant hour containing a UTC instant, as absolute unix-ms.  The timestamp is
    /// shifted by the plant zone's offset at that UTC instant, floored to the hour, and shifted back.
    /// </summary>
    private static long LocalHourStart(long utcMs)
    {
        var offset = (long)ProductionCalendar.PlantZone.GetUtcOffset(HistorianDb.FromMs(utcMs)).TotalMilliseconds;
        var localMs = utcMs + offset;
        return localMs / HourMs * HourMs - offset;          // floor: C# `/` truncates toward zero
    }

    public ProcessReportService(HistorianStore store, TagDirectory tags, IAlarmService alarms)
    {
        _store = store;
        _tags = tags;
        _alarms = alarms;
    }

    /// <inheritdoc />
    public async Task<List<ProcessReportInfoDto>> ListAsync()
    {
        // One directory read per request: which required tags exist right now, by name.
        var byId = await _tags.AllAsync();
        var names = byId.Values.Where(t => !t.Deleted).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return Definitions.Select(d =>
        {
            var missing = d.Tags().Where(t => !names.Contains(t)).ToList();
            return new ProcessReportInfoDto
            {
                Key = d.Key,
                Title = d.Title,
                Description = d.Description,
                Category = d.Category,
                Available = missing.Count == 0,
                Hint = missing.Count == 0
                    ? null
                    : $"Needs the water treatment demo tags ({missing.Count} missing). Load it from Engineering → Simulator.",
            };
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<ProcessReportDto?> BuildAsync(
        string key, DateTime fromUtc, DateTime toUtc, string? generatedBy, CancellationToken ct = default)
    {
        var def = Definitions.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
        if (def == null) return null;

        if (toUtc < fromUtc) (fromUtc, toUtc) = (toUtc, fromUtc);       // tolerate a bad URL
        if (toUtc - fromUtc > TimeSpan.FromDays(MaxDays)) fromUtc = toUtc.AddDays(-MaxDays);

        var report = new ProcessReportDto
        {
            Key = def.Key, Title = def.Title, Description = def.Description,
            From = fromUtc, To = toUtc, GeneratedAt = DateTime.UtcNow, GeneratedBy = generatedBy,
        };

        long fromMs = HistorianDb.ToMs(fromUtc), toMs = HistorianDb.ToMs(toUtc);

        // Tag name -> TagDirectory ids.  Several tags can share a name under different devices;
        // they are merged onto the one name.
        var dir = await _tags.AllAsync();
        var idsByName = dir.Values.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(t => t.Id).ToList(), StringComparer.OrdinalIgnoreCase);
        List<int> Ids(string tag) => idsByName.TryGetValue(tag, out var l) ? l : [];

        var tags = def.Tags().ToList();
        var ids = tags.SelectMany(Ids).Distinct().ToList();
        var nameOf = dir.Values.ToDictionary(t => t.Id, t => t.Name);

        // ---- The whole window, from the 15-minute rollups ------------------------------------
        // One query, with a bucket span covering the whole requested interval, serves every
        // ordinary rule row.
        var window = new Dictionary<string, Agg>(StringComparer.OrdinalIgnoreCase);
        if (ids.Count > 0)
        {
            foreach (var b in await _store.ReadBucketsAsync(ids, fromMs, toMs, toMs - fromMs + 1, ct))
                if (nameOf.TryGetValue(b.TagId, out var n))
                    window[n] = window.TryGetValue(n, out var a) ? a.Merge(b) : Agg.From(b);
        }
        // Sections → rows; ratios resolve below once their operands are known.
        var rowsById = new Dictionary<string, (ProcessReportRowDef Def, ProcessReportRowDto Dto)>(StringComparer.OrdinalIgnoreCase);

        foreach (var sect in def.Sections)
        {
            var sec = new ProcessReportSectionDto { Title = sect.Title };
            foreach (var r in sect.Rows)
            {
                var dto = new ProcessReportRowDto { Label = r.Label, Tag = r.Tag, Stat = r.Stat, Unit = r.Unit, Spec = r.Spec };

                if (r.Stat != "ratio")
                {
                    window.TryGetValue(r.Tag, out var a);               // null → no tag or no samples in window
                    dto.Samples = a?.Count ?? 0;
                    dto.Value = a is not { Count: > 0 } ? null : r.Stat switch
                    {
                        "min" => a.Min,
                        "max" => a.Max,
                        "delta" => Math.Max(0, a.Max - a.Min),
                        "inrange" => await InRangeAsync(Ids(r.Tag), fromMs, toMs, r.Lo, r.Hi, ct),
                        _ => a.Sum / a.Count,                           // avg
                    };
                }
                sec.Rows.Add(dto);
                if (!string.IsNullOrEmpty(r.Id)) rowsById[r.Id] = (r, dto);
            }
            report.Sections.Add(sec);
        }

        // A ratio needs both operands and a positive denominator; otherwise it has no value.
        foreach (var (r, dt) in rowsById.Values.Where(x => x.Def.Stat == "ratio"))
        {
            var num = rowsById.TryGetValue(r.Num, out var n) ? n.Dto.Value : null;
            var den = rowsById.TryGetValue(r.Den, out var d) ? d.Dto.Value : null;
            dt.Value = num.HasValue && den is > 0 ? num.Value / den.Value : null;
        }
        foreach (var (r, dt) in rowsById.Values)
        {
            dt.Text = Format(dt.Value, r.Decimals);
            dt.Status = Judge(r, dt.Value);
        }
        // The readings are final now; format the rows without an id too.
        foreach (var (sect, sec) in def.Sections.Zip(report.Sections))
            foreach (var (r, dt) in sect.Rows.Zip(sec.Rows).Where(x => string.IsNullOrEmpty(x.First.Id)))
            {
                dt.Text = Format(dt.Value, r.Decimals);
                dt.Status = Judge(r, dt.Value);
            }

        foreach (var k in def.Kpis)
            if (rowsById.TryGetValue(k.Row, out var row))
                report.Kpis.Add(new ProcessReportKpiDto { Label = k.Label, Text = row.Dto.Text, Unit = row.Dto.Unit, Status = row.Dto.Status });

        // ---- Hourly buckets ------------------------------------------------------------------
        report.HourlyColumns = def.Hourly.Select(c => new ProcessReportColumnDto { Label = c.Label, Unit = c.Unit, Decimals = c.Decimals }).ToList();
        if (def.Hourly.Count > 0)
        {
            var hourIds = def.Hourly.SelectMany(c => Ids(c.Tag)).Distinct().ToList();
            // 15-minute rollups merged up to local hours.
            var buckets = new Dictionary<(string Tag, long Hour), Agg>();
            if (hourIds.Count > 0)
            {
                foreach (var b in await _store.ReadBucketsAsync(hourIds, fromMs, toMs, QuarterMs, ct))
                    if (nameOf.TryGetValue(b.TagId, out var n))
                    {
                        var k = (n.ToUpperInvariant(), LocalHourStart(b.BucketTs));
                        buckets[k] = buckets.TryGetValue(k, out var a) ? a.Merge(b) : Agg.From(b);
                    }
            }

            for (long h = LocalHourStart(fromMs); h <= toMs; h = LocalHourStart(h + HourMs + QuarterMs))
            {
                var row = new ProcessReportHourDto { Start = HistorianDb.FromMs(h) };
                foreach (var c in def.Hourly)
                {
                    buckets.TryGetValue((c.Tag.ToUpperInvariant(), h), out var a);
                    row.Values.Add(a is not { Count: > 0 } ? null : c.Stat switch
                    {
                        "min" => a.Min, "max" => a.Max, "delta" => Math.Max(0, a.Max - a.Min),
                        _ => a.Sum / a.Count,
                    });
                }
                // Drop hours with no data at all.
                if (row.Values.Any(v => v.HasValue)) report.Hours.Add(row);
            }
        }

        // ---- Alarm summary -------------------------------------------------------------------
        // Counted from "Raised" alarm history events in the window, limited to the tags of the
        // report's alarm device.
        if (!string.IsNullOrEmpty(def.AlarmDevice))
        {
            report.HasAlarmSection = true;
            var deviceTags = dir.Values.Where(t => string.Equals(t.DeviceName, def.AlarmDevice, StringComparison.OrdinalIgnoreCase))
                                       .Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var events = (await _alarms.GetHistoryAsync(new AlarmFilterDto
            {
                StartDate = fromUtc, EndDate = toUtc, Transition = "Raised", Page = 1, PageSize = 5000,
            })).Items.Where(e => deviceTags.Contains(e.Tag)).OrderBy(e => e.Timestamp).ToList();

            report.AlarmsRaised = events.Count;
            foreach (var p in new[] { "Critical", "High", "Medium", "Low" })
                report.AlarmsByPriority[p] = events.Count(e => e.Priority == p);
            report.TopAlarms = events.GroupBy(e => e.RuleName).Select(g => new KpiCountDto { Name = g.Key, Count = g.Count() })
                                     .OrderByDescending(x => x.Count).ThenBy(x => x.Name).Take(8).ToList();
            report.AlarmEvents = events.TakeLast(60).ToList();
        }

        // ---- Quality notes -------------------------------------------------------------------
        var missing = tags.Where(t => !window.TryGetValue(t, out var a) || a.Count == 0).ToList();
        if (missing.Count > 0)
            report.Notes.Add($"No history in this period for {missing.Count} tag(s): {string.Join(", ", missing.Take(12))}{(missing.Count > 12 ? " …" : "")}.");
        if (report.Hours.Count == 0)
            report.Notes.Add("The historian has no samples in this period yet.");

        return report;
    }

    // ------------------------------------------------------------------------------------------

    /// <summary>Merges 15-minute rollups into one statistic: min/max exact, sum and sample count added up.</summary>
    private sealed class Agg
    {
        public double Min, Max, Sum;
        public long Count;

        public static Agg From(BucketRow b) => new() { Min = b.Min, Max = b.Max, Sum = b.Sum, Count = b.Count };

        public Agg Merge(BucketRow b)
        {
            if (b.Count == 0) return this;
            if (Count == 0) { Min = b.Min; Max = b.Max; }
            else { Min = Math.Min(Min, b.Min); Max = Math.Max(Max, b.Max); }
            Sum += b.Sum;
            Count += b.Count;
            return this;
        }
    }

    private async Task<double?> InRangeAsync(List<int> ids, long fromMs, long toMs,
                                             double? lo, double? hi, CancellationToken ct)
    {
        if (ids.Count == 0) return null;
        var series = await _store.ReadSeriesAsync(ids, fromMs, toMs, ct);
        long total = 0, ok = 0;
        foreach (var s in series)
        {
            if (!s.Value.HasValue) continue;
            var v = s.Value.Value;
            total++;
            if (lo is { } a && !(v >= a)) continue;
            if (hi is { } b && !(v <= b)) continue;
            ok++;
        }
        return total == 0 ? null : 100.0 * ok / total;
    }

    /// <summary>Ok / warn / bad; <c>none</c> when the row has no limit or no value.</summary>
    public static string Judge(ProcessReportRowDef r, double? v)
    {
        if (v is null) return "none";
        var x = v.Value;
        switch (r.Stat)
        {
            case "inrange":
            {
                // Higher is better.  Amber within 5 points below the target, red below that.
                var target = r.TargetPct ?? 95;
                if (x >= target) return "ok";
                return x >= target - 5 ? "warn" : "bad";
            }
            case "delta":
            case "ratio":
                return "none";      // deltas and ratios are not judged
        }
        if (r.Lo == null && r.Hi == null) return "none";
        if ((r.Lo is { } lo && x < lo) || (r.Hi is { } hi && x > hi)) return "bad";
        return "ok";
    }

    /// <summary>Format for display; 'N/A' when there is no finite value.</summary>
    public static string Format(double? v, int decimals) =>
        v is not { } x || !double.IsFinite(x) ? "N/A" : x.ToString("N" + Math.Clamp(decimals, 0, 6), CultureInfo.InvariantCulture);
}
