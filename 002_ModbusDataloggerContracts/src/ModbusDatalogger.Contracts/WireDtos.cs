namespace ModbusDatalogger.Contracts;

using System.Text.Json.Serialization;

// ======================================================================
//  Web /api surface — shared request/response shapes.
//
//  Shapes are additive: new properties get a sensible default so older
//  payloads keep deserializing.  Never rename or retype an existing
//  property without versioning the wire format.
// ======================================================================

/// <summary>Device as the config UI edits it, including an optional
/// <see cref="Password"/>.</summary>
public class DeviceDto
{
    public const string SecretMask = "••••••••";

    public int           Id                     { get; set; }
    public string        Name                   { get; set; } = "";
    public string        Description            { get; set; } = "";
    public DeviceProtocol Protocol              { get; set; }
    public bool          IsEnabled              { get; set; } = true;
    public DeviceSettings Settings              { get; set; } = new ModbusTcpSettings();
    /// <summary>New/changed password only; reads back as
    /// <see cref="SecretMask"/> when a password exists.</summary>
    public string?       Password               { get; set; }
    public int           DefaultScanRateMs      { get; set; } = 1000;
    public int           SortOrder              { get; set; }
    public long          Version                { get; set; }
    public DateTime      CreatedAt              { get; set; }
    public DateTime      UpdatedAt              { get; set; }
}

/// <summary>One row of the devices page — configuration + runtime.</summary>
public class DeviceSummaryDto
{
    public int            Id                    { get; set; }
    public string         Name                  { get; set; } = "";
    public string         Description           { get; set; } = "";
    public DeviceProtocol Protocol              { get; set; }
    /// <summary><c>Endpoint</c> is the protocol address
    /// (<c>192.168.1.10:502 · unit 1</c>).</summary>
    public string         Endpoint              { get; set; } = "";
    /// <summary>Comm line several Modbus RTU stations share; empty →
    /// own line.</summary>
    public string         BusKey                { get; set; } = "";
    /// <summary>How many enabled Modbus RTU stations sit on this one's
    /// line (1 = own line).</summary>
    public int            SharedBusDevices      { get; set; }
    public bool           IsEnabled             { get; set; }
    public int            TagCount              { get; set; }
    public int            EnabledTagCount       { get; set; }
    public int            DefaultScanRateMs     { get; set; }
    public AddressStyle   AddressStyle          { get; set; }
    public long           Version               { get; set; }

    // Runtime
    public DeviceRuntimeState State            { get; set; }
    public string         StatusMessage         { get; set; } = "";
    public DateTime?      LastPollTime          { get; set; }
    public DateTime?      LastSuccessTime       { get; set; }
    public double         LastPollMs            { get; set; }
    public string?        LastError             { get; set; }
    public int            GoodTags              { get; set; }
    public int            BadTags               { get; set; }
    public int            RequestsPerPoll       { get; set; }
    public long           TotalPolls            { get; set; }
    public long           FailedPolls           { get; set; }
}

/// <summary>Licence usage for the devices page header.</summary>
public class LicenseUsageDto
{
    public int    EnabledDevices { get; set; }
    public int    MaxDevices     { get; set; }
    public int    LicensedTags   { get; set; }
    public int?   MaxTags        { get; set; }
    /// <summary>Display name of the installed licence edition.</summary>
    public string Edition      { get; set; } = "";
    public bool   OpcUaLicensed { get; set; }
}

public class DeviceListDto
{
    public List<DeviceSummaryDto> Devices { get; set; } = [];
    public LicenseUsageDto        Usage   { get; set; } = new();
}

/// <summary>Diagnostics pane: device summary plus per-tag errors.</summary>
public class DeviceDiagnosticsDto
{
    public DeviceSummaryDto Summary { get; set; } = new();
    /// <summary>Tag name → last error text.</summary>
    public Dictionary<string, string> TagErrors { get; set; } = [];
}

/// <summary>One-shot read over a candidate set — the "Test" button.</summary>
public class DeviceTestRequest
{
    public DeviceDto       Device { get; set; } = new();
    public List<TagDto>    Tags   { get; set; } = [];
}

