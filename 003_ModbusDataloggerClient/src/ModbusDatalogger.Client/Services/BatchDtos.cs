/*
 * Plain property classes describe production shifts and breaks, calendar entries, critical
 * parameter specs, downtime Pareto data, shift OEE reports, batches with their parameters and
 * materials, trace results and audit-chain checks. None of them computes anything: OEE figures,
 * pass flags and counts are stored as given, and no rule ties one field to another. Nested objects
 * and lists are created eagerly, so a new ShiftReport or BatchInfo holds non-null children.
 */
namespace ModbusDatalogger.Client.Services;

public class ShiftBreak
{
    public string Name { get; set; } = "Break";
    /// <summary>
    /// Offset and duration are unchecked ints, so a break can start at a negative offset or run
    /// past the shift end.
    /// </summary>
    public int OffsetMinutes { get; set; }
    public int DurationMinutes { get; set; } = 30;
}

public class ShiftDef
{
    public int Id { get; set; }
    public string Name { get; set; } = "Shift A";
    public string CrewName { get; set; } = "";
    public string StartTime { get; set; } = "06:00";
    public string EndTime { get; set; } = "14:00";
    /// <summary>
    /// DaysMask uses the same 127 default as the on-call shift type, and StartTime and EndTime are
    /// again unparsed hour:minute strings.
    /// </summary>
    public int DaysMask { get; set; } = 127;
    public List<ShiftBreak> Breaks { get; set; } = new();
    public bool Enabled { get; set; } = true;
}

public class CalendarEntry
{
    public int Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Category { get; set; } = "Holiday";
    public string Note { get; set; } = "";
    public string CreatedBy { get; set; } = "";
}

public class CriticalParameterDef
{
    public int Id { get; set; }
    /// <summary>
    /// A null ProductId lets a definition exist without a product, and SpecLow and SpecHigh are
    /// each optional, allowing a one-sided or absent spec.
    /// </summary>
    public int? ProductId { get; set; }
    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    public double? SpecLow { get; set; }
    public double? SpecHigh { get; set; }
    public int Decimals { get; set; } = 2;
    public bool IsCcp { get; set; }
    public bool Enabled { get; set; } = true;
}

public class Pareto
{
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public double TotalMinutes { get; set; }
    public double UncodedMinutes { get; set; }
    public int UncodedCount { get; set; }
    public List<ParetoItem> Items { get; set; } = new();
}

public class ShiftOee
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string ShiftName { get; set; } = "";
    public string CrewName { get; set; } = "";
    public OeeStatus Oee { get; set; } = new();
    public bool InProgress { get; set; }
}

public class ShiftReport
{
    public string Date { get; set; } = "";
    public string LineName { get; set; } = "";
    public List<ShiftOee> Shifts { get; set; } = new();
    /// <summary>
    /// Day and Pareto are built in the initializers, so a freshly constructed report never starts
    /// with null nested objects.
    /// </summary>
    public OeeStatus Day { get; set; } = new();
    public Pareto Pareto { get; set; } = new();
}

public class ParameterResult
{
    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    public int Decimals { get; set; } = 2;
    public bool IsCcp { get; set; }
    public double? SpecLow { get; set; }
    public double? SpecHigh { get; set; }
    public int Samples { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    /// <summary>
    /// Min, Max and TimeWeightedAvg are nullable so a parameter with no samples can report no
    /// statistics, while the spec time counters and Excursions start at zero.
    /// </summary>
    public double? TimeWeightedAvg { get; set; }
    public double SecondsInSpec { get; set; }
    public double SecondsOutOfSpec { get; set; }
    public int Excursions { get; set; }
    /// <summary>
    /// Pass is stored as given; nothing here derives it from the limits or the time counters.
    /// </summary>
    public bool Pass { get; set; }
}

public class BatchMaterial
{
    public long Id { get; set; }
    public string MaterialCode { get; set; } = "";
    public string Description { get; set; } = "";
    public string SupplierLot { get; set; } = "";
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public DateTime CapturedAtUtc { get; set; }
    public string CapturedBy { get; set; } = "";
}

public class BatchInfo
{
    public long Id { get; set; }
    public string BatchNumber { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public int? ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string LineName { get; set; } = "";
    public double IdealRatePerMin { get; set; }
    public double TargetQuantity { get; set; }
    public string Status { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public string StartedBy { get; set; } = "";
    public string EndedBy { get; set; } = "";
    public string ReviewedBy { get; set; } = "";
    public DateTime? ReviewedAtUtc { get; set; }
    public string Notes { get; set; } = "";
    public string EndNotes { get; set; } = "";
    public string RecordHash { get; set; } = "";
    /// <summary>
    /// The three counts are independent longs: this class neither enforces that good equals total
    /// minus rejects nor computes Availability, Performance, Quality or Oee from them.
    /// </summary>
    public long TotalCount { get; set; }
    public long RejectCount { get; set; }
    public long GoodCount { get; set; }
    public double RunMinutes { get; set; }
    public double DowntimeMinutes { get; set; }
    public double Availability { get; set; }
    public double Performance { get; set; }
    public double Quality { get; set; }
    public double Oee { get; set; }
    /// <summary>
    /// Live may be null, whereas Parameters, Materials and Signatures start as empty lists.
    /// </summary>
    public OeeStatus? Live { get; set; }
    public List<ParameterResult> Parameters { get; set; } = new();
    public List<BatchMaterial> Materials { get; set; } = new();
    public List<SignatureInfo> Signatures { get; set; } = new();
}

public class BatchStart
{
    public string BatchNumber { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public int? ProductId { get; set; }
    public double TargetQuantity { get; set; }
    public string Notes { get; set; } = "";
}

public class TraceResult
{
    public string Query { get; set; } = "";
    public List<BatchInfo> Batches { get; set; } = new();
}

public class AuditVerifyResult
{
    /// <summary>
    /// Intact is stored separately from Broken, and the class does not check that the two agree.
    /// </summary>
    public bool Intact { get; set; }
    public long Checked { get; set; }
    public long Unchained { get; set; }
    public List<AuditBreak> Broken { get; set; } = new();
}

public class AuditBreak
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Problem { get; set; } = "";
}
