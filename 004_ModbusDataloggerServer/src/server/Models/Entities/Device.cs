using System.ComponentModel.DataAnnotations;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Server.Models.Entities;

public class Device
{
    [Key] public int Id { get; set; }

    [Required, MaxLength(100)] public string Name { get; set; } = "";

    [MaxLength(500)] public string Description { get; set; } = "";

    /// <summary>
    /// Protocol of the device; the protocol-specific settings are serialized as JSON in SettingsJson.
    /// </summary>
    public DeviceProtocol Protocol { get; set; }

    public string SettingsJson { get; set; } = "";

    [MaxLength(2000)] public string Secret { get; set; } = "";

    public bool IsEnabled { get; set; } = true;

    public int DefaultScanRateMs { get; set; } = 1000;

    public int SortOrder { get; set; }

    /// <summary>Monotonic change counter; collectors reconcile changes by it.</summary>
    public long Version { get; set; } = 1;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<Tag> Tags { get; set; } = new List<Tag>();
    public ICollection<TagGroup> Groups { get; set; } = new List<TagGroup>();

    public DeviceSettings GetSettings() => DeviceSettings.Deserialize(SettingsJson, Protocol);
    public void SetSettings(DeviceSettings s) { Protocol = s.Protocol; SettingsJson = DeviceSettings.Serialize(s); }
}

