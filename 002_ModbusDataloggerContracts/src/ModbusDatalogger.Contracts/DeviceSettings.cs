namespace ModbusDatalogger.Contracts;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Protocol-specific device connection settings.
///
/// <para>A device row stores its settings as one JSON document; this is
/// what that document deserializes into.  <see cref="Describe"/> renders
/// the endpoint half of the device page's status line.</para>
///
/// <para>The polymorphic <see cref="DeviceSettingsJsonConverter"/> carries
/// the discriminator in the document (<c>{"protocol":"ModbusTcp", …}</c>).</para>
/// </summary>
[JsonConverter(typeof(DeviceSettingsJsonConverter))]
public abstract class DeviceSettings
{
    /// <summary>Which protocol these settings configure.  Drives the
    /// <c>"protocol"</c> property the converter writes and reads.</summary>
    [JsonIgnore]
    public abstract DeviceProtocol Protocol { get; }

    /// <summary>One-line endpoint summary for the devices page,
    /// e.g. <c>192.168.1.10:502 · unit 1</c>.</summary>
    public abstract string Describe();

    public static DeviceSettings CreateDefault(DeviceProtocol protocol) => protocol switch
    {
        DeviceProtocol.ModbusTcp  => new ModbusTcpSettings(),
        DeviceProtocol.ModbusRtu  => new ModbusRtuSettings(),
        DeviceProtocol.OpcUa      => new OpcUaSettings(),
        DeviceProtocol.Internal   => new InternalSettings(),
        DeviceProtocol.SiemensS7  => new SiemensS7Settings(),
        DeviceProtocol.EtherNetIp => new EtherNetIpSettings(),
        DeviceProtocol.MqttSubscribe => new MqttSubscribeSettings(),
        _ => throw new ArgumentOutOfRangeException(nameof(protocol)),
    };

    /// <summary>The <c>devices.settings</c> column's document.</summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = DeviceSettingsJsonConverter.TrimSafe)]
    public static string Serialize(DeviceSettings settings) =>
        JsonSerializer.Serialize(settings, Json);

    /// <summary>
    /// Parse a stored settings JSON document.  <paramref name="protocol"/>
    /// is the fallback for a blank or corrupt document, and a document
    /// whose <c>protocol</c> disagrees with it also yields defaults.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = DeviceSettingsJsonConverter.TrimSafe)]
    public static DeviceSettings Deserialize(string? json, DeviceProtocol protocol)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<DeviceSettings>(json, Json);
                // Only accept the document when it agrees with the row;
                // a mismatch yields defaults for the stored protocol.
                if (parsed is not null && parsed.Protocol == protocol)
                    return parsed;
            }
            catch (JsonException) { }
        }
        return CreateDefault(protocol);
    }

    /// <summary>An owned copy of the settings, made by a serialize /
    /// deserialize round-trip.</summary>
    public DeviceSettings Clone() => Deserialize(Serialize(this), Protocol);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

/// <summary>Settings shared by the Modbus masters (TCP and RTU differ
/// only in their transport).</summary>
public abstract class ModbusSettingsBase : DeviceSettings
{
    public int UnitId        { get; set; } = 1;
    public int TimeoutMs     { get; set; } = 3000;

    /// <summary>Maximum number of registers read in one block.</summary>
    public int MaxBlockRegisters { get; set; } = 120;
    /// <summary>Max unused registers coalesced across between two
    /// groups (0 = read exactly what's needed).</summary>
    public int MaxBlockGap       { get; set; } = 8;
    /// <summary>Coil/discrete-input block cap in bits.</summary>
    public int MaxBlockBits      { get; set; } = 1000;

    public int DemoteAfterFailures { get; set; } = 3;
    public int DemoteForSec        { get; set; } = 10;
    public int InterRequestDelayMs { get; set; }
    public bool UseSingleRegisterWrite { get; set; } = true;

    /// <summary>Device-wide register addressing convention.</summary>
    public AddressStyle AddressStyle { get; set; }
}

