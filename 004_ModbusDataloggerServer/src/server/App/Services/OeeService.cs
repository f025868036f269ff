using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// OEE — Overall Equipment Effectiveness for one line.  Availability from
/// CALCULATED downtime derived from the run signal; Performance from
/// ideal-rate-times-scheduled-time versus actual output; Quality from good
/// versus total output.  Then OEE = A × P × Q, and
/// TEEP = OEE × utilisation (time fraction actually scheduled to produce).
/// </summary>
public class OeeService : IOeeService
{
    /// <summary>
    /// Worst-case gap before flat run/count values drop out and are treated as
    /// a stop.  The floor for exception-driven logging; raised automatically
    /// per line from its configured log interval, or from the max-interval
    /// keepalive on on_change logging.
    /// </summary>
    private const int GapSeconds = 120;

    /// <summary>Threshold during which a nearby coding counts as the same stop.</summary>
    private static readonly TimeSpan CodingMatch = TimeSpan.FromSeconds(3);

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;

    public OeeService(IDbContextFactory<AppDbContext> dbFactory,
        IAuditLogService audit, HistorianStore store, TagDirectory tags)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _store = store;
        _tags = tags;
    }

    /// <summary>
    /// Worst-case gap before this line's run/count values drop out and are
    /// treated as a stop.  2.5× the configured log interval (a healthy tag
    /// always lands well inside that), with a floor of 120 s for the
    /// exception-driven logging this feature was built on.
    /// </summary>
    internal static double GapSecondsFor(TagRef? t)
    {
        if (t?.LogMode is LogMode.Periodic)
            return Math.Max(GapSeconds, 2.5 * t.LogIntervalMs / 1000d);
        if (t?.LogMode is LogMode.OnChange && t.LogMaxIntervalSec > 0)
            return Math.Max(GapSeconds, 2.5 * t.LogMaxIntervalSec);
        if (t?.LogMode is LogMode.OnChange)
            return 365 * 86400; // pure event-driven: flat forever is steady state
        return GapSeconds;
    }

    public async Task<OeeSettings> GetSettingsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.OeeSettings.AsNoTracking().FirstOrDefaultAsync();
        return s ?? new OeeSettings();
    }

    public async Task<OeeSettings> SaveSettingsAsync(OeeSettings settings, string userId, string userName, string ip)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.OeeSettings.FirstOrDefaultAsync();
        var isNew = s is null;
        if (s is null)
            s = new OeeSettings();
        var old = isNew ? null :
            $"line '{s.LineName}', run={s.RunningTag}, count={s.CountTag}, reject={s.RejectTag}, ideal={s.IdealRatePerMin}/min, minStop={s.MinStopSeconds}s";

        s.Enabled = settings.Enabled;
        s.LineName = settings.LineName.Trim();
        s.RunningTag = settings.RunningTag.Trim();
        s.CountTag = settings.CountTag.Trim();
        s.RejectTag = settings.RejectTag.Trim();
        s.IdealRatePerMin = Math.Max(0.01, settings.IdealRatePerMin);
        s.MinStopSeconds = Math.Max(10, settings.MinStopSeconds);
        s.UpdatedAt = DateTime.UtcNow;

        if (isNew)
            db.OeeSettings.Add(s);
        await db.SaveChangesAsync();

        await _audit.LogAsync(userId, userName, "OEE Settings Updated", "Config", "OeeSettings",
            s.Id.ToString(), old,
            $"line '{s.LineName}', run={s.RunningTag}, count={s.CountTag}, reject={s.RejectTag}, ideal={s.IdealRatePerMin}/min, minStop={s.MinStopSeconds}s",
            ip);

        return s;
    }

    /// <summary>Cap on the stops surfaced in the OEE response.</summary>
    private const int MaxStopsReturned = 200;

    /// <summary>Latest period over the last <paramref name="hours"/> hours
    /// (capped to 31 days).</summary>
    public Task<OeeStatusDto> ComputeAsync(int hours)
    {
        hours = Math.Clamp(hours, 1, 24 * 31);
        var to = DateTime.UtcNow;
        return ComputeRangeAsync(to.AddHours(-hours), to);
    }

    /// <summary>
    /// OEE over an arbitrary historical window — the stored runtime/count
    /// history is replayed end to end, so any past date range can be scored
    /// after the fact.
    /// </summary>
    public async Task<OeeStatusDto> ComputeRangeAsync(DateTime fromUtc, DateTime toUtc,
        double? idealRateOverride = null)
    {
        // Clamp a future 'to' to now so running-now detection stays sane.
        var nowUtc = DateTime.UtcNow;
        if (toUtc > nowUtc)
            toUtc = nowUtc;
        if (fromUtc >= toUtc)
            fromUtc = toUtc.AddMinutes(-1);

        var s = await GetSettingsAsync();
        var status = new OeeStatusDto
        {
            Enabled = s.Enabled,
            LineName = s.LineName,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            WindowHours = (int)Math.Round((toUtc - fromUtc).TotalHours),
            IdealRatePerMin = idealRateOverride ?? s.IdealRatePerMin,
            TargetOee = s.TargetOee
        };

        if (!s.Enabled || string.IsNullOrWhiteSpace(s.RunningTag))
        {
            status.Message = "OEE is not configured. Set the line tags in Line setup.";
            return status;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Scheduled windows from the calendar + day-limit exceptions.
        var shifts = await db.Shifts.AsNoTracking().ToListAsync();
        var exceptions = await db.CalendarExceptions.AsNoTracking()
            .Where(e => e.StartUtc < toUtc && e.EndUtc > fromUtc)
            .ToListAsync();
        var windows = ProductionCalendar.PlannedWindows(shifts, exceptions, fromUtc, toUtc);
        status.PlannedWindows = windows.Select(w => new PlannedWindowDto
        {
            StartUtc = w.StartUtc, EndUtc = w.EndUtc, Label = w.Label
        }).ToList();

        // Ideal rate: by default from the batch records (each batch's own
        // ideal rate while it ran, else the line setting).  A backfill
        // supplies one constant ideal rate for the whole historical window,
        // in which case the batch records are bypassed for the calculation.
        List<Batch> batches;
        if (idealRateOverride.HasValue)
        {
            batches = new List<Batch>();
        }
        else
        {
            batches = await db.Batches.AsNoTracking()
                .Where(b => b.StartUtc < toUtc && (b.EndUtc == null || b.EndUtc > fromUtc))
                .OrderBy(b => b.StartUtc)
                .ToListAsync();
        }
        status.CurrentBatch = batches.LastOrDefault(b => b.Status == "Running")?.BatchNumber;
        double IdealRatePerMinAt(DateTime t)
        {
            if (idealRateOverride.HasValue)
                return idealRateOverride!.Value;
            for (var i = batches.Count - 1; i >= 0; i--)
            {
                var b = batches[i];
                if (b.StartUtc <= t && (b.EndUtc == null || b.EndUtc.Value > t) && b.IdealRatePerMin > 0)
                    return b.IdealRatePerMin;
            }
            return s.IdealRatePerMin;
        }
        double IdealOutputAt(PlannedWindow w) => (w.EndUtc - w.StartUtc).TotalMinutes * IdealRatePerMinAt(w.StartUtc);

        var runCfg = await _tags.FindAsync(s.RunningTag);
        // Gap detection must tolerate this line's configured update rate.
        var gapSeconds = GapSecondsFor(
            runCfg.FirstOrDefault(r => !r.Deleted) ?? runCfg.FirstOrDefault());
        var runIds = runCfg.Select(r => r.Id).ToList();

        var raw = await _store.ReadSeriesAsync(runIds,
            HistorianDb.ToMs(fromUtc), HistorianDb.ToMs(toUtc));
        var samples = raw.Select(r =>
            new Sample(HistorianDb.FromMs(r.Ts), r.Value.GetValueOrDefault(double.NaN))).ToList();

        // Seed the state at the window start so the first interval is not
        // assumed stopped just because no sample lands on the boundary.
        var seed = await _store.ReadPriorAsync(runIds,
            HistorianDb.ToMs(fromUtc), HistorianDb.ToMs(fromUtc.AddSeconds(-gapSeconds)));
        if (seed is not null)
            samples.Insert(0, new Sample(fromUtc, seed.Value.Value.GetValueOrDefault(double.NaN)));
        status.SamplesUsed = samples.Count;

        if (samples.Count < 2)
        {
            status.Message = $"Not enough '{s.RunningTag}' samples in the window.";
            return status;
        }

        // Sample-and-hold over each inter-sample interval: run time and
        // running stops accumulate continuously; stops shorter than
        // MinStopSeconds stay folded into run time via the microstop tally.
        double runSeconds = 0;       // raw run-on-seconds (drives run/stop minutes)
        double idealOutput = 0;  // ideal units across the whole window
        var stops = new List<OeeStopDto>();
        OeeStopDto? cur = null;

        for (var i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            var next = i + 1 < samples.Count ? samples[i + 1].T : toUtc;
            var span = Math.Max(0, (next - sample.T).TotalSeconds);
            var noData = double.IsNaN(sample.V);
            // A value is only trusted for the gap threshold; beyond that the
            // rest of the span counts as unobserved.
            var observed = noData ? 0 : Math.Min(span, gapSeconds);
            var unobserved = span - observed;
            var run = !noData && sample.V >= 0.5;
            var idealRate = IdealRatePerMinAt(sample.T);
            idealOutput += span / 60.0 * idealRate;

            if (run)
                runSeconds += observed;

            if (!run || unobserved > 0)
            {
                // Credit any unobserved span to a stop too.
                var stopStart = run ? sample.T.AddSeconds(observed) : sample.T;
                var stopNoData = run || noData;
                if (cur is null)
                    cur = new OeeStopDto { StartUtc = stopStart, NoData = stopNoData };
                else if (stopNoData)
                    cur.NoData = true;
                cur.EndUtc = next;
                if (!run && unobserved > 0)
                    cur.NoData = true;
            }
            else if (cur is not null)
            {
                stops.Add(cur);
                cur = null;
            }
        }
        if (cur is not null)
        {
            // "Still stopped" only counts while the tag is actually live; a
            // stop that merely ends at the stale-out point is over.
            cur.Ongoing = cur.EndUtc >= nowUtc.AddSeconds(-5);
            stops.Add(cur);
        }
        foreach (var st in stops)
            st.Minutes = Math.Round((st.EndUtc - st.StartUtc).TotalMinutes, 2);

        // Coding is what turns calculated stops into attributed downtime.
        // Match on a start time within CodingMatch; the latest coding wins.
        var codings = await db.DowntimeCodings.AsNoTracking()
            .Where(c => c.StartUtc >= fromUtc.AddDays(-2) && c.StartUtc <= toUtc)
            .ToListAsync();
        foreach (var st in stops)
        {
            var match = codings
                .Where(c => (c.StartUtc - st.StartUtc).Duration() <= CodingMatch)
                .OrderByDescending(c => c.CodedAtUtc)
                .FirstOrDefault();
            if (match is null)
                continue;
            st.ReasonId = match.ReasonId;
            st.ReasonCode = match.ReasonCode;
            st.ReasonName = match.ReasonName;
            st.Category = match.Category;
            st.IsPlanned = match.IsPlanned;
            st.Comment = match.Comment;
            st.CodedBy = match.CodedBy;
        }

        var windowMin = (toUtc - fromUtc).TotalMinutes;
        status.WindowMinutes = Math.Round(windowMin, 1);

        // Time budget: scheduled windows and downtime coded as planned come
        // off the available time; whether downtime is planned comes from its
        // coding (IsPlanned), not from the stop's length.
        var plannedMin = windows.Sum(w => (w.EndUtc - w.StartUtc).TotalMinutes);
        double plannedDowntimeMin = 0, unplannedMin = 0, microMin = 0, noDataMin = 0;
        var idealAvailable = windows.Sum(IdealOutputAt);
        int microCount = 0;
        var reported = new List<OeeStopDto>();
        foreach (var st in stops)
        {
            var big = st.Minutes * 60 >= s.MinStopSeconds || st.NoData || st.IsPlanned;
            var plannedPart = ProductionCalendar.OverlapSeconds(windows, st.StartUtc, st.EndUtc) / 60.0;
            var outside = Math.Max(0, st.Minutes - plannedPart);
            if (!big)
            {
                if (outside > 0)
                {
                    microMin += outside;
                    microCount++;
                }
                continue;
            }
            if (outside <= 0)
                continue; // entirely inside a scheduled window — planned by definition
            reported.Add(st);
            if (st.IsPlanned)
                plannedDowntimeMin += outside; // attributed planned downtime
            else
            {
                unplannedMin += outside;
                if (st.NoData)
                    noDataMin += outside;
            }
            // Ideal output lost to this stop, at the rate ruling when it began.
            idealAvailable += outside * IdealRatePerMinAt(st.StartUtc);
        }

        var plannedMinutes = plannedMin + plannedDowntimeMin;
        status.PlannedStopMinutes = Math.Round(plannedMinutes, 1);
        status.PlannedProductionMinutes = Math.Round(Math.Max(0, windowMin - plannedMinutes), 1);
        status.UnplannedStopMinutes = Math.Round(unplannedMin, 1);
        status.OperatingMinutes = Math.Round(Math.Max(0, windowMin - plannedMinutes - unplannedMin), 1);
        status.MicroStopMinutes = Math.Round(microMin, 1);
        status.MicroStopCount = microCount;
        status.NoDataMinutes = Math.Round(noDataMin, 1);
        status.RunMinutes = Math.Round(runSeconds / 60.0, 1);
        status.StopMinutes = Math.Round(Math.Max(0, windowMin - runSeconds / 60.0), 1);
        status.RunningNow = samples[^1].V >= 0.5 && (nowUtc - samples[^1].T).TotalSeconds < gapSeconds;
        status.Stops = reported
            .OrderByDescending(x => x.StartUtc)
            .Take(MaxStopsReturned)
            .ToList();

        var operating = windowMin - plannedMinutes;
        status.Availability = operating <= 0
            ? 0
            : Math.Round(Math.Max(0, operating - unplannedMin) / operating, 4);

        // Counts are MONOTONIC totals; meter resets and rollovers are
        // handled by CounterDeltaAsync.
        var countDelta = await CounterDeltaAsync(s.CountTag, fromUtc, toUtc,
            s.CounterBits);
        var good = countDelta.Good;
        var resets = countDelta.Resets;
        long reject = 0;
        int rejectResets = 0;
        if (!string.IsNullOrWhiteSpace(s.RejectTag))
        {
            var rejectDelta = await CounterDeltaAsync(s.RejectTag, fromUtc, toUtc, s.CounterBits);
            reject = rejectDelta.Good;
            rejectResets = rejectDelta.Resets;
        }
        status.CounterResets = resets + rejectResets;
        // The output counter's meaning is configurable (a Good counter or a
        // gross/total one).  Total and Good are reported as DISTINCT values
        // so every downstream calculation can use the correct one.
        status.RejectCount = reject;
        if (string.Equals(s.CounterMode, "Good", StringComparison.OrdinalIgnoreCase))
        {
            status.GoodCount = good;
            status.TotalCount = good + reject;
        }
        else
        {
            status.TotalCount = good;
            status.GoodCount = Math.Max(0, good - reject);
        }

        status.IdealOutput = Math.Round(Math.Max(0, idealOutput - idealAvailable), 1);
        // The ideal rate shown is derived: ideal output per operating minute.
        if (status.OperatingMinutes > 0)
            status.IdealRatePerMin = Math.Round(status.IdealOutput / status.OperatingMinutes, 2);
        status.ActualRatePerMin = status.OperatingMinutes > 0
            ? Math.Round(status.TotalCount / status.OperatingMinutes, 2)
            : 0;
        status.Performance = status.IdealOutput > 0
            ? Math.Round(status.TotalCount / status.IdealOutput, 4)
            : 0;
        status.PerformanceRaw = status.Performance;
        status.RateOverrun = status.Performance > 1.05;

        // Quality is the GOOD share of total output.
        status.Quality = status.TotalCount > 0
            ? Math.Round((double)status.GoodCount / status.TotalCount, 4)
            : 1.0;

        status.Oee = Math.Round(status.Availability
            * Math.Min(1.0, status.Performance) * status.Quality, 4);
        // TEEP — utilisation takes the planned-production time as its base.
        status.Teep = windowMin > 0
            ? Math.Round(status.Oee * operating / windowMin, 4)
            : 0;
        return status;
    }

    /// <summary>
    /// Monotonic output over a window, handling meter resets.  Returns the
    /// units actually produced plus how many resets were observed.
    /// </summary>
    internal async Task<(long Good, int Resets)> CounterDeltaAsync(string tag,
        DateTime fromUtc, DateTime toUtc, int counterBits = 0)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return (0, 0);
        var ids = await _tags.IdsAsync(tag);
        if (ids.Count == 0)
            return (0, 0);
        var raw = await _store.ReadSeriesAsync(ids,
            HistorianDb.ToMs(fromUtc), HistorianDb.ToMs(toUtc));
        var samples = raw.Where(r => r.Value.HasValue).Select(r => r.Value!.Value).ToList();
        // Lead with the last sample from up to ten minutes before the window,
        // so output produced between that reading and the first in-window
        // sample is not dropped from the total.
        var prior = await _store.ReadPriorAsync(ids,
            HistorianDb.ToMs(fromUtc), HistorianDb.ToMs(fromUtc.AddMinutes(-10)));
        if (prior?.Value is double p)
            samples.Insert(0, p);
        return CounterDelta(samples, counterBits);
    }

    /// <summary>Monotonic output over a counter series, handling meter resets.</summary>
    internal static (long Good, int Resets) CounterDelta(IReadOnlyList<double> samples,
        int counterBits = 0)
    {
        if (samples.Count < 2)
            return (0, 0);
        double total = 0;
        int resets = 0;
        double previous = samples[0];
        for (var i = 1; i < samples.Count; i++)
        {
            var c = samples[i];
            if (c >= previous)
            {
                total += c - previous;
                previous = c;
                continue;
            }
            // Counter decreased.  With a known bit width and a previous value
            // near the type maximum this is a rollover: recover the wrapped
            // span from the width.
            var knownWidth = counterBits is 16 or 32;
            if (knownWidth && previous >= 0.9 * Math.Pow(2, counterBits))
            {
                total += Math.Pow(2, counterBits) - previous + c;
                previous = c;
            }
            else if (c < 0.1 * previous)
            {
                // A drop to near zero is a meter reset — credit the
                // post-restart output — unless the next sample climbs straight
                // back, in which case it was a one-off glitch and is skipped.
                double? following = i + 1 < samples.Count ? samples[i + 1] : null;
                if (following is null || !(following.Value >= 0.9 * previous))
                {
                    total += Math.Max(0, c);
                    resets++;
                    previous = c;
                }
            }
            else if (knownWidth)
            {
                total += Math.Pow(2, counterBits) - previous + c;
                previous = c;
            }
        }
        return ((long)Math.Round(total), resets);
    }

    private sealed record Sample(DateTime T, double V);
}
