/*
 * Transfer shapes for the rest of the client's server data: per-tag statistics with histogram,
 * threshold and series detail, system and storage status, purge results, licensing, sign-in
 * providers and MFA, identity provider settings, Modbus and OPC UA server configuration, data
 * forwarders, and the shift logbook with its requests. The types hold values only.
 * LicenseStatus.Has is the one method besides property accessors; it answers with a case-sensitive
 * List.Contains over Features, so an empty list grants no feature. Non-nullable collections and
 * strings start non-null, so a freshly constructed object can be read without null checks.
 */
namespace ModbusDatalogger.Client.Services;

public class RegisterAnalytics
{
    public string Tag { get; set; } = "";
    public string Unit { get; set; } = "";
    public long Count { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Mean { get; set; }
    public double Median { get; set; }
    public double StdDev { get; set; }
    public double Range { get; set; }
    public double P05 { get; set; }
    public double P95 { get; set; }
    public double First { get; set; }
    public double Last { get; set; }
    /// <summary>
    /// Nullable, so an absent time stays distinct from DateTime.MinValue.
    /// </summary>
    public DateTime? FirstAt { get; set; }
    public DateTime? LastAt { get; set; }
    public double RatePerMinute { get; set; }

    // Sampling integrity — gaps & completeness.
    public double SampleIntervalSec { get; set; }
    public long ExpectedSamples { get; set; }
    public double CompletenessPct { get; set; }
    public int GapCount { get; set; }

    /// <summary>
    /// These three start as empty objects, so code reading a freshly constructed instance can
    /// enumerate Histogram and Series and read Threshold without a null check.
    /// </summary>
    public List<HistogramBin> Histogram { get; set; } = new();
    public ThresholdAnalysis Threshold { get; set; } = new();
    public List<SeriesPoint> Series { get; set; } = new();
}

public class HistogramBin
{
    public double Start { get; set; }
    public double End { get; set; }
    public long Count { get; set; }
}

public class ThresholdAnalysis
{
    /// <summary>
    /// Null limits stay distinct from a limit of zero, and nothing here ties the counts and
    /// percentages beside them to each other.
    /// </summary>
    public double? HighLimit { get; set; }
    public double? LowLimit { get; set; }
    public long CountAboveHigh { get; set; }
    public long CountBelowLow { get; set; }
    public long CountInRange { get; set; }
    public double PctInRange { get; set; }
    public int ExcursionsHigh { get; set; }
    public int ExcursionsLow { get; set; }
}

public class SeriesPoint
{
    public DateTime T { get; set; }
    public double V { get; set; }
}

public class SystemInfo
{
    public DateTime ProcessStartTimeUtc { get; set; }
    public double UptimeSeconds { get; set; }
    public bool IsPolling { get; set; }
    public bool IsConnected { get; set; }
    public DateTime? LastPollTime { get; set; }
    public string? DeviceName { get; set; }
    public string? IpAddress { get; set; }
    public int? Port { get; set; }
    public int? PollIntervalMs { get; set; }
    public int ActiveRegisterCount { get; set; }
    public long TotalRecordsLogged { get; set; }
    public long RecordsLastHour { get; set; }
    public double DatabaseSizeMb { get; set; }
    /// <summary>
    /// The current size is a double in megabytes while the maximum is a whole number, so
    /// comparisons between them mix the two types.
    /// </summary>
    public long MaxDatabaseSizeMb { get; set; }
    public int RetentionDays { get; set; }
    public DateTime? LastRotationAt { get; set; }
    public int ErrorsLast24h { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorAt { get; set; }
    public string AppVersion { get; set; } = "";

    public string StatusMessage { get; set; } = "";

    public string MachineName { get; set; } = "";
    public string OsVersion { get; set; } = "";
}

public class StorageStats
{
    public double DatabaseSizeMb { get; set; }
    public long MaxDatabaseSizeMb { get; set; }
    public double UsedPercent { get; set; }
    public long TotalDataRecords { get; set; }
    public long TotalAuditRecords { get; set; }
    public long TotalDiagnosticRecords { get; set; }
    public DateTime? OldestRecord { get; set; }
    public DateTime? NewestRecord { get; set; }
    public int RetentionDays { get; set; }
    public bool AutoRotateEnabled { get; set; }
    public DateTime? LastRotationAt { get; set; }
    public string? LegacyArchiveStatus { get; set; }
}

public class PurgeResult
{
    public string Message { get; set; } = "";
    public int DeletedRecords { get; set; }
    public double DatabaseSizeMbAfter { get; set; }
}

public class LicenseStatus
{
    /// <summary>
    /// Before any assignment, a new instance reports Trial mode, the Plant edition, 32 connections
    /// and Operational true, with every other flag false.
    /// </summary>
    public string Mode { get; set; } = "Trial";
    public bool Licensed { get; set; }
    public bool TrialActive { get; set; }
    public bool Expired { get; set; }
    public bool Operational { get; set; } = true;
    public bool EngineeringLocked { get; set; }
    public bool Evaluation { get; set; }
    public bool WrongMachine { get; set; }
    public int TrialDaysTotal { get; set; }
    public double TrialDaysRemaining { get; set; }
    /// <summary>
    /// GraceEndsUtc is nullable but GraceDaysRemaining is a plain double, so in the latter zero
    /// days and no grace period look the same.
    /// </summary>
    public DateTime? GraceEndsUtc { get; set; }
    public double GraceDaysRemaining { get; set; }
    public int TrialMinutesTotal { get; set; }
    public double TrialMinutesRemaining { get; set; }
    public DateTime? TrialStartUtc { get; set; }
    public DateTime? TrialEndUtc { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public string? LicensedTo { get; set; }
    /// <summary>
    /// Unsigned and nullable, so a missing serial is null rather than zero.
    /// </summary>
    public uint? LicenseSerial { get; set; }
    public string? LicenseMac { get; set; }
    public DateTime? ExpiresOn { get; set; }
    public string? KeyProblem { get; set; }
    public string Message { get; set; } = "";

    public List<MachineAdapter> MachineAdapters { get; set; } = new();

    public string Edition { get; set; } = "Plant";
    public List<string> Features { get; set; } = new();
    public int MaxConnections { get; set; } = 32;
    /// <summary>
    /// Null leaves MaxTags unset, unlike MaxConnections, which always holds a value and starts at
    /// 32.
    /// </summary>
    public int? MaxTags { get; set; }

    /// <summary>Does the active edition include <paramref name="feature"/>?</summary>
    public bool Has(string feature) => Features.Contains(feature);
}

public class AuthProviders
{
    public bool LdapEnabled { get; set; }
    public bool OidcEnabled { get; set; }
    public string LdapDomain { get; set; } = "";
    public string OidcButtonText { get; set; } = "";
}

public class MfaStatus
{
    public bool Enabled { get; set; }
    public bool Required { get; set; }
    public string AuthSource { get; set; } = "Local";
    public int RecoveryCodesLeft { get; set; }
}

public class MfaSetup
{
    public string SharedKey { get; set; } = "";
    public string AuthenticatorUri { get; set; } = "";
    public string QrSvg { get; set; } = "";
}

public class MfaEnabledResult
{
    public List<string> RecoveryCodes { get; set; } = new();
}

public class IdentitySettings
{
    public bool RequireMfaForAdmins { get; set; }
    /// <summary>
    /// MFA for remote sign-in is on by default, while the admin requirement above is off.
    /// </summary>
    public bool RequireMfaForRemote { get; set; } = true;

