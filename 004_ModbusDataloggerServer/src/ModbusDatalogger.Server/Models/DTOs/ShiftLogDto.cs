/*
 * Defines the shift logbook contracts. A full shift log carries its entries, alarms and checklist,
 * plus the handover, accept and sign-off fields. A lighter summary serves lists, and further types
 * hold the logbook checklist settings and the requests that add an entry, hand over, accept or
 * sign off a shift.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>
/// Contracts for shift logbook, handover and alarm log.
/// </summary>
public class ShiftLogDto
{
    public long Id { get; set; }
    public string ShiftName { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>Open | HandedOver | Accepted | SignedOff.</summary>
    public string Status { get; set; } = "Open";
    public string Summary { get; set; } = "";
    public List<ChecklistItemDto> Checklist { get; set; } = new();
    public string HandedOverBy { get; set; } = "";
    /// <summary>
    /// Each stage name starts empty and each stage time starts null, so a new log shows no
    /// handover, acceptance or sign-off until they are set.
    /// </summary>
    public DateTime? HandedOverAt { get; set; }
    public string AcceptedBy { get; set; } = "";
    public DateTime? AcceptedAt { get; set; }
    public string AcceptNote { get; set; } = "";
    public string SignedOffBy { get; set; } = "";
    public DateTime? SignedOffAt { get; set; }
    public string SupervisorComment { get; set; } = "";
    /// <summary>Hash chain link - proof no entry was edited.</summary>
    public string RecordHash { get; set; } = "";
    public List<ShiftLogEntryDto> Entries { get; set; } = new();
    public List<ShiftAlarmDto> Alarms { get; set; } = new();
    /// <summary>
    /// Kept apart from Alarms, so a count can be reported whether or not the alarm list is filled.
    /// </summary>
    public int AlarmCount { get; set; }
}
public class ShiftLogEntryDto
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public string UserName { get; set; } = "";
    public string Category { get; set; } = "Note";
    public string Text { get; set; } = "";
    /// <summary>
    /// Nullable link to an alarm event; AlarmText carries that alarm's text beside the id.
    /// </summary>
    public long? AlarmEventId { get; set; }
    public string AlarmText { get; set; } = "";
}
public class ShiftLogSummaryDto
{
    public long Id { get; set; }
    public string ShiftName { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Status { get; set; } = "";
    public string HandedOverBy { get; set; } = "";
    public string AcceptedBy { get; set; } = "";
    public string SignedOffBy { get; set; } = "";
    public int EntryCount { get; set; }
}
public class LogbookSettingsDto
{
    /// <summary>
    /// Plain strings here, while each log carries ChecklistItemDto entries.
    /// </summary>
    public List<string> Checklist { get; set; } = new();
}

/// <summary>
/// Category defaults to Note, matching the entry default.
/// </summary>
public class NewLogEntryRequest
{
    public string Category { get; set; } = "Note";
    public string Text { get; set; } = "";
    /// <summary>Attach the entry to a specific alarm.</summary>
    public long? AlarmEventId { get; set; }
}
public class HandoverRequest
{
    public string Summary { get; set; } = "";
    public List<ChecklistItemDto> Checklist { get; set; } = new();
}
public class AcceptHandoverRequest { public string Note { get; set; } = ""; }
public class ShiftSignOffRequest { public string Comment { get; set; } = ""; }
