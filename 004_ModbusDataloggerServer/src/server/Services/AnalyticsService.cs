/*
 * Computes summary statistics for one tag's recorded samples in a time window and packs them into
 * a single analytics DTO. The tag is resolved to register references through the tag directory,
 * and those ids are read from the historian store as one combined series with null values dropped.
 * From that series the method derives min/max/percentiles, standard deviation, first/last values
 * and rate, spacing and completeness, a histogram, optional high/low limit counts, and a thinned
 * series for charting. Any early exit returns the partially filled DTO rather than throwing.
 */
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Historian;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Computes descriptive statistics and a histogram for the recorded samples of
/// one register over a time range, entirely in memory — the same role Grafana's
/// reduce / stat panels play. Optional high/low limits add a compliance /
/// excursion view.
/// </summary>
public class AnalyticsService : IAnalyticsService
{
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;

    public AnalyticsService(HistorianStore store, TagDirectory tags)
    {
        _store = store;
        _tags = tags;
    }

    public async Task<RegisterAnalyticsDto> GetRegisterAnalyticsAsync(
        string tag, DateTime? start, DateTime? end,
        double? highLimit, double? lowLimit, int buckets)
    {
        var result = new RegisterAnalyticsDto { Tag = tag };
        // An empty tag returns a DTO carrying only the tag, with every statistic left at its
        // default.
        if (string.IsNullOrEmpty(tag)) return result;

        // A logical tag maps to one or more device registers; analytics are computed
        // over the combined series.
        var refs = await _tags.FindAsync(tag);
        if (refs.Count == 0) return result;

        // A missing start or end leaves that side of the window open: 0 for the start,
        // long.MaxValue for the end.
        long fromMs = start.HasValue ? HistorianDb.ToMs(start.Value.ToUniversalTime()) : 0;
        long toMs   = end.HasValue ? HistorianDb.ToMs(end.Value.ToUniversalTime()) : long.MaxValue;

        // The unit comes from the first resolved reference only, even when the tag spans several
        // registers.
        string unit = refs[0].Unit;
        // Samples keep the order the store returns, so First/Last and the interval deltas below
        // depend on that order.
        var samples = (await _store.ReadSeriesAsync(refs.Select(r => r.Id).ToList(), fromMs, toMs, CancellationToken.None))
            .Where(r => r.Value.HasValue)
            .Select(r => new { Timestamp = HistorianDb.FromMs(r.Ts), ScaledValue = r.Value!.Value, Unit = unit })
            .ToList();
        result.Count = samples.Count;
        // Everything past this point can index samples[0] and sortedAsc[0] because at least one
        // sample exists.
        if (samples.Count == 0) return result;

        result.Unit = samples[0].Unit ?? "";
        var values = samples.Select(s => s.ScaledValue).ToList();
        var sortedAsc = values.OrderBy(v => v).ToList();

        result.Min   = sortedAsc[0];
        result.Max   = sortedAsc[^1];
        result.Range = result.Max - result.Min;
        result.Mean  = values.Average();
        result.Median= Percentile(sortedAsc, 50);
        result.P05   = Percentile(sortedAsc, 5);
        result.P95   = Percentile(sortedAsc, 95);
        // Sample standard deviation (N-1).
        double meanLocal = result.Mean;
        // A single sample would divide by zero under the N-1 formula, so it gets 0 instead.
        result.StdDev = values.Count > 1
            ? Math.Sqrt(values.Sum(v => (v - meanLocal) * (v - meanLocal)) / (values.Count - 1))
            : 0;

        result.First    = samples[0].ScaledValue;
        result.Last     = samples[^1].ScaledValue;
        result.FirstAt  = samples[0].Timestamp;
        result.LastAt   = samples[^1].Timestamp;
        double totalMinutes = (samples[^1].Timestamp - samples[0].Timestamp).TotalMinutes;
        // Slope between the first and last samples only, e.g. 10 to 25 over 30 minutes gives 0.5
        // per minute; a zero time span gives 0.
        result.RatePerMinute = totalMinutes > 0 ? (result.Last - result.First) / totalMinutes : 0;

        // Sample-period statistics + a gap/completeness estimate. The recorded series is
        // irregular (on-change writes / logging rate), so "completeness" compares the
        // samples we actually have against how many a uniform sampling of the window at
        // the median spacing would have produced.
        if (samples.Count > 1)
        {
            var deltas = new List<double>(samples.Count - 1);
            for (int i = 1; i < samples.Count; i++)
                deltas.Add((samples[i].Timestamp - samples[i - 1].Timestamp).TotalSeconds);
            var sortedDeltas = deltas.OrderBy(d => d).ToList();
            double medianDelta = Percentile(sortedDeltas, 50);
            result.SampleIntervalSec = medianDelta;
            if (medianDelta > 0)
            {
                double spanSec = (samples[^1].Timestamp - samples[0].Timestamp).TotalSeconds;
                // The +1 counts both endpoints: a 60 s span at a 10 s median spacing expects 7
                // samples.
                result.ExpectedSamples = (long)Math.Round(spanSec / medianDelta) + 1;
                result.CompletenessPct = result.ExpectedSamples > 0
                    ? Math.Clamp(result.Count / (double)result.ExpectedSamples * 100.0, 0, 100)
                    : 100;
                // A gap is any spacing more than twice the median, e.g. a 25 s delta when the
                // median is 10 s.
                result.GapCount = deltas.Count(d => d > medianDelta * 2);
            }
        }
        else
        {
            // A single sample has no spacing to judge, so it is reported as fully complete.
            result.CompletenessPct = 100;
        }

        // Histogram across [Min, Max].
        buckets = Math.Clamp(buckets, 5, 50);
        if (result.Range <= 0)
        {
            // When all values are equal a bin width would be zero, so one bin holds every sample.
            result.Histogram.Add(new HistogramBinDto { Start = result.Min, End = result.Max, Count = result.Count });
        }
        else
        {
            double binWidth = result.Range / buckets;
            var counts = new long[buckets];
            foreach (var v in values)
            {
                // With Min 0, Max 10 and 10 buckets the width is 1, and v = 10 gives idx 10, which
                // the next line folds into the last bin.
                int idx = (int)((v - result.Min) / binWidth);
                if (idx >= buckets) idx = buckets - 1;
                // Guards against a floating-point rounding result landing just below Min.
                if (idx < 0) idx = 0;
                counts[idx]++;
            }
            for (int i = 0; i < buckets; i++)
                result.Histogram.Add(new HistogramBinDto
                {
                    Start = result.Min + i * binWidth,
                    End   = result.Min + (i + 1) * binWidth,
                    Count = counts[i]
                });
        }

        // Threshold analysis.
        var th = new ThresholdAnalysisDto { HighLimit = highLimit, LowLimit = lowLimit };
        if (highLimit.HasValue || lowLimit.HasValue)
        {
            bool prevAbove = false, prevBelow = false;
            foreach (var v in values)
            {
                bool above = highLimit.HasValue && v > highLimit.Value;
                bool below = lowLimit.HasValue && v < lowLimit.Value;
                if (above) th.CountAboveHigh++;
                if (below) th.CountBelowLow++;
                if (!above && !below) th.CountInRange++;
                // An excursion is counted only when a sample crosses into the zone, so a run of
                // five consecutive high samples adds one excursion but five to CountAboveHigh.
                if (above && !prevAbove) th.ExcursionsHigh++;
                if (below && !prevBelow) th.ExcursionsLow++;
                prevAbove = above;
                prevBelow = below;
            }
            // result.Count is at least 1 here, so the division is defined; the percentage is
            // rounded to one decimal.
            th.PctInRange = Math.Round(th.CountInRange / (double)result.Count * 100.0, 1);
        }
        result.Threshold = th;

        // Time-series downsample for the chart: target ~400 points.
        int step = Math.Max(1, samples.Count / 400);
        for (int i = 0; i < samples.Count; i += step)
            result.Series.Add(new SeriesPointDto { T = samples[i].Timestamp, V = samples[i].ScaledValue });

        return result;
    }

    /// <summary>Linear-interpolation percentile over an ascending-sorted list.</summary>
    private static double Percentile(List<double> sortedAsc, double pct)
    {
        if (sortedAsc.Count == 0) return 0;
        if (sortedAsc.Count == 1) return sortedAsc[0];
        // With 5 sorted values and pct 95, the rank is 3.8, so the result is 80% of the way from
        // index 3 to index 4.
        double rank = (pct / 100.0) * (sortedAsc.Count - 1);
        int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
        if (lo == hi) return sortedAsc[lo];
        double frac = rank - lo;
        return sortedAsc[lo] + (sortedAsc[hi] - sortedAsc[lo]) * frac;
    }
}
