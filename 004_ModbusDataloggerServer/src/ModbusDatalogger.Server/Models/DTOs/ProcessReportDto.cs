namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>
/// The report payload a dictionary definition produces, ready to
/// render: section rows with aggregated values + status, optional
/// hourly breakdown grid and alarm summary.
/// </summary>
public class ProcessReportDto
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string GeneratedBy { get; set; } = "";
    public List<ProcessReportKpiDto> Kpis { get; set; } = new();
    public List<ProcessReportSectionDto> Sections { get; set; } = new();
    public List<ProcessReportColumnDto> HourlyColumns { get; set; } = new();
    public List<ProcessReportHourDto> Hours { get; set; } = new();
    public bool HasAlarmSection { get; set; }
    public Dictionary<string, int> AlarmsByPriority { get; set; } = new();
    public int AlarmsRaised { get; set; }
    public List<KpiCountDto> TopAlarms { get; set; } = new();
    public List<AlarmEventDto> AlarmEvents { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public class ProcessReportKpiDto
{
    public string Label { get; set; } = "";
    public string Text { get; set; } = "N/A";
    public string Unit { get; set; } = "";
    /// <summary>ok | warn | alarm | low | none - drives badge color.</summary>
    public string Status { get; set; } = "none";
}
public class ProcessReportSectionDto
{
    public string Title { get; set; } = "";
    public List<ProcessReportRowDto> Rows { get; set; } = new();
}
public class ProcessReportRowDto
{
    public string Label { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Stat { get; set; } = "";
    /// <summary>Formatted for display; Value carries the raw number.</summary>
    public string Text { get; set; } = "N/A";
    public double? Value { get; set; }
    public string Unit { get; set; } = "";
    public string Spec { get; set; } = "";
    public long Samples { get; set; }
    /// <summary>ok | high | low | none, vs the row limits.</summary>
    public string Status { get; set; } = "none";
}
public class ProcessReportHourDto
{
    public DateTime Start { get; set; }
    public List<double?> Values { get; set; } = new();
}

/// Metadata inspected from an uploaded 3D asset.
public class AssetMetaDto
{
    public long? Triangles { get; set; }
    public List<string> ExtensionsUsed { get; set; } = new();
}

/// One past save - who/when - for the rollback list.
public class RevisionSummaryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public string SavedBy { get; set; } = "";
    public int Size { get; set; }
}