public class TagGroup
{
    [Key] public int Id { get; set; }
    public int DeviceId { get; set; }
    public Device? Device { get; set; }
    public int? ParentId { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

public class Tag : IScalingSpec
{
    [Key] public int Id { get; set; }
    public int DeviceId { get; set; }
    public Device? Device { get; set; }
    public int? GroupId { get; set; }
    public int SortOrder { get; set; }

    [Required, MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(500)] public string Description { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    /// <summary>Stable tag identifier exposed by the OPC UA server (unique).</summary>
    [MaxLength(300)] public string NodeId { get; set; } = "";

    // --- Register addressing (ModbusTcp / ModbusRtu / SwanRtu / WNRtu) ---
    public RegisterType RegisterType { get; set; }
    public int Address { get; set; }
    public int? BitIndex { get; set; }
    public TagDataType DataType { get; set; } = TagDataType.Float32;
    public ByteOrder ByteOrder { get; set; }
    public int Length { get; set; }

    public int? ScanRateMs { get; set; }

    // --- Scaling (IScalingSpec; see Scaling.cs) ---
    public ScalingType ScalingType { get; set; }
    public double RawLow { get; set; }
    public double RawHigh { get; set; } = 100;
    public double ScaledLow { get; set; }
    public double ScaledHigh { get; set; } = 100;
    public double Gain { get; set; } = 1;
    public double Offset { get; set; }
    public double? ClampLow { get; set; }
    public double? ClampHigh { get; set; }
    public double? EngLow { get; set; }
    public double? EngHigh { get; set; }

    [MaxLength(20)] public string Unit { get; set; } = "";
    public int Decimals { get; set; } = 2;

    // --- Access / write ---
    public TagAccess Access { get; set; }
    public double? WriteMin { get; set; }
    public double? WriteMax { get; set; }

    // --- Historian ---
    public LogMode LogMode { get; set; } = LogMode.OnChange;
    public int LogIntervalMs { get; set; } = 1000;
    public double LogDeadband { get; set; }
    public DeadbandMode LogDeadbandMode { get; set; }
    public int LogMaxIntervalSec { get; set; } = 600;

    // --- Dashboard tile ---
    public bool ShowOnDashboard { get; set; } = true;
    [MaxLength(20)] public string TileColor { get; set; } = "";
    [MaxLength(10)] public string TileSize { get; set; } = "medium"; // small | medium | large
    public int TileFontSize { get; set; }

    /// <summary>Monotonic change counter; collectors reconcile changes by it.</summary>
    public long Version { get; set; } = 1;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Record of a deleted tag, so collectors and the OPC UA server can stop publishing it.
/// </summary>
public class TagTombstone
{
    [Key] public int Id { get; set; }
    public int DeviceId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(20)] public string Unit { get; set; } = "";
    [MaxLength(100)] public string DeviceName { get; set; } = "";
    public DateTime DeletedAt { get; set; } = DateTime.UtcNow;
}

public class DiagnosticLogEntry
{
    [Key] public long Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    [MaxLength(20)] public string Level { get; set; } = "Info";
    [Required, MaxLength(200)] public string Event { get; set; } = "";
    [MaxLength(50)] public string Source { get; set; } = "System";
    [MaxLength(1000)] public string? Message { get; set; }
    /// <summary>exception details / transport payload (may be large)</summary>
    public string? Detail { get; set; }
}

public class HmiScreen
{
    [Key] public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "Screen";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    [MaxLength(20)] public string Background { get; set; } = "#0f172a";
    public int GridSize { get; set; } = 10;
    /// <summary>JSON array of widget objects positioned on the canvas.</summary>
    public string WidgetsJson { get; set; } = "[]";
    /// <summary>built-in home</summary>
    public bool IsHome { get; set; }

    // File-based HMI screens (.hpx compatible) for the desktop client.
    [Required, MaxLength(20)] public string Kind { get; set; } = "screen";
    public string ConfigJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class IdentitySettings
{
    [Key] public int Id { get; set; } = 1;

    public bool RequireMfaForAdmins { get; set; }
    public bool RequireMfaForRemote { get; set; } = true;

    public bool LdapEnabled { get; set; }
    [MaxLength(255)] public string LdapServer { get; set; } = "";
    public int LdapPort { get; set; } = 636;
    [MaxLength(20)] public string LdapSecurity { get; set; } = "Ldaps";
    [MaxLength(255)] public string LdapDomain { get; set; } = "";
    [MaxLength(500)] public string LdapBaseDn { get; set; } = "";
    [MaxLength(1000)] public string LdapAdminGroups { get; set; } = "";
    [MaxLength(1000)] public string LdapOperatorGroups { get; set; } = "";
    [MaxLength(1000)] public string LdapViewerGroups { get; set; } = "";

    public bool OidcEnabled { get; set; }
    [MaxLength(500)] public string OidcAuthority { get; set; } = "";
    [MaxLength(255)] public string OidcClientId { get; set; } = "";
    [MaxLength(2000)] public string OidcClientSecret { get; set; } = "";
    [MaxLength(100)] public string OidcButtonText { get; set; } = "Sign in with single sign-on";
    [MaxLength(100)] public string OidcRoleClaim { get; set; } = "roles";
    [MaxLength(1000)] public string OidcAdminValues { get; set; } = "";
    [MaxLength(1000)] public string OidcOperatorValues { get; set; } = "";
    [MaxLength(1000)] public string OidcViewerValues { get; set; } = "";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class InteropSettings
{
    [Key] public int Id { get; set; } = 1;

    public bool ModbusServerEnabled { get; set; }
    public int ModbusServerPort { get; set; } = 1502;
    public int ModbusServerUnitId { get; set; } = 1;
    public bool ModbusServerAllowWrites { get; set; }
    /// <summary>JSON array: [{ address, tag, type }]</summary>
    public string ModbusMapJson { get; set; } = "[]";

    public bool OpcUaServerEnabled { get; set; }
    public int OpcUaServerPort { get; set; } = 4840;
    public bool OpcUaServerAllowAnonymous { get; set; }
    public bool OpcUaServerAllowWrites { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class ModbusServerMapEntry
{
    public int Address { get; set; }
    public string Tag { get; set; } = "";
    public string Type { get; set; } = "Float32"; // Float32 | Int32 | Int16 | Bool
}

public class DataForwarder
{
    [Key] public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(20)] public string Kind { get; set; } = "InfluxDb"; // InfluxDb | InfluxV1 | Http
    public bool Enabled { get; set; } = true;
    /// <summary>InfluxDB write URL, or an HTTP endpoint for Http</summary>
    [MaxLength(2000)] public string Endpoint { get; set; } = "";
    [MaxLength(200)] public string Org { get; set; } = "";
    /// <summary>InfluxDB bucket (v2) or database (v1)</summary>
    [MaxLength(200)] public string Target { get; set; } = "torroria_history";
    [MaxLength(2000)] public string Token { get; set; } = "";
    [MaxLength(1000)] public string TagFilter { get; set; } = "";
    public int IntervalSec { get; set; } = 30;
    public int BatchSize { get; set; } = 5000;
    /// <summary>last forwarded sample timestamp (Unix ms)</summary>
    public long WatermarkMs { get; set; }
    [MaxLength(500)] public string LastError { get; set; } = "";
    public DateTime? LastSentUtc { get; set; }
    public long SentCount { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class LicenseState
{
    [Key] public int Id { get; set; } = 1;

    public DateTime TrialStartUtc { get; set; } = DateTime.UtcNow;

    [MaxLength(1000)] public string? LicenseKey { get; set; }

    public DateTime? ActivatedAtUtc { get; set; }

    [MaxLength(100)] public string? ActivatedBy { get; set; }

    /// <summary>Last key that verified.</summary>
    [MaxLength(1000)] public string? LastValidKey { get; set; }

    /// <summary>When license problems were first seen.</summary>
    public DateTime? ProblemSinceUtc { get; set; }
}

/// <summary>
/// A handover record written at the end of a shift so the next operator knows
/// what happened. ChecklistJson holds the handover checklist ticked off for this
/// shift's equipment (the list itself is owned by LogbookSettings).
/// </summary>
public class ShiftLog
{
    [Key] public long Id { get; set; }

    /// <summary>UTC start of the shift window this record covers.</summary>
    public DateTime StartUtc { get; set; }
    /// <summary>UTC end of the shift window (the handover moment).</summary>
    public DateTime EndUtc { get; set; }

    [MaxLength(100)] public string ShiftName { get; set; } = "";

    // ── Workflow (start shift → … → handover → accepted → signed) ──
    /// <summary>Open | HandedOver | Accepted | Closed</summary>
    [MaxLength(20)] public string Status { get; set; } = "Open";
    [MaxLength(4000)] public string Summary { get; set; } = "";

    /// <summary>[{ "name": "...", "done": true }] — handover checklist for this shift.</summary>
    public string ChecklistJson { get; set; } = "[]";

    [MaxLength(256)] public string HandedOverBy { get; set; } = "";
    public DateTime? HandedOverAt { get; set; }

    [MaxLength(256)] public string AcceptedBy { get; set; } = "";
    public DateTime? AcceptedAt { get; set; }
    [MaxLength(1000)] public string AcceptNote { get; set; } = "";

    /// <summary>Supervisor sign-off.</summary>
    [MaxLength(256)] public string SignedOffBy { get; set; } = "";
    public DateTime? SignedOffAt { get; set; }
    [MaxLength(1000)] public string SupervisorComment { get; set; } = "";

    /// <summary>Hash of this record joined with its entries — the tamper-evident seal (21 CFR 11ish).</summary>
    [MaxLength(64)] public string RecordHash { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A timestamped line in a shift's running log, written with user and time.</summary>
public class ShiftLogEntry
{
    [Key] public long Id { get; set; }
    public long ShiftLogId { get; set; }
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    [MaxLength(450)] public string UserId { get; set; } = "";
    [MaxLength(256)] public string UserName { get; set; } = "";
    /// <summary>Note | Acknowledged | Handover | SignOff | Reject | System</summary>
    [MaxLength(20)] public string Category { get; set; } = "Note";
    [Required, MaxLength(2000)] public string Text { get; set; } = "";

    /// <summary>When the entry is an alarm acknowledgment: which alarm event was acked.</summary>
    public long? AlarmEventId { get; set; }

    [MaxLength(400)] public string AlarmText { get; set; } = "";
}

/// <summary>
/// Site-wide logbook configuration: the shift handover checklist (one row).
/// </summary>
public class LogbookSettings
{
    [Key] public int Id { get; set; } = 1;

    /// <summary>[{ "name": "...", "order": 0 }] — the checklist template shown at handover.</summary>
    public string ChecklistJson { get; set; } = "[]";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class MqttSettings
{
    public int Id { get; set; } = 1;

    public bool Enabled { get; set; }
    public string BrokerHost { get; set; } = "";
    public int BrokerPort { get; set; } = 1883;
    public bool UseTls { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ClientId { get; set; } = "";

    /// <summary>Topics are {BaseTopic}/{device}/{tag}; the server's own service status goes to {BaseTopic}/status.</summary>
    public string BaseTopic { get; set; } = "torroria/datalogger";
    public int PublishIntervalSec { get; set; } = 5;
    public bool OnlyOnChange { get; set; } = true;
    public bool Retain { get; set; } = true;

    /// <summary>"Json" = our own per-tag topics (and inbound commands on {BaseTopic}/{device}/{tag}/set).
    /// "Sparkplug" = Sparkplug B protobuf metrics with birth/death (and NCMD writes).</summary>
    public string PayloadFormat { get; set; } = "Json";
    public string SparkplugGroupId { get; set; } = "Torroria";
    public string SparkplugEdgeNodeId { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class NotificationSettings
{
    public int Id { get; set; } = 1;

    public bool SmtpEnabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseTls { get; set; } = true;

    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string SmtpFrom { get; set; } = "";
    /// <summary>comma-separated email addresses</summary>
    public string EmailRecipients { get; set; } = "";

    public bool WebhookEnabled { get; set; }
    public string WebhookUrl { get; set; } = "";

    public bool TelegramEnabled { get; set; }
    public string TelegramBotToken { get; set; } = "";
    /// <summary>comma-separated</summary>
    public string TelegramChatId { get; set; } = "";

    public bool WhatsAppEnabled { get; set; }
    /// <summary>Base URL of the local WhatsApp bridge.</summary>
    public string WhatsAppBridgeUrl { get; set; } = "http://127.0.0.1:5180";
    /// <summary>Base URL of the Green API instance.</summary>
    public string WhatsAppApiUrl { get; set; } = "https://api.greenapi.com";
    public string WhatsAppApiToken { get; set; } = "";
    public string WhatsAppInstanceId { get; set; } = "";
    /// <summary>comma-separated E.164 numbers, including the country code</summary>
    public string WhatsAppRecipients { get; set; } = "";
    public string MinPriority { get; set; } = "High";
    public int ThrottleSeconds { get; set; } = 60;
    public bool NotifyOnCleared { get; set; }

    public string TwilioAccountSid { get; set; } = "";
    public string TwilioAuthToken { get; set; } = "";
    public string TwilioFromNumber { get; set; } = "";

    public string SmsGatewayUrl { get; set; } = "";
    public string SmsGatewayMethod { get; set; } = "GET";
    public string SmsGatewayBody { get; set; } = "";
    public string SmsGatewayHeaders { get; set; } = "";

    /// <summary>
    /// Public base URL of this server, used to build the per-event Acknowledge
    /// link sent with Telegram/email notifications (e.g. https://plc.example.com/).
    /// Leave empty to omit the link.
    /// </summary>
    public string PublicBaseUrl { get; set; } = "";

    /// <summary>Let Telegram recipients acknowledge alarms via a button on the notification message.</summary>
    public bool TelegramAckEnabled { get; set; } = true;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>OEE for one line (OEE is a line metric).
/// Availability = running/scheduled (stops shorter than MinStopSeconds stay part of the run);
/// Performance = produced/(rate×run);
/// Quality = good/produced (reject counter).</summary>
public class OeeSettings
{
    public int Id { get; set; } = 1;

    public bool Enabled { get; set; }

    public string LineName { get; set; } = "Line 1";

    /// <summary>snapshot tag: line running (>0.5)</summary>
    public string RunningTag { get; set; } = "";

    /// <summary>cumulative counter (reset/wrap detected) or interval production count</summary>
    public string CountTag { get; set; } = "";

    /// <summary>Empty = assume no rejects (Quality 100%).</summary>
    public string RejectTag { get; set; } = "";

    /// <summary>Units per minute at 100% Performance.</summary>
    public double IdealRatePerMin { get; set; } = 60;

    /// <summary>Stops shorter than this don't reduce Availability (folded into run time).</summary>
    public int MinStopSeconds { get; set; } = 60;

    /// <summary>Total = continuous cumulative counter (diff with reset detection); otherwise the PLC reports a per-interval count.</summary>
    public string CounterMode { get; set; } = "Total";

    /// <summary>Counter bit width: 16 or 32. Total mode: PLC counters wrap at their data type's max (Micro800 INT = 32767), and a naive diff misses the wrap entirely.</summary>
    public int CounterBits { get; set; }

    /// <summary>KPI goal — traffic light against this (0.85 = world-class).</summary>
    public double TargetOee { get; set; } = 0.85;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A person who can be reached by notifications and the on-call phone.</summary>
public class NotifyContact
{
    [Key] public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(200)] public string Email { get; set; } = "";
    [MaxLength(30)] public string Phone { get; set; } = "";
    [MaxLength(50)] public string TelegramChatId { get; set; } = "";
    /// <summary>Linked login account. Empty = no linked account.</summary>
    [MaxLength(100)] public string UserName { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A recurring duty shift: days + time range -> who the incoming call is transferred to.</summary>
public class OnCallShift
{
    [Key] public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "";
    /// <summary>Bit mask of days. 127 = all days.</summary>
    public int DaysMask { get; set; } = 127;
    /// <summary>"HH:mm" local; End before Start = overnight shift (e.g. 22:00-06:00).</summary>
    [MaxLength(5)] public string StartTime { get; set; } = "08:00";
    [MaxLength(5)] public string EndTime { get; set; } = "20:00";
    /// <summary>Comma-separated NotifyContact ids on duty.</summary>
    [MaxLength(500)] public string ContactIds { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>Reusable escalation profile: which alarm priorities it handles, and its escalation levels.</summary>
public class EscalationPolicy
{
    [Key] public int Id { get; set; }
    [Required, MaxLength(100)] public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>Priority trigger: alarms at or above this priority start an incident.</summary>
    [MaxLength(20)] public string MinPriority { get; set; } = "High";

    /// <summary>Optional alarm Areas filter (comma-separated). Empty = any area.</summary>
    [MaxLength(500)] public string Areas { get; set; } = "";

    /// <summary>JSON: [{ delayMinutes, target: "oncall"|"contacts", contactIds: [...], channels: ["sms","telegram"] }]</summary>
    public string LevelsJson { get; set; } = "[]";

    public bool StopOnClear { get; set; } = true;
    public bool NotifyOnAck { get; set; } = true;
    /// <summary>Re-notify the current level while the alarm stays unacknowledged (0 = no repeats).</summary>
    public int RepeatMinutes { get; set; }
    public bool NotifyOnClear { get; set; }

    /// <summary>"HH:mm" local window where notifications are suppressed (empty Start = disabled).</summary>
    [MaxLength(5)] public string QuietStart { get; set; } = "";
    [MaxLength(5)] public string QuietEnd { get; set; } = "";
    /// <summary>Priorities at or above this still notify during quiet hours.</summary>
    [MaxLength(20)] public string QuietMinPriority { get; set; } = "High";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>One entry of an EscalationPolicy LevelsJson.</summary>
public class EscalationLevel
{
    public int DelayMinutes { get; set; }
    public string Target { get; set; } = "oncall"; // oncall | contacts
    public List<int> ContactIds { get; set; } = new();
    public List<string> Channels { get; set; } = new() { "sms", "telegram" };
}

/// <summary>One alarm "incident": the lifecycle behind an active alarm — raised, escalating, acked, cleared.</summary>
public class AlarmIncident
{
    [Key] public long Id { get; set; }
    public int RuleId { get; set; }
    [MaxLength(100)] public string RuleName { get; set; } = "";
    [MaxLength(100)] public string Tag { get; set; } = "";
    [MaxLength(20)] public string Priority { get; set; } = "";
    [MaxLength(500)] public string Message { get; set; } = "";
    public double Value { get; set; }
    public int PolicyId { get; set; }
    public DateTime RaisedAtUtc { get; set; }

    public DateTime ClockStartUtc { get; set; }

    public int NextLevel { get; set; }

    [MaxLength(1000)] public string NotifiedContactIds { get; set; } = "";
    public DateTime? LastNotifiedAtUtc { get; set; }

    public DateTime? AckedAtUtc { get; set; }
    [MaxLength(100)] public string AckedBy { get; set; } = "";
    [MaxLength(30)] public string AckedVia { get; set; } = ""; // ui | telegram | voice
    public DateTime? ClearedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
}

/// <summary>Delivery/audit log for notifications.</summary>
public class NotificationLogEntry
{
    [Key] public long Id { get; set; }
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public long? IncidentId { get; set; }
    [MaxLength(100)] public string RuleName { get; set; } = "";
    [MaxLength(20)] public string Kind { get; set; } = ""; // Raised | Repeat | Cleared | TestCall | System
    public int Level { get; set; }
    [MaxLength(20)] public string Channel { get; set; } = ""; // call | sms-modem | sms-cloud | telegram | email | webhook
    [MaxLength(200)] public string Recipient { get; set; } = "";
    public bool Success { get; set; }
    [MaxLength(500)] public string Detail { get; set; } = "";
}

/// <summary>Persisted value of an internal tag, so a server restart doesn't reset it.</summary>
public class InternalTagState
{
    [Key] public int TagId { get; set; }
    [MaxLength(300)] public string Definition { get; set; } = "";
    public double Value { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Custom (user-saved) device templates, stored in the database so they are visible site-wide.</summary>
public class DeviceTemplateRecord
{
    [Key, MaxLength(60)] public string Key { get; set; } = "";
    /// <summary>The template json: {"template": {...}, "tags": [...]}.</summary>
    public string Json { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(100)] public string UpdatedBy { get; set; } = "";
}

public class Shift
{
    public int Id { get; set; }
    public string Name { get; set; } = "Shift A";
    public string CrewName { get; set; } = "";
    public string StartTime { get; set; } = "06:00";   // HH:mm, site-local
    public string EndTime { get; set; } = "14:00";     // HH:mm, site-local
    public int DaysMask { get; set; } = 127;
    public string BreaksJson { get; set; } = "[]";     // [{name,start:"HH:mm",end:"HH:mm"}]
    public bool Enabled { get; set; } = true;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class CalendarException                         // Maintenance / Holiday / Repair / Breakdown window
{
    public int Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Category { get; set; } = "Holiday";
    public string Note { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
