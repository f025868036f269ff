/*
 * Carries diagnostic log queries and results: a filter on date range, level and source with a page
 * number (default 1) and page size (default 50), and a page that returns the items with the total
 * count.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

public class DiagnosticFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Level { get; set; }
    public string? Source { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class DiagnosticLogItemDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Source { get; set; } = "";
    public string Event { get; set; } = "";
    public string? Message { get; set; }
    public string? Detail { get; set; }
}

public class DiagnosticLogPageDto
{
    public List<DiagnosticLogItemDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
