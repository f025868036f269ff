using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// <para>A saved report — tag names, aggregation, connection and period — so it can be
/// re-run or exported.</para>
/// <para>A preset is private to its owner unless <see cref="Shared"/> is set.</para>
/// </summary>
public class ReportPreset
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(100)] public string Name { get; set; } = "";

    /// <summary>False (private) by default.</summary>
    public bool Shared { get; set; }

    /// <summary>The user who created it; empty for an older preset.</summary>
    [MaxLength(450)] public string OwnerUserId { get; set; } = "";

    /// <summary>The creator's display name, for a shared preset row's
    /// caption.</summary>
    [MaxLength(256)] public string OwnerName { get; set; } = "";

    /// <summary>A JSON string array of tag names.</summary>
    public string TagNamesJson { get; set; } = "[]";

    public int? ConnectionId { get; set; }

    /// <summary>The lookback window for a relative preset, in hours.</summary>
    public int PeriodHours { get; set; }

    [MaxLength(10)] public string Aggregation { get; set; } = ""; // "" = raw

    /// <summary>Which statistic to resample with (avg/min/max/sum). Only meaningful
    /// when Aggregation is non-empty.</summary>
    [MaxLength(10)] public string AggregateFunction { get; set; } = "avg";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
