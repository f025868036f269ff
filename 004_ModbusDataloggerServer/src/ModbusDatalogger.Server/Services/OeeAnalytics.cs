namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Near-real-time OEE figures over a rolling window, as shown on the dashboard.
///
/// Performance is not capped at 100%:
///  • <see cref="OeeStatusDto.PerformanceRaw"/> holds the raw ratio,
///    <see cref="OeeStatusDto.Performance"/> mirrors it (uncapped),
///    and <see cref="OeeStatusDto.RateOverrun"/> flags &gt;100% so the UI can highlight it.
/// </summary>
public class OeeStatusDto
{
    public bool Enabled { get; set; }
    public int WindowHours { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }

    public double Availability { get; set; }
    public double Performance { get; set; }
    public double Quality { get; set; }
    public double Oee { get; set; }

    // Raw, uncapped Performance ratio (TotalCount / IdealOutput). Can exceed 1.0
    // when the line is running faster than target.
    public double PerformanceRaw { get; set; }

    public double Teep { get; set; }

    public double TargetOee { get; set; }

    /// <summary>True when Performance (raw) &gt; 100 — the line ran faster than target.</summary>
    public bool RateOverrun { get; set; }

    /// <summary>Window counter resets (e.g. counter went backwards, restart) — surfaced as a note.</summary>
    public int CounterResets { get; set; }

    public double WindowMinutes { get; set; }
    public double PlannedStopMinutes { get; set; }
    /// <summary>Planned-window production time = window − planned stops.</summary>
    public double PlannedProductionMinutes { get; set; }
    /// <summary>Unplanned stop minutes inside the window.</summary>
    public double UnplannedStopMinutes { get; set; }
    /// <summary>Production time used as Performance's denominator.</summary>
    public double OperatingMinutes { get; set; }

    /// <summary>Micro-stop minutes in the window.</summary>
    public double MicroStopMinutes { get; set; }
    /// <summary>Number of micro-stop events in the window.</summary>
    public int MicroStopCount { get; set; }

    public double NoDataMinutes { get; set; }
    public double RunMinutes { get; set; }
    public double StopMinutes { get; set; }

    public long TotalCount { get; set; }
    public long RejectCount { get; set; }
    public long GoodCount { get; set; }

    public double ActualRatePerMin { get; set; }
    public double IdealRatePerMin { get; set; }
    /// <summary>Expected output over the operating minutes — the Performance denominator.</summary>
    public double IdealOutput { get; set; }

    public int SamplesUsed { get; set; }
    public bool RunningNow { get; set; }
    public string CurrentBatch { get; set; }
    public string? Message { get; set; }

    /// <summary>Downtime timeline (start → end) for the UI's shift-replay strip.</summary>
    public List<OeeStopDto> Stops { get; set; } = new();

    public string LineName { get; set; } = "";

    /// <summary>Planned windows, so the UI can mark them.</summary>
    public List<PlannedWindowDto> PlannedWindows { get; set; } = new();
}

/// <summary>One planned window for the shift-replay timeline.</summary>
public class PlannedWindowDto
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Label { get; set; } = "";
}

public class OeeStopDto
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public double Minutes { get; set; }
    /// <summary>True when the stop episode is still in progress.</summary>
    public bool Ongoing { get; set; }
    /// <summary>
    /// True for a gap where no device reported at all.
    /// </summary>
    public bool NoData { get; set; }
    public int? ReasonId { get; set; }
    public string? ReasonCode { get; set; }
    public string? ReasonName { get; set; }
    /// <summary>Reason category.</summary>
    public string? Category { get; set; }
    /// <summary>True when the stop is planned downtime.</summary>
    public bool IsPlanned { get; set; }
    /// <summary>Free comment stored on the reason, if any — surfaced in the timeline tooltip.</summary>
    public string? Comment { get; set; }
    /// <summary>Username of whoever saved the reason code — shown in the timeline tooltip.</summary>
    public string? CodedBy { get; set; }
}
