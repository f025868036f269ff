namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// One coded downtime event — a timed window linked to a downtime reason and the batch.
/// </summary>
public class DowntimeCoding
{
    public long Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }           // null = still open
    public string ReasonCode { get; set; } = "";    // snapshot
    public string ReasonName { get; set; } = "";
    public string Category { get; set; } = "";
    public string? Comment { get; set; } = "";
    public string BatchNumber { get; set; } = "";
    public string CodedBy { get; set; } = "";
    public DateTime CodedAtUtc { get; set; } = DateTime.UtcNow;
    public int? ReasonId { get; set; }
    public bool IsPlanned { get; set; }             // planned (maintenance) vs unplanned
}

/// <summary>
/// A process parameter shown as a critical parameter — its value from a tag, its
/// spec limits, and whether it's a critical control point (CCP).
/// </summary>
public class CriticalParameter
{
    public int Id { get; set; }
    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    public double? SpecLow { get; set; }
    public double? SpecHigh { get; set; }
    public int Decimals { get; set; } = 2;
    public bool Enabled { get; set; } = true;
    public bool IsCcp { get; set; }
    public int? ProductId { get; set; }   // the product this belongs to; null = the shared set
}