/// <summary>Modbus TCP master.</summary>
public sealed class ModbusTcpSettings : ModbusSettingsBase
{
    public string Host { get; set; } = "192.168.1.10";
    public int    Port { get; set; } = 502;

    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.ModbusTcp;

    public override string Describe() => $"{Host}:{Port} · unit {UnitId}";
}

/// <summary>Modbus RTU over a serial line or a TCP gateway.</summary>
public sealed class ModbusRtuSettings : ModbusSettingsBase
{
    public string     SerialPort { get; set; } = "COM1";
    public int        BaudRate   { get; set; } = 9600;
    public SerialParity Parity   { get; set; }
    public int        StopBits   { get; set; } = 1;

    public RtuLink Link { get; set; }

    /// <summary>Gateway host when <see cref="Link"/> is
    /// <see cref="RtuLink.TcpGateway"/>.</summary>
    public string Host { get; set; } = "192.168.1.20";
    /// <summary>Gateway port when <see cref="Link"/> is
    /// <see cref="RtuLink.TcpGateway"/>.</summary>
    public int    Port { get; set; } = 4001;

    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.ModbusRtu;

    /// <summary>Serial line format, e.g. <c>9600 8N1</c> or
    /// <c>19200 8E2</c>.</summary>
    [JsonIgnore]
    public string LineDescription
    {
        get
        {
            var parity = Parity switch
            {
                SerialParity.Odd  => "O",
                SerialParity.Even => "E",
                _                 => "N",
            };
            return $"{BaudRate} 8{parity}{StopBits}";
        }
    }

    public override string Describe() => Link switch
    {
        RtuLink.TcpGateway  => $"RTU via {Host}:{Port} · unit {UnitId}",
        _                   => $"{SerialPort} {LineDescription} · unit {UnitId}",
    };
}

/// <summary>OPC UA client device.</summary>
public sealed class OpcUaSettings : DeviceSettings
{
    public string EndpointUrl { get; set; } = "opc.tcp://localhost:4840";
    public string Username    { get; set; } = "";
    /// <summary>Connect + read timeout for one pass.</summary>
    public int TimeoutMs { get; set; } = 10000;
    /// <summary>Requested OPC UA session lifetime.</summary>
    public int SessionTimeoutMs { get; set; } = 60000;

    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.OpcUa;

    /// <summary>The endpoint is the whole story here.</summary>
    public override string Describe() => EndpointUrl;
}

/// <summary>The built-in device (<c>DeviceProtocol.Internal</c>) — calculated
/// and memory tags.  No connection of its own.</summary>
public sealed class InternalSettings : DeviceSettings
{
    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.Internal;

    public override string Describe() => "calculated & memory tags";
}

/// <summary>Siemens S7 over ISO-on-TCP.</summary>
public sealed class SiemensS7Settings : DeviceSettings
{
    public string Host { get; set; } = "192.168.0.1";
    public int    Port { get; set; } = 102;
    /// <summary>S71200/S71500/S7200/S7200Smart/S7300/S7400 etc.</summary>
    public string CpuType { get; set; } = "S71200";
    /// <summary>Rack and slot for the COTP addressing.</summary>
    public int    Rack    { get; set; } = 0;
    public int    Slot    { get; set; } = 1;
    /// <summary>Transport + PDU negotiate timeout for one pass.</summary>
    public int TimeoutMs { get; set; } = 3000;

    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.SiemensS7;

    public override string Describe() => $"{Host}:{Port} · {CpuType} rack {Rack} slot {Slot}";
}

/// <summary>EtherNet/IP + CIP explicit messaging: Logix-family PLCs,
/// tags read and written by symbolic name.</summary>
public sealed class EtherNetIpSettings : DeviceSettings
{
    public string Host { get; set; } = "192.168.1.10";
    /// <summary>Route to the processor, e.g. <c>1,0</c>.</summary>
    public string Path { get; set; } = "1,0";
    public string PlcType { get; set; } = "ControlLogix";
    public int    TimeoutMs { get; set; } = 5000;

    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.EtherNetIp;