    public bool LdapEnabled { get; set; }
    public string LdapServer { get; set; } = "";
    /// <summary>
    /// 636 is the standard port for LDAP over TLS and matches the Ldaps default below. Changing
    /// LdapSecurity does not move the port, so both have to be edited together.
    /// </summary>
    public int LdapPort { get; set; } = 636;
    public string LdapSecurity { get; set; } = "Ldaps";
    public string LdapDomain { get; set; } = "";
    public string LdapBaseDn { get; set; } = "";
    public string LdapAdminGroups { get; set; } = "";
    public string LdapOperatorGroups { get; set; } = "";
    public string LdapViewerGroups { get; set; } = "";

    public bool OidcEnabled { get; set; }
    public string OidcAuthority { get; set; } = "";
    public string OidcClientId { get; set; } = "";
    /// <summary>
    /// The only nullable field in this class, so a missing secret stays distinct from an empty one.
    /// </summary>
    public string? OidcClientSecret { get; set; }
    public string OidcButtonText { get; set; } = "";
    public string OidcRoleClaim { get; set; } = "roles";
    public string OidcAdminValues { get; set; } = "";
    public string OidcOperatorValues { get; set; } = "";
    public string OidcViewerValues { get; set; } = "";
    /// <summary>
    /// Matches the callback path that ASP.NET Core's OpenID Connect handler uses by default.
    /// </summary>
    public string OidcCallbackPath { get; set; } = "/signin-oidc";
}

public class InteropConfig
{
    public bool ModbusServerEnabled { get; set; }
    /// <summary>
    /// 1502 rather than the standard Modbus/TCP port 502.
    /// </summary>
    public int ModbusServerPort { get; set; } = 1502;
    public int ModbusServerUnitId { get; set; } = 1;
    public bool ModbusServerAllowWrites { get; set; }
    public List<ModbusMapItem> ModbusMap { get; set; } = new();

