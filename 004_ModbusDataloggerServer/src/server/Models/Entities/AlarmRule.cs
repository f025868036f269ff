/*
 * Defines the stored alarm records: AlarmRule describes a condition on a tag, and AlarmEvent
 * records one transition of a rule with its value, priority and an optional user and note.
 * Nullable checks are disabled, so strings without an initializer, such as MessageTemplate or
 * Message, may be null.
 */
#nullable disable
using System;
using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>Eine Alarm-Bedingung auf einem Tag.</summary>
public class AlarmRule
{
    [Key] public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "Alarm";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The tag is kept both as a required name here and as a nullable TagId below.
    /// </summary>
    [Required, MaxLength(100)] public string Tag { get; set; } = "";
    /// <summary>
    /// Free-text condition and priority, each limited to 20 characters and both defaulting to
    /// "High".
    /// </summary>
    [MaxLength(20)] public string ConditionType { get; set; } = "High";
    public double Limit { get; set; }
    public double Deadband { get; set; }
    public int OnDelaySec { get; set; }
    public int OffDelaySec { get; set; }
    [MaxLength(20)] public string Priority { get; set; } = "High";

    public bool AlarmWhenTrue { get; set; } = true;
    /// <summary>NoData-Toleranz in Sekunden.</summary>
    public int NoDataSeconds { get; set; } = 30;
    public int? TagId { get; set; }
    public bool Latching { get; set; }
    public double Setpoint { get; set; }
    public DateTime? ShelvedUntil { get; set; }
    [MaxLength(300)] public string MessageTemplate { get; set; }
    /// <summary>
    /// Both timestamps default to UTC at object creation; nothing here updates UpdatedAt.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class AlarmEvent
{
    [Key] public long Id { get; set; }
    /// <summary>
    /// Stores its own RuleName, Tag and Priority strings next to RuleId, without a navigation
    /// property to AlarmRule.
    /// </summary>
    public int RuleId { get; set; }
    [MaxLength(100)] public string RuleName { get; set; } = "";
    [MaxLength(100)] public string Tag { get; set; } = "";
    public double Value { get; set; }
    [MaxLength(20)] public string Priority { get; set; } = "";
    [MaxLength(20)] public string Transition { get; set; } = "";
    [MaxLength(300)] public string Message { get; set; }
    [MaxLength(100)] public string UserId { get; set; }
    [MaxLength(100)] public string UserName { get; set; }
    [MaxLength(300)] public string Note { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