    public override string Describe() => string.IsNullOrWhiteSpace(Path)
        ? Host + " · " + PlcType
        : $"{Host} · {PlcType} path {Path}";
}

/// <summary>MQTT subscribe device (read-only tag source): subscribes to its
/// tags' topics on one broker and ingests each matching message.</summary>
public sealed class MqttSubscribeSettings : DeviceSettings
{
    public string BrokerHost { get; set; } = "localhost";
    public int    BrokerPort { get; set; } = 1883;
    public string Username   { get; set; } = "";
    public bool   UseTls     { get; set; }
    /// <summary>MQTT ClientId for this subscriber.
    /// </summary>
    public string ClientId   { get; set; } = "";
    /// <summary>Seconds with no matching message before the device is
    /// considered stale.</summary>
    public int    StaleAfterSec { get; set; } = 300;

    [JsonIgnore]
    public override DeviceProtocol Protocol => DeviceProtocol.MqttSubscribe;

    public override string Describe() => $"mqtt{(UseTls ? "s" : "")}://{BrokerHost}:{BrokerPort}";
}

/// <summary>
/// Polymorphic JSON converter for the <see cref="DeviceSettings"/> union,
/// and the single source of truth for the protocol name ↔ type mapping.
/// Unknown protocol names fail visibly rather than being dropped.
/// </summary>
public sealed class DeviceSettingsJsonConverter : JsonConverter<DeviceSettings>
{
    internal const string TrimSafe = "Every settings type is registered through Add<T>, whose DynamicallyAccessedMembers annotation keeps its constructors and properties when the WebAssembly client is trimmed.";
    private static readonly Dictionary<string, Type> ByName = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Type, string> ByType = [];

    static DeviceSettingsJsonConverter()
    {
        Add<ModbusTcpSettings> ("ModbusTcp");
        Add<ModbusRtuSettings> ("ModbusRtu");
        Add<OpcUaSettings>     ("OpcUa");
        Add<InternalSettings>  ("Internal");
        Add<SiemensS7Settings>   ("SiemensS7");
        Add<EtherNetIpSettings>  ("EtherNetIp");
        Add<MqttSubscribeSettings>("MqttSubscribe");
    }

    private static void Add<[DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicConstructors
        | DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        string name) where T : DeviceSettings
    {
        ByName[name]       = typeof(T);
        ByType[typeof(T)]  = name;
    }

    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(DeviceSettings);

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = TrimSafe)]
    public override DeviceSettings? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;

        using var doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new JsonException("Device settings must be a JSON object.");

        string? name = null;
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Name.Equals("protocol", StringComparison.OrdinalIgnoreCase)
                && prop.Value.ValueKind == JsonValueKind.String)
            {
                name = prop.Value.GetString();
                break;
            }
        }

        if (name is null)
            throw new JsonException("Device settings need a \"protocol\" (e.g. \"ModbusTcp\").");

        if (!ByName.TryGetValue(name, out var type))
            throw new JsonException(
                $"Unknown device protocol \"{name}\". Use one of {string.Join(", ", ByName.Keys)}.");

        // Re-read the object through the mapped concrete type.
        return (DeviceSettings?)JsonSerializer.Deserialize(doc.RootElement, type, options);
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = TrimSafe)]
    public override void Write(Utf8JsonWriter writer, DeviceSettings value, JsonSerializerOptions options)
    {
        using var doc = JsonSerializer.SerializeToDocument(value, value.GetType(), options);

        writer.WriteStartObject();
        // The discriminator comes first; any other "protocol" property is
        // skipped.
        writer.WriteString("protocol", ByType[value.GetType()]);
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (!prop.Name.Equals("protocol", StringComparison.OrdinalIgnoreCase))
                prop.WriteTo(writer);
        writer.WriteEndObject();
    }
}
