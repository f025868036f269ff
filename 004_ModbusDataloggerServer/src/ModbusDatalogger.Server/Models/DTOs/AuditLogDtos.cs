/*
 * Carries audit log queries and results: a filter with optional date range, user, category and
 * action criteria plus a page number (default 1) and page size (default 50), and a page that
 * returns the matching items with the total count.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

public class AuditLogFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? UserId { get; set; }
    public string? Category { get; set; }
    public string? Action { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class AuditLogItemDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Category { get; set; } = "";
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? IpAddress { get; set; }
    public string? Details { get; set; }
}

public class AuditLogPageDto
{
    public List<AuditLogItemDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up so a partial last page still counts: TotalCount 101 with PageSize 50 gives (101 +
    /// 49) / 50 = 3; a PageSize of 0 or less yields 0 instead of dividing by zero.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (TotalCount + PageSize - 1) / PageSize : 0;
}
