/*
 * Plain data holders for the alarm side of the client: snapshots of raised alarms, editable alarm
 * rule settings, alarm KPIs built from named counts, historical alarm transitions, an electronic
 * signature pairing a password with a reason, and an upgrade report. Apart from
 * AlarmRule.IsShelved, which reads the system clock, none of the types computes anything; they
 * only carry values their users set.
 */
namespace ModbusDatalogger.Client.Services;

public class ActiveAlarm
{
    public int RuleId { get; set; }
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    public string ConditionType { get; set; } = "";
    /// <summary>
    /// A new instance reads as unacknowledged until State is assigned.
    /// </summary>
    public string State { get; set; } = "Unacked";
    public string Message { get; set; } = "";
    public double Value { get; set; }
    public DateTime RaisedAt { get; set; }
}

public class AlarmRule
{
    public int Id { get; set; }
    public string Name { get; set; } = "New Alarm";
    public bool Enabled { get; set; } = true;
    public string Tag { get; set; } = "";
    public string ConditionType { get; set; } = "High";
    public string Priority { get; set; } = "High";
    public double Limit { get; set; }
    public double Deadband { get; set; }
    public int OnDelaySec { get; set; }
    public int OffDelaySec { get; set; }
    public bool Latching { get; set; }
    public bool AlarmWhenTrue { get; set; } = true;
    public double Setpoint { get; set; }
    public DateTime? ShelvedUntil { get; set; }
    public string? MessageTemplate { get; set; }
    /// <summary>
    /// Starts at 30 seconds, while Limit, Deadband, Setpoint and both delay settings start at zero.
    /// </summary>
    public int NoDataSeconds { get; set; } = 30;

    /// <summary>
    /// Evaluated against DateTime.UtcNow on every read, so ShelvedUntil has to hold UTC. With
    /// ShelvedUntil ten minutes ahead this returns true, and ten minutes later it returns false
    /// without any property being set. A null ShelvedUntil never counts as shelved.
    /// </summary>
    public bool IsShelved => ShelvedUntil.HasValue && ShelvedUntil.Value > DateTime.UtcNow;
}

public class AlarmKpi
{
    public int WindowHours { get; set; }
    public int TotalRaised { get; set; }
    public double RaisedPerHour { get; set; }
    public int FloodPeriods { get; set; }
    public bool InFloodNow { get; set; }
    public int PeakPer10Min { get; set; }
    /// <summary>
    /// Nullable, so an unstated average acknowledgement time stays distinct from an average of zero
    /// minutes.
    /// </summary>
    public double? AvgAckMinutes { get; set; }
    public int ActiveNow { get; set; }
    public int UnackedNow { get; set; }
    public int StandingAlarms { get; set; }
    public int ShelvedRules { get; set; }
    public List<KpiCount> BadActors { get; set; } = new();
    public List<KpiCount> Chattering { get; set; } = new();
    public Dictionary<string, int> PriorityDistribution { get; set; } = new();
    public List<KpiCount> RatePer10Min { get; set; } = new();
}

public class KpiCount
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

public class AlarmEvent
{
    public long Id { get; set; }
    public int RuleId { get; set; }
    public string RuleName { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Transition { get; set; } = "";
    public double Value { get; set; }
    public DateTime Timestamp { get; set; }
    public string? UserName { get; set; }
    public string? Note { get; set; }

    public string? Message { get; set; }
}

/// <summary>
/// A positional record, so its two values are fixed at construction and instances compare by value.
/// </summary>
public record ESign(string Password, string Reason);

public class UpgradeReportDto
{
    public bool UpgradedThisStart { get; set; }
    public List<UpgradeNoteDto> Notes { get; set; } = new();
}
