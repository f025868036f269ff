/*
 * Query and result shapes for the tag reports and trends. ReportFilter picks a connection, a time
 * window, tags, an aggregation and a page. The answer comes either as flat rows (ReportData) or as
 * a pivot with one column per tag (ReportPivot), each with paging totals. The process-report,
 * trend, annotation and HMI write-result classes carry the rest.
 */
namespace ModbusDatalogger.Client.Services;

public class ReportFilter
{
    public int? ConnectionId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<string>? TagNames { get; set; }
    /// <summary>
    /// By default the report returns raw rows. AggregateFunction "avg" matters only once another
    /// aggregation is chosen.
    /// </summary>
    public string Aggregation { get; set; } = "raw";
    public string AggregateFunction { get; set; } = "avg";
    public int Page { get; set; } = 1;
    /// <summary>
    /// Reports page 100 rows at a time by default.
    /// </summary>
    public int PageSize { get; set; } = 100;
}

public class ReportConnection
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    /// <summary>
    /// The count is a long, since a connection's stored records can pass the int range.
    /// </summary>
    public long RecordCount { get; set; }
}

public class ReportData
{
    public List<ReportDataRow> Items { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

public class ReportPivot
{
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Units is a map kept beside the Tags column list, not inside each row.
    /// </summary>
    public Dictionary<string, string> Units { get; set; } = new();
    public List<ReportPivotRow> Rows { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

public class ProcessReportInfo
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>
    /// Available says whether the report can run now, and Hint holds the text shown beside it.
    /// </summary>
    public bool Available { get; set; }
}

public class ProcessReportColumn
{
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>
    /// Values are shown with one decimal place unless a column sets another.
    /// </summary>
    public int Decimals { get; set; } = 1;
}

public class TrendPoint
{
    public DateTime T { get; set; }
    public double Avg { get; set; }
    public double Min { get; set; }
    /// <summary>
    /// Each point carries the average, minimum and maximum of its time slot, so a chart can draw a
    /// band around the mean.
    /// </summary>
    public double Max { get; set; }
}

public class TrendAnnotationDto
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public string Tag { get; set; } = "";
    public string Text { get; set; } = "";
    public string UserName { get; set; } = "";
    /// <summary>
    /// The server sets CanDelete for each note, so the client need not work out rights itself.
    /// </summary>
    public bool CanDelete { get; set; }
}

public class HmiWriteResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Verified is separate from Success: a write can be accepted without its value being read back
    /// and confirmed.
    /// </summary>
    public bool Verified { get; set; }
    public string Message { get; set; } = "";
}
