namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>A device offered as a report source, with how much history it has.</summary>
public class ReportConnectionDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public int Port { get; set; }
    public bool IsActive { get; set; }
    public long RecordCount { get; set; }
}

/// <summary>One page of long-format report rows.</summary>
public class ReportDataDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public List<ReportDataRow> Rows { get; set; } = new();
}

/// <summary>One page of wide-format rows: one row per timestamp, one column per tag.</summary>
public class ReportPivotDto
{
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, string> Units { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public List<ReportPivotRow> Rows { get; set; } = new();
}

/// <summary>A process report of the catalogue and whether its tags exist.</summary>
public class ProcessReportInfoDto
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public bool Available { get; set; }
    public string? Hint { get; set; }
}

/// <summary>A column of the hourly table of a process report.</summary>
public class ProcessReportColumnDto
{
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public int Decimals { get; set; } = 1;
}
