namespace ModbusDatalogger.Client.Services;

/// <summary>
/// The alarm state shown for one tag. Priority is the worst cumulated priority
/// across the tag's alarms, so a mass-alert tag shows its true importance
/// (Critical/High/...) rather than a generic colour.
/// </summary>
public readonly record struct TagAlarm(string? Priority, string? State);

public static class AlarmIndication
{
    /// <summary>
    /// Symbol types that follow the ISA-101 "Tag_Suffix" convention, so a single
    /// equipment-prefix fallback match is safe. Inline IO that carries many
    /// unrelated tags (analog input/output, trend, gauge, reservoir, ...) must
    /// never pick up another tag's alarm, hence the whitelist.
    /// </summary>
    private static readonly HashSet<string> SymbolTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "pump", "motor", "fan", "mixer", "compressor", "conveyor",
        "valve", "gatevalve", "motorvalve", "controlvalve",
        "vessel", "silo", "tank", "heatexchanger", "instrument"
    };

    /// <summary>Group the flat alarm list by tag, keeping the most severe state per tag.</summary>
    public static Dictionary<string, TagAlarm> ByTag(IEnumerable<ActiveAlarm> alarms)
    {
        var byTag = new Dictionary<string, TagAlarm>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in alarms.Where(a => !string.IsNullOrEmpty(a.Tag)).GroupBy(a => a.Tag!, StringComparer.OrdinalIgnoreCase))
        {
            // Severity is judged only on standing conditions (Unacked/Acked); a
            // returned-unacked alarm does not decide priority or state. If only
            // returned alarms remain, keep the tag ringing until they are acknowledged.
            var standing = group.Where(a => a.State != "RtnUnacked").ToList();
            var worst = (standing.Count > 0 ? standing : group.ToList()).OrderBy(a => ShellState.PriorityRank(a.Priority)).First();
            var state = standing.Count == 0 ? "RtnUnacked" : group.Any(a => a.State != "Acked") ? "Unacked" : "Acked";
            byTag[group.Key] = new TagAlarm(worst.Priority, state);
        }
        return byTag;
    }

    /// <summary>
    /// Alarm for one widget: its own tag, else (symbols only) a tag sharing its
    /// equipment prefix. The fallback folds every tag of the symbol, so a fault
    /// in any variable marks the whole equipment — by its worst cumulated
    /// priority and whether any alarm is not yet acknowledged.
    /// </summary>
    public static TagAlarm? ForWidget(IReadOnlyDictionary<string, TagAlarm> byTag, HmiWidget w)
    {
        if (!string.IsNullOrEmpty(w.Tag) && byTag.TryGetValue(w.Tag, out var own)) return own;
        if (string.IsNullOrEmpty(w.Equip) || byTag.Count == 0 || !SymbolTypes.Contains(w.Type))
            return null;
        var prefix = w.Equip + "_";
        TagAlarm? agg = null;
        foreach (var (tag, a) in byTag)
        {
            if (!tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (agg is null || ShellState.PriorityRank(a.Priority) < ShellState.PriorityRank(agg.Value.Priority)
                || (a.Priority == agg.Value.Priority && agg.Value.State == "Acked" && a.State != "Acked"))
                agg = a;
        }
        return agg;
    }
}
