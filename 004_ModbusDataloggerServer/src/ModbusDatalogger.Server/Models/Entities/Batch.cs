namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Execution record for a manufacturing batch / lot / order, run on one line.
/// Holds the rollup (Availability/Performance/Quality/OEE) so a report doesn't recompute
/// it every time.
/// </summary>
public class Batch
{
    public long Id { get; set; }
    public string BatchNumber { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public int? ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string LineName { get; set; } = "";
    public double IdealRatePerMin { get; set; }
    public double TargetQuantity { get; set; }      // 0 = unknown
    public string Status { get; set; } = "Running"; // Running / Ended
    public DateTime StartUtc { get; set; } = DateTime.UtcNow;
    public DateTime? EndUtc { get; set; }
    public string StartedBy { get; set; } = "";
    public string EndedBy { get; set; } = "";

    // Review / sign-off.
    public DateTime? ReviewedAtUtc { get; set; }
    public string ReviewedBy { get; set; } = "";
    public string Notes { get; set; } = "";          // free text: cleaning, stops, remarks
    public string EndNotes { get; set; } = "";       // reason captured when the batch is ended

    // Cached rollup.
    public long TotalCount { get; set; }
    public long RejectCount { get; set; }
    public long GoodCount { get; set; }
    public double RunMinutes { get; set; }
    public double DowntimeMinutes { get; set; }
    public double Availability { get; set; }
    public double Performance { get; set; }
    public double Quality { get; set; }
    public double Oee { get; set; }
    public string ParametersJson { get; set; } = "[]"; // this batch's parameters, snapshotted
    public string RecordHash { get; set; } = ""; // hash sealing the completed batch record
}

/// <summary>Material/consumables for a batch — what was used during it (for costing and traceability).</summary>
public class BatchMaterial
{
    public long Id { get; set; }
    public long BatchId { get; set; }
    public string MaterialCode { get; set; } = "";
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public string SupplierLot { get; set; } = "";
    public string CapturedBy { get; set; } = "";
    public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;
}
