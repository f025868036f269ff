namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>
/// A <b>fully-featured report definition</b>: sections of statistics /
/// ratios / formulas, hourly breakdown rows, and KPI badges, with
/// per-value range and target coloring.
/// </summary>
public class ProcessReportDefinition
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "Operations";
    public string AlarmDevice { get; set; } = "";
    public List<ProcessReportKpiDef> Kpis { get; set; } = new();
    public List<ProcessReportSectionDef> Sections { get; set; } = new();
    /// <summary>Hourly breakdown columns.</summary>
    public List<ProcessReportColumnDef> Hourly { get; set; } = new();

    public IEnumerable<string> Tags() =>
        Sections.SelectMany(s => s.Rows).Select(r => r.Tag)
            .Concat(Hourly.Select(c => c.Tag))
            .Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase);
}
public class ProcessReportKpiDef { public string Label { get; set; } = ""; public string Row { get; set; } = ""; }
public class ProcessReportSectionDef
{
    public string Title { get; set; } = "";
    public List<ProcessReportRowDef> Rows { get; set; } = new();
}
public class ProcessReportRowDef
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>avg | min | max | last | ratio.</summary>
    public string Stat { get; set; } = "avg";
    public string Unit { get; set; } = "";
    public int Decimals { get; set; } = 1;
    public double? Lo { get; set; }
    public double? Hi { get; set; }
    public double? TargetPct { get; set; }
    /// <summary>Ratio numerator tag (ratio rows only).</summary>
    public string Num { get; set; } = "";
    /// <summary>Ratio denominator tag (ratio rows only).</summary>
    public string Den { get; set; } = "";
    /// <summary>Ratio specification limit shown in the Formula column.</summary>
    public string Spec { get; set; } = "";
}
public class ProcessReportColumnDef
{
    public string Label { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Stat { get; set; } = "avg";
    public string Unit { get; set; } = "";
    public int Decimals { get; set; } = 1;
}
