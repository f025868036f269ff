using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// One scheduled report — run daily / hourly / weekly at a set hour, exported as
/// pdf/csv/json and sent to the recipients.
/// </summary>
public class ReportSchedule
{
    public int Id { get; set; }
    public string Name { get; set; } = "Daily production report";
    public bool Enabled { get; set; } = true;
    public string Frequency { get; set; } = "Daily";   // Daily / Hourly / Weekly
    public int Hour { get; set; } = 6;                 // 0-23 — which hour daily/weekly fires
    public int WeekDay { get; set; } = 1;              // 0=Sunday … 6=Saturday, for Weekly only; default Monday
    public string Format { get; set; } = "Pdf";        // Pdf / Csv / Json
    public int? ConnectionId { get; set; }             // null = every device
    public int? PresetId { get; set; }                 // null = last PeriodHours
    public string Aggregation { get; set; } = "1h";    // samples | 1m | 5m | 15m | 1h | 1d
    public string AggregateFunction { get; set; } = "avg"; // avg | min | max | sum for a resample bucket
    public int PeriodHours { get; set; } = 24;
    public string Recipients { get; set; } = "";       // comma-separated
    public DateTime? LastRunUtc { get; set; }
    public string LastResult { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
