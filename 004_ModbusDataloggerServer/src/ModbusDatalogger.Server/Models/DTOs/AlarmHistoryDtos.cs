/*
 * Transfer shapes for alarm views: counts by state and priority, a query filter, and one page of
 * alarm events with the total count across all pages.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

public class AlarmSummaryDto
{
    public int Active { get; set; }
    public int Unacked { get; set; }
    public int Critical { get; set; }
    public int High { get; set; }
    public int Medium { get; set; }
    public int Low { get; set; }
}

public class AlarmFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Priority { get; set; }
    public string? Tag { get; set; }
    public string? Transition { get; set; }
    /// <summary>
    /// Page 1 of 50 rows applies when the request leaves these values out.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class AlarmHistoryPageDto
{
    public List<AlarmEventDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
