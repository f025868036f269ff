using System.Globalization;
using System.Text.Json;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services.Escalation;

/// <summary>
/// The rules of escalation, free of I/O: which policy owns an alarm, who is on duty, and which
/// levels are due now. <see cref="Due"/> advances the incident (NextLevel, LastNotifiedAtUtc).
/// </summary>
public static class EscalationPlanner
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static int Rank(string? priority) => priority switch
    {
        "Critical" => 4, "High" => 3, "Medium" => 2, "Low" => 1, _ => 0
    };

    /// <summary>"HH:mm" (24 h) as minutes after midnight; null when not a time.</summary>
    public static int? Minutes(string? hhmm) =>
        TimeOnly.TryParseExact((hhmm ?? "").Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.Hour * 60 + t.Minute : null;

    public static List<int> Ids(string? csv) =>
        (csv ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var id) ? id : 0).Where(id => id > 0).Distinct().ToList();

    public static List<EscalationLevel> Levels(EscalationPolicy p)
    {
        try { return JsonSerializer.Deserialize<List<EscalationLevel>>(string.IsNullOrWhiteSpace(p.LevelsJson) ? "[]" : p.LevelsJson, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    public static string LevelsToJson(List<EscalationLevel> levels) => JsonSerializer.Serialize(levels, Json);

    /// <summary>The first enabled policy (by order) whose priority floor and areas match the alarm.</summary>
    public static EscalationPolicy? PolicyFor(List<EscalationPolicy> policies, string priority, string tag, string? tagPath) =>
        policies.Where(p => p.Enabled).OrderBy(p => p.SortOrder).ThenBy(p => p.Id)
            .FirstOrDefault(p => Rank(priority) >= Rank(p.MinPriority) && InAreas(p.Areas, tag, tagPath));

    // An area matches a folder of the tag's path (or the path's start); no areas = any.
    private static bool InAreas(string areas, string tag, string? tagPath)
    {
        var list = areas.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (list.Length == 0) return true;
        var path = tagPath ?? "";
        var segments = (path + "/" + tag).Split(['/', '\\', '.'], StringSplitOptions.RemoveEmptyEntries);
        return list.Any(a => segments.Contains(a, StringComparer.OrdinalIgnoreCase)
                             || (path.Length > 0 && path.StartsWith(a, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Contacts on duty at a local time. DaysMask bit0 = Monday; End before Start runs overnight.</summary>
    public static List<int> OnDuty(List<OnCallShift> shifts, DateTime local)
    {
        var m = local.Hour * 60 + local.Minute;
        var today = ((int)local.DayOfWeek + 6) % 7;
        bool Day(OnCallShift s, int d) => (s.DaysMask & (1 << d)) != 0;
        var ids = new List<int>();
        foreach (var s in shifts.Where(s => s.Enabled))
        {
            if (Minutes(s.StartTime) is not int start || Minutes(s.EndTime) is not int end) continue;
            var on = start < end ? m >= start && m < end && Day(s, today)
                : start > end ? (m >= start && Day(s, today)) || (m < end && Day(s, (today + 6) % 7))
                : Day(s, today);
            if (on) ids.AddRange(Ids(s.ContactIds).Where(id => !ids.Contains(id)));
        }
        return ids;
    }

    private static bool InQuietHours(EscalationPolicy p, DateTime local)
    {
        if (Minutes(p.QuietStart) is not int start || Minutes(p.QuietEnd) is not int end) return false;
        var m = local.Hour * 60 + local.Minute;
        return start <= end ? m >= start && m < end : m >= start || m < end;
    }

    /// <summary>
    /// The sends due now for an open incident: every level whose delay (minutes after ClockStartUtc)
    /// has passed, else a repeat of the current level every RepeatMinutes. Quiet hours hold the
    /// clock for alarms below QuietMinPriority, so the next level keeps its full delay afterwards.
    /// </summary>
    public static List<(int Level, string Kind, EscalationLevel Step)> Due(
        AlarmIncident inc, EscalationPolicy p, List<EscalationLevel> levels, DateTime nowUtc, DateTime local)
    {
        var due = new List<(int Level, string Kind, EscalationLevel Step)>();
        if (levels.Count == 0) return due;

        if (InQuietHours(p, local) && Rank(inc.Priority) < Rank(p.QuietMinPriority))
        {
            var held = inc.NextLevel > 0 ? levels[Math.Min(inc.NextLevel, levels.Count) - 1].DelayMinutes : 0;
            inc.ClockStartUtc = nowUtc.AddMinutes(-held);
            return due;
        }

        var elapsed = (nowUtc - inc.ClockStartUtc).TotalMinutes;
        while (inc.NextLevel < levels.Count && elapsed >= levels[inc.NextLevel].DelayMinutes)
        {
            due.Add((inc.NextLevel + 1, inc.NextLevel == 0 ? "Raised" : "Escalated", levels[inc.NextLevel]));
            inc.NextLevel++;
        }

        if (due.Count == 0 && p.RepeatMinutes > 0 && inc.NextLevel > 0 && inc.LastNotifiedAtUtc is DateTime last
            && (nowUtc - last).TotalMinutes >= p.RepeatMinutes)
        {
            var level = Math.Min(inc.NextLevel, levels.Count);
            due.Add((level, "Repeat", levels[level - 1]));
        }

        if (due.Count > 0) inc.LastNotifiedAtUtc = nowUtc;
        return due;
    }
}
