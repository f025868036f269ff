/*
 * Plain mutable classes with public get/set properties and no behavior hold alarm on-call shifts,
 * escalation policies, incidents, system health, push subscriptions, trend series and process
 * reports. Strings and collections start non-null, so readers can enumerate them without null
 * checks unless a caller assigns null. EscalationPolicy nests a list of EscalationLevel, and
 * ProcessReport nests KPI, section, row and hour objects, so one instance carries a whole report
 * tree.
 */
namespace ModbusDatalogger.Client.Services;

public class OnCallShift
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// DaysMask defaults to 127, which has the seven lowest bits set; it is a plain int and nothing
    /// here checks its range.
    /// </summary>
    public int DaysMask { get; set; } = 127;
    /// <summary>
    /// Start and end times are kept as hour:minute text and are neither parsed nor validated here,
    /// so an end earlier than the start can be stored.
    /// </summary>
    public string StartTime { get; set; } = "08:00";
    public string EndTime { get; set; } = "20:00";
    /// <summary>
    /// ContactIds is a single string here, whereas EscalationLevel keeps contact ids as a
    /// List&lt;int&gt;; any conversion between the two forms happens outside these classes.
    /// </summary>
    public string ContactIds { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public class EscalationLevel
{
    public int DelayMinutes { get; set; }
    public string Target { get; set; } = "oncall";
    public List<int> ContactIds { get; set; } = new();
    /// <summary>
    /// Each new level gets its own list holding these two channel names, so editing one level's
    /// channels leaves every other level unchanged.
    /// </summary>
    public List<string> Channels { get; set; } = new() { "sms", "telegram" };
}

public class EscalationPolicy
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
    public string MinPriority { get; set; } = "High";
    public string Areas { get; set; } = "";
    public List<EscalationLevel> Levels { get; set; } = new();
    public bool StopOnClear { get; set; } = true;
    public int RepeatMinutes { get; set; }
    public bool NotifyOnAck { get; set; } = true;
    public bool NotifyOnClear { get; set; }
    /// <summary>
    /// The quiet window defaults to empty strings rather than null, so an unset window is an empty
    /// pair of strings.
    /// </summary>
    public string QuietStart { get; set; } = "";
    public string QuietEnd { get; set; } = "";
    public string QuietMinPriority { get; set; } = "High";
}

public class AlarmIncident
{
    public long Id { get; set; }
    public int RuleId { get; set; }
    public string RuleName { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Message { get; set; } = "";
    public double Value { get; set; }
    public int PolicyId { get; set; }
    public DateTime RaisedAtUtc { get; set; }
    public int NextLevel { get; set; }
    /// <summary>
    /// Acknowledge, clear and close times are nullable, so a stage that has not happened leaves its
    /// time null while text fields such as AckedBy stay empty.
    /// </summary>
    public DateTime? AckedAtUtc { get; set; }
    public string AckedBy { get; set; } = "";
    public string AckedVia { get; set; } = "";
    public DateTime? ClearedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
}

public class HealthInfo
{
    public int DevicesTotal { get; set; }
    public int DevicesOnline { get; set; }
    public bool DatabaseOk { get; set; } = true;
    public List<string> OfflineDevices { get; set; } = new();
    public int BadTags { get; set; }
    public int StaleTags { get; set; }
    public int BufferedSamples { get; set; }
    public DateTime ServerTimeUtc { get; set; }
}

public class PushSubscriptionInfo
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string Device { get; set; } = "";
    public string MinPriority { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public string LastError { get; set; } = "";
}

public class TrendSeries
{
    public string Tag { get; set; } = "";
    public string Unit { get; set; } = "";
    public int BucketSeconds { get; set; }
    public List<TrendPoint> Points { get; set; } = new();
}

public class ProcessReport
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string GeneratedBy { get; set; } = "";
    public List<ProcessReportKpi> Kpis { get; set; } = new();
    public List<ProcessReportSection> Sections { get; set; } = new();
    public List<ProcessReportColumn> HourlyColumns { get; set; } = new();
    public List<ProcessReportHour> Hours { get; set; } = new();
    public bool HasAlarmSection { get; set; }
    public int AlarmsRaised { get; set; }
    public Dictionary<string, int> AlarmsByPriority { get; set; } = new();
    public List<KpiCount> TopAlarms { get; set; } = new();
    public List<AlarmEvent> AlarmEvents { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public class ProcessReportKpi
{
    public string Label { get; set; } = "";
    public string Text { get; set; } = "N/A";
    public string Unit { get; set; } = "";
    public string Status { get; set; } = "none";
}

public class ProcessReportSection
{
    public string Title { get; set; } = "";
    public List<ProcessReportRow> Rows { get; set; } = new();
}

public class ProcessReportRow
{
    public string Label { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>
    /// Value is nullable while Text defaults to N/A, so a row with no numeric result still has
    /// display text.
    /// </summary>
    public double? Value { get; set; }
    public string Text { get; set; } = "N/A";
    public string Unit { get; set; } = "";
    public string Spec { get; set; } = "";
    public string Stat { get; set; } = "";
    public long Samples { get; set; }
    public string Status { get; set; } = "none";
}

public class ProcessReportHour
{
    public DateTime Start { get; set; }
    /// <summary>
    /// Each entry may be null; nothing here keeps the list length in step with HourlyColumns.
    /// </summary>
    public List<double?> Values { get; set; } = new();
}
