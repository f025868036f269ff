using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>Rule as the UI sends/receives it. Id=0 on Create.</summary>
public class AlarmRuleDto
{
    public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "Alarm";
    public bool Enabled { get; set; } = true;
    /// <summary>Tag name (TagConfig.Name or Modbus 'Register' name) or OPC 'device::tag'.</summary>
    [Required, MaxLength(100)] public string Tag { get; set; } = "";
    /// <summary>
    /// High | HighHigh | Low | LowLow | Boolean | NoData | RateOfChange | Deviation.
    /// RateOfChange = |change between consecutive samples|.
    /// Deviation = |tag − Setpoint|, the counterpart to the one-sided comparisons.
    /// </summary>
    [RegularExpression("^(High|HighHigh|Low|LowLow|Boolean|NoData|RateOfChange|Deviation)$")]
    public string ConditionType { get; set; } = "High";
    /// <summary>Critical | High | Medium | Low — the alarm-rationalisation priority class.</summary>
    [RegularExpression("^(Critical|High|Medium|Low)$")]
    public string Priority { get; set; } = "High";
    /// <summary>Comparison threshold (Modbus value or OPC scaled value).</summary>
    public double Limit { get; set; }
    public double Setpoint { get; set; }
    /// <summary>NoData only: seconds since the last sample before raising (ISA-18.2 stale data).</summary>
    public int NoDataSeconds { get; set; } = 30;
    public DateTime? ShelvedUntil { get; set; }
    public double Deadband { get; set; } = 0;
    public int OnDelaySec { get; set; } = 0;
    public int OffDelaySec { get; set; } = 0;
    public bool Latching { get; set; } = false;
    public bool AlarmWhenTrue { get; set; } = true;
    public string? MessageTemplate { get; set; }
}

/// <summary>Point-in-time alarm state, pushed in the 'alarms' SignalR payload.</summary>
public class ActiveAlarmDto
{
    public int RuleId { get; set; }
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    public string ConditionType { get; set; } = "";
    /// <summary>Unacked | Acked | Standing.</summary>
    public string State { get; set; } = "Unacked";
    public DateTime RaisedAt { get; set; }
    public double Value { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Immutable transition record for the event list/CSV export.</summary>
public class AlarmEventDto
{
    public long Id { get; set; }
    public int RuleId { get; set; }
    public string RuleName { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    /// <summary>Raised | CallToAction | Acknowledged | Cleared | Shelved | Unshelved | SetChanged | Deleted.</summary>
    public string Transition { get; set; } = "";
    public double Value { get; set; }
    public DateTime Timestamp { get; set; }
    public string? UserName { get; set; }
    public string? Message { get; set; }
    /// <summary>Operator commentary — free text.</summary>
    public string? Note { get; set; }
}

/// <summary>Acknowledge request body; Note is the change-justification.</summary>
public class AckRequest
{
    /// <summary>Free-text reason.</summary>
    public string? Note { get; set; }
}

/// <summary>Shelve request body (ISA-18.2 — a bounded suppression, never indefinite).</summary>
public class ShelveRequest
{
    /// <summary>How long to suppress, in minutes.</summary>
    public int Minutes { get; set; } = 60;
}

/// <summary>Alarm-system health KPIs (ISA-18.2).</summary>
public class AlarmKpiDto
{
    public int WindowHours { get; set; }
    public int TotalRaised { get; set; }
    public double RaisedPerHour { get; set; }
    /// <summary>Ten-minute periods counted as an alarm flood.</summary>
    public int FloodPeriods { get; set; }
    public bool InFloodNow { get; set; }
    /// <summary>Peak raises in any ten-minute period.</summary>
    public int PeakPer10Min { get; set; }
    /// <summary>Mean raise→ack time in minutes over window raises that were acknowledged.</summary>
    public double? AvgAckMinutes { get; set; }
    public int ActiveNow { get; set; }
    public int UnackedNow { get; set; }
    public int StandingAlarms { get; set; }
    public int ShelvedRules { get; set; }
    /// <summary>Rules raising the most in the window.</summary>
    public List<KpiCountDto> BadActors { get; set; } = new();
    /// <summary>Rules chattering in the window.</summary>
    public List<KpiCountDto> Chattering { get; set; } = new();
    /// <summary>Priority -> windowed raise count.</summary>
    public Dictionary<string, int> PriorityDistribution { get; set; } = new();
    /// <summary>Raises per ten-minute bucket (spark histogram).</summary>
    public List<KpiCountDto> RatePer10Min { get; set; } = new();
}

public class KpiCountDto
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}