    public bool OpcUaServerEnabled { get; set; }
    /// <summary>
    /// 4840 is the registered OPC UA port.
    /// </summary>
    public int OpcUaServerPort { get; set; } = 4840;
    public bool OpcUaServerAllowAnonymous { get; set; }
    public bool OpcUaServerAllowWrites { get; set; }
    public string? OpcUaEndpointUrl { get; set; }

    public string ModbusServerStatus { get; set; } = "";
    public string OpcUaServerStatus { get; set; } = "";
}

public class ModbusMapItem
{
    public int Address { get; set; }
    public string Tag { get; set; } = "";
    /// <summary>
    /// A Float32 spans two 16-bit Modbus registers, which matters when picking the Address of the
    /// next item in ModbusMap.
    /// </summary>
    public string Type { get; set; } = "Float32";
    public string Unit { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Writable { get; set; }
}

public class DataForwarderDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A new forwarder starts enabled, with IntervalSec at 30, BatchSize at 5000 and the Kind and
    /// Target defaults shown.
    /// </summary>
    public string Kind { get; set; } = "InfluxDb";
    public bool Enabled { get; set; } = true;
    public string Endpoint { get; set; } = "";
    public string Org { get; set; } = "";
    public string Target { get; set; } = "torroria_history";
    public string Token { get; set; } = "";
    public string TagFilter { get; set; } = "";
    public int IntervalSec { get; set; } = 30;
    public int BatchSize { get; set; } = 5000;
    public DateTime? ForwardedUpToUtc { get; set; }
    public DateTime? LastSentUtc { get; set; }
    public long SentCount { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string LastError { get; set; } = "";
}

public class ShiftLogDto
{
    public long Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string ShiftName { get; set; } = "";
    /// <summary>
    /// The full log starts as "Open", whereas ShiftLogSummaryDto.Status starts empty.
    /// </summary>
    public string Status { get; set; } = "Open";
    public DateTime? HandedOverAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime? SignedOffAt { get; set; }
    public string Summary { get; set; } = "";
    public List<ChecklistItemDto> Checklist { get; set; } = new();
    public List<ShiftLogEntryDto> Entries { get; set; } = new();
    public List<ShiftAlarmDto> Alarms { get; set; } = new();
    public string HandedOverBy { get; set; } = "";
    public string AcceptedBy { get; set; } = "";
    public string AcceptNote { get; set; } = "";
    public string SignedOffBy { get; set; } = "";
    public string SupervisorComment { get; set; } = "";
    public string RecordHash { get; set; } = "";
    /// <summary>
    /// Set independently of Alarms, so nothing here keeps it equal to Alarms.Count.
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
    /// A long like AlarmEvent.Id, so an entry can carry an alarm event's Id unchanged; null links
    /// no event.
    /// </summary>
    public long? AlarmEventId { get; set; }
    public string AlarmText { get; set; } = "";
}

public class ShiftLogSummaryDto
{
    public long Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string ShiftName { get; set; } = "";
    public string Status { get; set; } = "";
    public int EntryCount { get; set; }
    public string HandedOverBy { get; set; } = "";
    public string AcceptedBy { get; set; } = "";
    public string SignedOffBy { get; set; } = "";
}

public class LogbookSettingsDto
{
    /// <summary>
    /// Checklist items are plain strings here but ChecklistItemDto objects in HandoverRequest and
    /// ShiftLogDto.
    /// </summary>
    public List<string> Checklist { get; set; } = new();
}

public class NewLogEntryRequest
{
    /// <summary>
    /// Carries only the editable fields of ShiftLogEntryDto; the request has no Id, time or user
    /// name.
    /// </summary>
    public string Category { get; set; } = "Note";
    public string Text { get; set; } = "";
    public long? AlarmEventId { get; set; }
}

public class HandoverRequest
{
    public string Summary { get; set; } = "";
    public List<ChecklistItemDto> Checklist { get; set; } = new();
}

public class AcceptHandoverRequest
{
    public string Note { get; set; } = "";
}

public class ShiftSignOffRequest
{
    public string Comment { get; set; } = "";
}
