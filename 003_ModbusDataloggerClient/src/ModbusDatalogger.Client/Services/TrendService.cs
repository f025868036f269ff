/*
 * Two settings classes hold saved trend views and report presets, each with owner name, shared
 * flag and per-caller edit flags. They carry data only, with defaults set in initializers.
 */
namespace ModbusDatalogger.Client.Services;

public class TrendViewDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Area { get; set; } = "";
    public List<string> Pens { get; set; } = new();
    public string FocusTag { get; set; } = "";
    /// <summary>
    /// RangeMinutes defaults to 60 and Compare to the text off; either limit may be null to leave
    /// it unset.
    /// </summary>
    public int RangeMinutes { get; set; } = 60;
    public string Compare { get; set; } = "off";
    public double? LowLimit { get; set; }
    public double? HighLimit { get; set; }
    public bool Shared { get; set; }
    public bool IsDefault { get; set; }
    public string OwnerName { get; set; } = "";
    /// <summary>Caller owns this view.</summary>
    public bool Mine { get; set; }
    public bool CanEdit { get; set; }
}

public class ReportPresetDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<string> TagNames { get; set; } = new();
    public string Aggregation { get; set; } = "";
    public string AggregateFunction { get; set; } = "avg";
    public bool Shared { get; set; }
    public string OwnerName { get; set; } = "";
    /// <summary>
    /// ConnectionId may be null, and PeriodHours starts at zero.
    /// </summary>
    public int? ConnectionId { get; set; }
    public int PeriodHours { get; set; }
    /// <summary>Names of the schedules currently using this preset (for the editor).</summary>
    public List<string> UsedBySchedules { get; set; } = new();
    public bool Mine { get; set; }
    public bool CanEdit { get; set; }
}
