/*
 * Shapes for the alarm, audit and diagnostic log queries, plus backup, import, upgrade-note and
 * network-adapter listings. Each filter carries optional date bounds and text criteria, plus a
 * page number and a page size. The matching page class returns the items with the page, size,
 * total count and total page count. These classes hold no logic.
 */
namespace ModbusDatalogger.Client.Services;

public class AlarmSummary
{
    public int Active { get; set; }
    public int Unacked { get; set; }
    public int Critical { get; set; }
    public int High { get; set; }
    public int Medium { get; set; }
    public int Low { get; set; }
}

public class AlarmFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Tag { get; set; }
    public string? Priority { get; set; }
    public string? Transition { get; set; }
    /// <summary>
    /// Page starts at 1 unless set. PageSize defaults to 50 rows here and in AuditLogFilter.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class AlarmHistoryPage
{
    /// <summary>
    /// Starts as an empty list, so it stays non-null when the answer leaves Items out.
    /// </summary>
    public List<AlarmEvent> Items { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

public class AuditLogFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? UserId { get; set; }
    public string? Category { get; set; }
    public string? Action { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class AuditLogItem
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// UserId and UserName are both kept, so a row can be filtered by id and shown by name.
    /// </summary>
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Category { get; set; } = "";
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    /// <summary>
    /// OldValue and NewValue are optional strings, null when an entry records no value change.
    /// </summary>
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
}

public class AuditLogPage
{
    public List<AuditLogItem> Items { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

public class DiagnosticFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Level { get; set; }
    public string? Source { get; set; }
    public int Page { get; set; } = 1;
    /// <summary>
    /// Diagnostics default to 100 rows a page, twice the alarm and audit default.
    /// </summary>
    public int PageSize { get; set; } = 100;
}

public class DiagnosticItem
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Source { get; set; } = "";
    public string Event { get; set; } = "";
    public string? Message { get; set; }
    public string? Detail { get; set; }
}

public class DiagnosticPage
{
    public List<DiagnosticItem> Items { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

public class BackupFile
{
    public string FileName { get; set; } = "";
    /// <summary>
    /// Size is in megabytes as a double, so fractions such as 0.5 survive.
    /// </summary>
    public double SizeMb { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// ChecksumOk is a flag separate from the Sha256 text, so a listing can show the hash and mark
    /// a mismatch.
    /// </summary>
    public bool ChecksumOk { get; set; }
}

public class ProjectImportResult
{
    /// <summary>
    /// Both lists start empty, so an import result missing either one still reads as zero entries.
    /// </summary>
    public List<string> Log { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

public class UpgradeNoteDto
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
}

public class MachineAdapter
{
    public string Description { get; set; } = "";
    public string Name { get; set; } = "";
    public string Mac { get; set; } = "";
    /// <summary>
    /// Connected reports the adapter's link state beside its name and MAC text.
    /// </summary>
    public bool Connected { get; set; }
}
