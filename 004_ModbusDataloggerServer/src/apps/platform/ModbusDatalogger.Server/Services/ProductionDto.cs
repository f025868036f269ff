/*
 * Plain data classes carry production-page data between server and pages: shift schedules,
 * calendar exceptions, downtime reasons, products, critical parameters, downtime-coding and batch
 * requests, Pareto and shift OEE reports, and batch records with parameters, materials and
 * signatures. None holds logic or shared state. Property initializers give each new instance its
 * defaults, so a property never set keeps that value. Every list property starts as an empty list
 * rather than null.
 */
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

// Wire shapes for the Production pages.

public class ShiftDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "Shift A";
    public string CrewName { get; set; } = "";
    /// <summary>
    /// Start and end are kept as text, not as time values, with a default eight-hour window from
    /// 06:00 to 14:00.
    /// </summary>
    public string StartTime { get; set; } = "06:00";
    public string EndTime { get; set; } = "14:00";
    /// <summary>
    /// The binary literal sets the seven low bits (decimal 127), one bit per day by default. How
    /// each bit maps to a weekday is decided wherever the mask is read.
    /// </summary>
    public int DaysMask { get; set; } = 0b1111111;
    public List<ShiftBreakDto> Breaks { get; set; } = new();
    public bool Enabled { get; set; } = true;
}

public class CalendarExceptionDto
{
    public int Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>
    /// A new exception falls into the "Holiday" category unless the caller sets another.
    /// </summary>
    public string Category { get; set; } = "Holiday";
    public string Note { get; set; } = "";
    public string CreatedBy { get; set; } = "";
}

public class DowntimeReasonDto
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Other";
    /// <summary>
    /// Marks whether stops with this reason count as planned; the same flag is carried onward in
    /// ParetoItemDto.
    /// </summary>
    public bool IsPlanned { get; set; }
    public string Color { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
}

public class ProductDto
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";
    /// <summary>
    /// The default of 60 per minute works out to one unit per second for a product created without
    /// a rate.
    /// </summary>
    public double IdealRatePerMin { get; set; } = 60;
    public string Unit { get; set; } = "pcs";
    public bool Enabled { get; set; } = true;
}

public class CriticalParameterDto
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable, so a parameter can exist with no product id.
    /// </summary>
    public int? ProductId { get; set; }
    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Either limit may be null, so a parameter can have only a lower bound, only an upper bound,
    /// or neither.
    /// </summary>
    public double? SpecLow { get; set; }
    public double? SpecHigh { get; set; }
    public bool IsCcp { get; set; }
    public int Decimals { get; set; } = 2;
    public bool Enabled { get; set; } = true;
}

public class CodeStopRequest
{
    public DateTime StartUtc { get; set; }
    /// <summary>
    /// End is nullable, so a stop can be coded with only its start time; ReasonId may also be null.
    /// </summary>
    public DateTime? EndUtc { get; set; }
    public int? ReasonId { get; set; }
    public string Comment { get; set; } = "";
}

public class ParetoItemDto
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsPlanned { get; set; }
    public double Minutes { get; set; }
    public int Count { get; set; }
    public string Color { get; set; } = "";
}

public class ParetoDto
{
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public double TotalMinutes { get; set; }
    /// <summary>
    /// Uncoded time and count sit beside the per-reason Items rather than appearing as an item of
    /// their own.
    /// </summary>
    public double UncodedMinutes { get; set; }
    public int UncodedCount { get; set; }
    public List<ParetoItemDto> Items { get; set; } = new();
}

public class ShiftOeeDto
{
    public string ShiftName { get; set; } = "";
    public string CrewName { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public bool InProgress { get; set; }
    public OeeStatusDto Oee { get; set; } = new();
}

public class ShiftReportDto
{
    public string Date { get; set; } = "";
    public string LineName { get; set; } = "";
    public List<ShiftOeeDto> Shifts { get; set; } = new();
    public OeeStatusDto Day { get; set; } = new();
    public ParetoDto Pareto { get; set; } = new();
}

public class ParameterResultDto
{
    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    public bool IsCcp { get; set; }
    public double? SpecLow { get; set; }
    public double? SpecHigh { get; set; }
    public int Samples { get; set; }
    /// <summary>
    /// Min, Max and the average are nullable, so each can be absent; Samples is a plain int.
    /// </summary>
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? TimeWeightedAvg { get; set; }
    /// <summary>
    /// In-spec and out-of-spec time are given in seconds as doubles, while the excursion count is
    /// an integer.
    /// </summary>
    public double SecondsInSpec { get; set; }
    public double SecondsOutOfSpec { get; set; }
    public int Excursions { get; set; }
    public bool Pass { get; set; }
    public int Decimals { get; set; } = 2;
}

public class BatchMaterialDto
{
    public long Id { get; set; }
    public string MaterialCode { get; set; } = "";
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public string SupplierLot { get; set; } = "";
    public string Unit { get; set; } = "";
    public DateTime CapturedAtUtc { get; set; }
    public string CapturedBy { get; set; } = "";
}

/// <summary>What crosses the wire for a signature.</summary>
public class SignatureDto
{
    public string Meaning { get; set; } = "";
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public DateTime SignedAtUtc { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// The hash is carried as a string; nothing here computes or checks it.
    /// </summary>
    public string RecordHash { get; set; } = "";
}

public class BatchDto
{
    public long Id { get; set; }
    public string BatchNumber { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public int? ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string LineName { get; set; } = "";
    /// <summary>
    /// Besides the stored batch fields, the shape carries counts, run and downtime minutes, and the
    /// four OEE figures as plain doubles.
    /// </summary>
    public double IdealRatePerMin { get; set; }
    public double TargetQuantity { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public string Status { get; set; } = "";
    public string StartedBy { get; set; } = "";
    public string EndedBy { get; set; } = "";
    public string ReviewedBy { get; set; } = "";
    public DateTime? ReviewedAtUtc { get; set; }
    public string Notes { get; set; } = "";
    public string EndNotes { get; set; } = "";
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
    /// Nullable, so a batch can be sent with no live OEE status at all.
    /// </summary>
    public OeeStatusDto? Live { get; set; }
    public string RecordHash { get; set; } = "";
    public List<ParameterResultDto> Parameters { get; set; } = new();
    public List<BatchMaterialDto> Materials { get; set; } = new();
    public List<SignatureDto> Signatures { get; set; } = new();
}

public class TraceResultDto
{
    public string Query { get; set; } = "";
    public List<BatchDto> Batches { get; set; } = new();
}

public class BatchStartRequest
{
    public string BatchNumber { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public int? ProductId { get; set; }
    public double TargetQuantity { get; set; }
    public string Notes { get; set; } = "";
}

public class BatchEndRequest
{
    public string Notes { get; set; } = "";
    /// <summary>
    /// False unless the caller sets it, so ending a batch is not an abort by default.
    /// </summary>
    public bool Abort { get; set; }
}

public class BatchReviewRequest
{
    /// <summary>
    /// Defaults to true, so a review request created without setting Approve counts as an approval.
    /// </summary>
    public bool Approve { get; set; } = true;
    public string Comment { get; set; } = "";
}
