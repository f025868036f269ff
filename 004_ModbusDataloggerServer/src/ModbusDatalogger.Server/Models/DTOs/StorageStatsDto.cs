/*
 * Groups the remaining API contracts: storage and purge figures, a system status snapshot, and
 * simulator signal settings, status and requests. It also holds the success/error envelope, a QR
 * payload, interop server settings with a register map, data forwarder settings, and saved trend
 * views and report presets. Only ApiResponse has behaviour: its factories set Success and Message,
 * and ApiResponse<T> adds a typed Data payload. The validation attributes on the simulator types
 * bound names and numbers when ASP.NET Core model validation runs.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>
/// UsedPercent is carried as given, not derived here. DatabaseSizeMb is fractional while the
/// maximum is a whole number of megabytes, and the oldest and newest record times are null when not
/// supplied.
/// </summary>
public class StorageStatsDto { public double DatabaseSizeMb { get; set; } public long MaxDatabaseSizeMb { get; set; } public double UsedPercent { get; set; } public long TotalDataRecords { get; set; } public long TotalAuditRecords { get; set; } public long TotalDiagnosticRecords { get; set; } public DateTime? OldestRecord { get; set; } public DateTime? NewestRecord { get; set; } public int RetentionDays { get; set; } public bool AutoRotateEnabled { get; set; } public DateTime? LastRotationAt { get; set; } public string? LegacyArchiveStatus { get; set; } }
public class PurgeResultDto { public int DeletedRecords { get; set; } public double DatabaseSizeMbAfter { get; set; } public string Message { get; set; } = ""; }
/// <summary>
/// Device connection details are nullable, so the snapshot can be sent with no device set;
/// LastError and LastErrorAt are likewise null when none is given.
/// </summary>
public class SystemInfoDto { public string AppVersion { get; set; } = ""; public DateTime ProcessStartTimeUtc { get; set; } public double UptimeSeconds { get; set; } public bool IsPolling { get; set; } public bool IsConnected { get; set; } public string StatusMessage { get; set; } = ""; public DateTime? LastPollTime { get; set; } public string? DeviceName { get; set; } public string? IpAddress { get; set; } public int? Port { get; set; } public int? PollIntervalMs { get; set; } public int ActiveRegisterCount { get; set; } public long TotalRecordsLogged { get; set; } public long RecordsLastHour { get; set; } public double DatabaseSizeMb { get; set; } public long MaxDatabaseSizeMb { get; set; } public int RetentionDays { get; set; } public DateTime? LastRotationAt { get; set; } public string MachineName { get; set; } = ""; public string OsVersion { get; set; } = ""; public int ErrorsLast24h { get; set; } public string? LastError { get; set; } public DateTime? LastErrorAt { get; set; } }

public class SimSignalDto
{
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.MaxLength(100)]
    public string Name { get; set; } = "Signal";
    /// <summary>
    /// 0 to 65535 covers the full 16-bit Modbus register address range.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(0, 65535)]
    public int Address { get; set; }
    public string DataType { get; set; } = "Int16";
    /// <summary>
    /// Generator, Min, Max and PeriodSec describe a generated signal; the defaults give a Sine
    /// generator from 0 to 100 with a 30 second period.
    /// </summary>
    public string Generator { get; set; } = "Sine";
    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public double PeriodSec { get; set; } = 30;
    public string Unit { get; set; } = "";
    /// <summary>
    /// Manual and ManualValue pair with the Manual and Value fields of SimulatorManualRequest.
    /// </summary>
    public bool Manual { get; set; }
    public double ManualValue { get; set; }
    public double CurrentValue { get; set; }
}
public class SimulatorStatusDto
{
    public bool Running { get; set; }
    public int Port { get; set; }
    public int UnitId { get; set; }
    public DateTime? StartedAt { get; set; }
    public double UptimeSeconds { get; set; }
    public int TickMs { get; set; }
    public string? Message { get; set; }
    public string? Scenario { get; set; }
    public List<SimSignalDto> Signals { get; set; } = new();
}
public class SimulatorStartRequest
{
    /// <summary>
    /// Port must be 1 to 65535 and defaults to 5020 when the body leaves it out; UnitId must fit
    /// one byte, 0 to 255.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(1, 65535)]
    public int Port { get; set; } = 5020;
    [System.ComponentModel.DataAnnotations.Range(0, 255)]
    public int UnitId { get; set; }
}
public class SimulatorSignalsRequest { public List<SimSignalDto> Signals { get; set; } = new(); }
public class SimulatorManualRequest
{
    [System.ComponentModel.DataAnnotations.Required]
    public string Name { get; set; } = "";
    public bool Manual { get; set; }
    public double Value { get; set; }
}

/// <summary>A plain success/error answer for endpoints that just act.</summary>
public class ApiResponse
{
    /// <summary>
    /// Message defaults to Success, so Ok() needs no argument, while Fail always needs one.
    /// </summary>
    public static ApiResponse Ok(string message = "Success") => new() { Success = true, Message = message };
    public static ApiResponse Fail(string message) => new() { Success = false, Message = message };

    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

public class WhatsAppQrDto
{
    /// <summary>The QR code as base64, or null when there is no code to show.</summary>
    public string? QrBase64 { get; set; }
    /// <summary>A hint for the admin UI - why there is / isn't a code to scan.</summary>
    public string Message { get; set; } = "";
}

public class InteropConfig
{
    public bool ModbusServerEnabled { get; set; }
    public bool ModbusServerAllowWrites { get; set; }
    /// <summary>
    /// The Modbus server defaults to port 1502 and unit 1, and OPC UA to port 4840; every enable,
    /// anonymous and allow-writes flag defaults to false.
    /// </summary>
    public int ModbusServerPort { get; set; } = 1502;
    public int ModbusServerUnitId { get; set; } = 1;
    public List<ModbusMapItem> ModbusMap { get; set; } = new();
    public bool OpcUaServerEnabled { get; set; }
    public bool OpcUaServerAllowAnonymous { get; set; }
    public bool OpcUaServerAllowWrites { get; set; }
    public int OpcUaServerPort { get; set; } = 4840;
    public string? OpcUaEndpointUrl { get; set; }
    /// <summary>
    /// The status strings sit beside the settings, so one object can report both what is configured
    /// and each server's state.
    /// </summary>
    public string ModbusServerStatus { get; set; } = "";
    public string OpcUaServerStatus { get; set; } = "";
}

public class ModbusMapItem
{
    public string Tag { get; set; } = "";
    public int Address { get; set; }
    public string Type { get; set; } = "Float32";
    public string Unit { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Writable marks a single map entry, apart from the server-wide ModbusServerAllowWrites flag.
    /// </summary>
    public bool Writable { get; set; }
}

public class DataForwarderDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "InfluxDb";
    public bool Enabled { get; set; } = true;
    public string Endpoint { get; set; } = "";
    public string Org { get; set; } = "";
    public string Target { get; set; } = "torroria_history";
    public string Token { get; set; } = "";
    public string TagFilter { get; set; } = "";
    /// <summary>
    /// Defaults to a 30 second interval and a batch size of 5000.
    /// </summary>
    public int IntervalSec { get; set; } = 30;
    public int BatchSize { get; set; } = 5000;
    /// <summary>
    /// The UTC progress fields start null and SentCount starts at zero on a new instance.
    /// </summary>
    public DateTime? ForwardedUpToUtc { get; set; }
    public DateTime? LastSentUtc { get; set; }
    public long SentCount { get; set; }
    public string LastError { get; set; } = "";
}
/// <summary>
/// Mine and CanEdit are per-caller flags, so the same view serialises differently for its owner and
/// for others; RangeMinutes defaults to 60 and Compare to off.
/// </summary>
public class TrendViewDto { public int Id { get; set; } public string Name { get; set; } = ""; public string Area { get; set; } = ""; public bool Shared { get; set; } public List<string> Pens { get; set; } = new(); public string FocusTag { get; set; } = ""; public int RangeMinutes { get; set; } = 60; public string Compare { get; set; } = "off"; public double? LowLimit { get; set; } public double? HighLimit { get; set; } public bool IsDefault { get; set; } /// <summary>The creator's login name.</summary>
public string OwnerName { get; set; } = ""; /// <summary>Whether the caller owns this view (and may edit its pens).</summary>
public bool Mine { get; set; } /// <summary>Whether the caller may edit (owner + Edit permission).</summary>
public bool CanEdit { get; set; } }
/// <summary>
/// Like trend views, carries the per-caller Mine and CanEdit flags; AggregateFunction defaults to
/// avg while Aggregation starts empty.
/// </summary>
public class ReportPresetDto { public int Id { get; set; } public string Name { get; set; } = ""; public bool Shared { get; set; } public int? ConnectionId { get; set; } public List<string> TagNames { get; set; } = new(); public int PeriodHours { get; set; } public string Aggregation { get; set; } = ""; public string AggregateFunction { get; set; } = "avg"; public string OwnerName { get; set; } = ""; public bool Mine { get; set; } public bool CanEdit { get; set; } /// <summary>Names of the schedules that use this preset (delete-safety display).</summary>
public List<string> UsedBySchedules { get; set; } = new(); }

/// <summary>
/// Derives from ApiResponse, so callers read Success and Message the same way and gain a Data
/// payload.
/// </summary>
public class ApiResponse<T> : ApiResponse
{
    public static ApiResponse<T> Ok(T data, string message = "Success") => new() { Success = true, Message = message, Data = data };
    /// <summary>
    /// Declared new so that ApiResponse&lt;T&gt;.Fail returns the typed class and hides the base
    /// factory; Data is left at its default, which is null for reference types.
    /// </summary>
    public static new ApiResponse<T> Fail(string message) => new() { Success = false, Message = message };

    public T? Data { get; set; }
}