/// <summary>Values read for one tag during a test.</summary>
public class TagTestValue
{
    public int?    TagId { get; set; }
    public string  Name  { get; set; } = "";
    public string  Address { get; set; } = "";

    public double? Raw   { get; set; }
    public double? Value { get; set; }
    public string? Text  { get; set; }
    public string? Error { get; set; }
}

public class DeviceTestResult
{
    public bool   Success   { get; set; }
    public string Message   { get; set; } = "";
    public double ElapsedMs { get; set; }
    public int    Requests  { get; set; }
    public List<TagTestValue> Values { get; set; } = [];
}

/// <summary>What deleting one device would cascade into — the
/// confirmation dialog's contents.</summary>
public class DeviceDeleteImpactDto
{
    public int    DeviceId       { get; set; }
    public string DeviceName     { get; set; } = "";
    public int    TagCount       { get; set; }
    public int    GroupCount     { get; set; }
    public int    AlarmRuleCount { get; set; }
    public List<TagReferenceDto> References { get; set; } = [];
}

public class CloneDeviceRequest
{
    /// <summary>Name for the copy.</summary>
    public string Name           { get; set; } = "";
    public bool   Enable         { get; set; }
    /// <summary><c>{Device}</c> and <c>{Tag}</c> placeholders.</summary>
    public string TagNameTemplate { get; set; } = "{Device}.{Tag}";
    public bool   CloneAlarmRules { get; set; } = true;
}

// ---- Browse (OPC-style tag picker) --------------------------------

/// <summary>What the UI needs to draw a device editor for one protocol:
/// choosers, validation hints and default settings.</summary>
public class ProtocolDescriptor
{
    public DeviceProtocol    Protocol       { get; set; }
    public string            DisplayName    { get; set; } = "";
    public string            Description    { get; set; } = "";
    public bool              Licensed       { get; set; } = true;
    /// <summary>When <see cref="Licensed"/> is false: what unlocks this
    /// driver.</summary>
    public string?           RequiredEdition { get; set; }
    public List<RegisterType> RegisterTypes { get; set; } = [];
    public List<TagDataType>  DataTypes     { get; set; } = [];
    public bool              SupportsBrowse { get; set; }
    /// <summary>OPC UA addresses tags by NodeId rather than register.</summary>
    public bool              UsesNodeId     { get; set; }
    public DeviceSettings    Defaults       { get; set; } = new ModbusTcpSettings();
}

public class BrowseNodeDto
{
    /// <summary>Protocol node identifier.</summary>
    public string NodeId       { get; set; } = "";
    public string DisplayName  { get; set; } = "";
    public bool   HasChildren  { get; set; }
    /// <summary>Protocol-dependent node class.</summary>
    public string NodeClass    { get; set; } = "";
    public string DataType     { get; set; } = "";
    public bool   Writable     { get; set; }
}

/// <summary>Browse request: device settings travel with the request, so
/// the UI may browse a device that hasn't been saved yet.</summary>
public class BrowseRequest
{
    public DeviceDto Device { get; set; } = new();
    /// <summary>Null = root.</summary>
    public string?   NodeId  { get; set; }
}

// ---- Device/tags export-import (JSON) -----------------------------

/// <summary>Self-contained backup/transfer of one device and its tags.
/// The format tag lets import refuse foreign files.</summary>
public class DeviceExportDto
{
    public string        Format       { get; set; } = "torroria-device";
    public int           FormatVersion { get; set; } = 1;
    public DeviceDto     Device       { get; set; } = new();
    public List<TagDto>  Tags         { get; set; } = [];
    /// <summary>Groups referenced by <see cref="Tags"/>.</summary>
    public List<TagGroupDto> Groups   { get; set; } = [];
}

public class DeviceImportRequest
{
    public DeviceExportDto Export   { get; set; } = new();
    /// <summary>Original device name when null/empty.</summary>
    public string?         Name     { get; set; }
    /// <summary>Template applied to imported tag names.
    /// </summary>
    public string?         TagNameTemplate { get; set; }
}
