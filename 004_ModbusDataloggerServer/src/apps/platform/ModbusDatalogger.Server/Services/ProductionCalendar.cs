using System.Globalization;
using System.Text.Json;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// How a named shift's recurring break is stored inside Shift.BreaksJson.
/// </summary>
public class ShiftBreakDto
{
    /// <summary>Minutes after shift start when this break begins.</summary>
    public int OffsetMinutes { get; set; }

    public string Name { get; set; } = "Break";
    public int DurationMinutes { get; set; } = 30;
}

/// <summary>
/// One concrete occurrence of a shift pattern on the calendar.
/// </summary>
public record ShiftInstance(Shift Shift, DateTime StartUtc, DateTime EndUtc, DateOnly LocalDate);

/// <summary>
/// A window during which the line was planned not to produce (outside any shift,
/// a break, or a calendar exception).
/// </summary>
public record PlannedWindow(DateTime StartUtc, DateTime EndUtc, string Label);

/// <summary>
/// A named crew's daily work pattern and the plant calendar, and the piece that
/// turns them into time the line was planned not to run.
///
/// Availability needs a denominator: run time divided by calendar time says how
/// busy the line looked, not how well it ran while it was scheduled.
/// </summary>
public static class ProductionCalendar
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>The plant's wall clock, for working out which day a shift falls in.</summary>
    public static TimeZoneInfo PlantZone { get; set; } = TimeZoneInfo.Local;

    public static List<ShiftBreakDto> ParseBreaks(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<ShiftBreakDto>();
        try { return JsonSerializer.Deserialize<List<ShiftBreakDto>>(json, Json) ?? new List<ShiftBreakDto>(); }
        catch { return new List<ShiftBreakDto>(); }
    }

    public static string SerializeBreaks(IEnumerable<ShiftBreakDto> breaks) => JsonSerializer.Serialize(breaks, Json);

    /// <summary>"HH:mm" (what an <input type="time"> posts) or "H:mm" → minutes of day.</summary>
    public static bool TryParseTime(string? hhmm, out TimeSpan t) =>
        TimeSpan.TryParseExact(hhmm ?? "", new[] { "hh\\:mm", "h\\:mm" }, CultureInfo.InvariantCulture, out t);

    /// <summary>Length of a shift in minutes. A shift that crosses midnight is one
    /// shift, not a negative one — 22:00 to 06:00 is 480 minutes.</summary>
    public static int DurationMinutes(Shift s)
    {
        if (!TryParseTime(s.StartTime, out var start) || !TryParseTime(s.EndTime, out var end)) return 0;
        var m = (end - start).TotalMinutes;
        if (m <= 0) m += 24 * 60;
        return (int)m;
    }

    private static DateTime LocalToUtc(DateTime local)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // In a DST gap the wall clock never existed; nudge it forward rather than
        // let ConvertTimeToUtc throw, which would take the whole calendar with it.
        if (PlantZone.IsInvalidTime(local)) local = local.AddHours(1);
        return TimeZoneInfo.ConvertTimeToUtc(local, PlantZone);
    }

    public static DateOnly LocalDateOf(DateTime utc) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, PlantZone));

    /// <summary>Every occurrence of every enabled shift between two plant-local dates.</summary>
    public static List<ShiftInstance> Instances(IEnumerable<Shift> shifts, DateOnly fromDate, DateOnly toDate)
    {
        var result = new List<ShiftInstance>();
        var list = shifts.Where(s => s.Enabled).ToList();
        for (var d = fromDate; d <= toDate; d = d.AddDays(1))
        {
            foreach (var s in list)
            {
                if ((s.DaysMask & (1 << (int)d.DayOfWeek)) == 0) continue;
                if (!TryParseTime(s.StartTime, out var start)) continue;
                var minutes = DurationMinutes(s);
                if (minutes <= 0) continue;

                var startUtc = LocalToUtc(d.ToDateTime(TimeOnly.MinValue).Add(start));
                result.Add(new ShiftInstance(s, startUtc, LocalToUtc(d.ToDateTime(TimeOnly.MinValue).Add(start).AddMinutes(minutes)), d));
            }
        }
        return result.OrderBy(i => i.StartUtc).ToList();
    }

    /// <summary>Occurrences that overlap a UTC range. A night shift's finish belongs
    /// to the morning of the next date, so the search starts a day earlier than the range.</summary>
    public static List<ShiftInstance> InstancesOverlapping(IEnumerable<Shift> shifts, DateTime fromUtc, DateTime toUtc)
    {
        var from = LocalDateOf(fromUtc).AddDays(-1);
        var to = LocalDateOf(toUtc);
        return Instances(shifts, from, to)
            .Where(i => i.StartUtc < toUtc && i.EndUtc > fromUtc).ToList();
    }

    /// <summary>
    /// The plant calendar over a UTC range, as the windows during which the line was
    /// planned not to run: time outside any shift, breaks inside shifts, and calendar
    /// exceptions, clipped to the range and merged.
    /// </summary>
    public static List<PlannedWindow> PlannedWindows(IReadOnlyCollection<Shift> shifts, IEnumerable<CalendarException> exceptions, DateTime fromUtc, DateTime toUtc)
    {
        var raw = new List<PlannedWindow>();
        var instances = InstancesOverlapping(shifts, fromUtc, toUtc);

        // No enabled shift at all means no schedule, so nothing counts as "not scheduled".
        if (shifts.Any(s => s.Enabled))
        {
            var cursor = fromUtc;
            foreach (var i in instances)
            {
                if (i.StartUtc > cursor) raw.Add(new PlannedWindow(cursor, i.StartUtc, "Not scheduled"));
                if (i.EndUtc > cursor) cursor = i.EndUtc;
            }
            if (cursor < toUtc) raw.Add(new PlannedWindow(cursor, toUtc, "Not scheduled"));
        }

        foreach (var i in instances)
        {
            foreach (var b in ParseBreaks(i.Shift.BreaksJson))
            {
                if (b.DurationMinutes <= 0) continue;
                var bs = i.StartUtc.AddMinutes(b.OffsetMinutes);
                raw.Add(new PlannedWindow(bs, bs.AddMinutes(b.DurationMinutes), i.Shift.Name + ": " + b.Name));
            }
        }

        foreach (var ex in exceptions)
            raw.Add(new PlannedWindow(ex.StartUtc, ex.EndUtc, ex.Category + (string.IsNullOrEmpty(ex.Note) ? "" : ": " + ex.Note)));

        var clipped = raw
            .Select(w => w with { StartUtc = Max(w.StartUtc, fromUtc), EndUtc = Min(w.EndUtc, toUtc) })
            .Where(w => w.EndUtc > w.StartUtc)
            .OrderBy(w => w.StartUtc)
            .ToList();

        var merged = new List<PlannedWindow>();
        foreach (var w in clipped)
        {
            if (merged.Count > 0 && w.StartUtc <= merged[^1].EndUtc)
            {
                var prev = merged[^1];
                merged[^1] = prev with { EndUtc = Max(prev.EndUtc, w.EndUtc) };
            }
            else merged.Add(w);
        }
        return merged;
    }

    /// <summary>Seconds of a range covered by planned windows.</summary>
    public static double OverlapSeconds(IReadOnlyList<PlannedWindow> windows, DateTime a, DateTime b)
    {
        double sum = 0;
        foreach (var w in windows)
        {
            if (w.EndUtc <= a) continue;
            if (w.StartUtc >= b) break;
            sum += (Min(w.EndUtc, b) - Max(w.StartUtc, a)).TotalSeconds;
        }
        return Math.Max(0, sum);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
