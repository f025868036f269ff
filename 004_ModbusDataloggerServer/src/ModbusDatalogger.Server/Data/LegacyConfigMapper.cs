/*
 * Converts between the legacy per-device configuration DTOs and the Device/Tag model, in both
 * directions. The legacy DTOs carry their transport, data type, endianness and register fields as
 * strings. Import uses ToSettings and ProtocolOf for the device, and ApplyRegister plus
 * SanitizeTagName and UniqueName for each register. Export goes through ToLegacy, which orders the
 * tags and calls ToLegacyRegister for each one. On import the legacy data type and endianness are
 * split into a TagDataType and a ByteOrder, and on export they are folded back using one
 * endianness decision for the whole device. The class holds no state of its own.
 */
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Data;

/// <summary>
/// v1 Legacy DeviceConfiguration ⇄ v2 (Device + Tag) mapping. The legacy JSON format stays
/// identical so old files import/export unchanged.
/// </summary>
public static class LegacyConfigMapper
{
    // ---------------- enums / type strings ----------------

    public static (TagDataType Type, ByteOrder Order) MapDataType(string? legacyType, string? endianness, string registerType)
    {
        // Coil and discrete-input tables are single bits, so they become Bool whatever the legacy
        // data type says; ABCD is only a neutral order for them.
        if (registerType is "Coil" or "DiscreteInput") return (TagDataType.Bool, ByteOrder.ABCD);
        var t = legacyType ?? "Int16";
        // A case-sensitive "Swap" suffix marks byte-swapped variants, and t[..^4] strips it, e.g.
        // "Float32Swap" becomes "Float32".
        var swap = t.EndsWith("Swap", StringComparison.Ordinal);
        var baseType = swap ? t[..^4] : t;
        // Endianness picks the word order and the suffix picks byte swapping: big-endian gives
        // ABCD, or BADC when swapped, and "LittleEndian" in any case gives CDAB, or DCBA when
        // swapped. Null or any other value counts as big-endian.
        var order = string.Equals(endianness, "LittleEndian", StringComparison.OrdinalIgnoreCase)
            ? swap ? ByteOrder.DCBA : ByteOrder.CDAB
            : swap ? ByteOrder.BADC : ByteOrder.ABCD;
        // Unlisted or misspelled base names fall back to Int16, the same result as "Int16" itself.
        var type = baseType switch
        {
            "UInt16" => TagDataType.UInt16,
            "Int32" => TagDataType.Int32,
            "UInt32" => TagDataType.UInt32,
            "Float32" => TagDataType.Float32,
            "Int64" => TagDataType.Int64,
            "Float64" => TagDataType.Float64,
            "Boolean" => TagDataType.Bool,
            _ => TagDataType.Int16,
        };
        return (type, order);
    }

    public static string ToLegacyDataType(TagDataType type, ByteOrder order)
    {
        // BADC and DCBA are the orders that carry a byte swap, the reverse of the suffix handling
        // in MapDataType. Word order is not encoded in this string; ToLegacy carries it in the
        // device Endianness field.
        var swap = order is ByteOrder.BADC or ByteOrder.DCBA;
        var baseStr = type switch
        {
            TagDataType.Bool => "Boolean",
            TagDataType.Int16 => "Int16",
            TagDataType.UInt16 or TagDataType.UInt16 or TagDataType.UInt16 => "UInt16",
            TagDataType.Int32 => "Int32",
            TagDataType.UInt32 or TagDataType.UInt32 => "UInt32",
            TagDataType.Float32 => "Float32",
            TagDataType.Int64 or TagDataType.Int64 => "Int64",
            TagDataType.Float64 => "Float64",
            _ => "Int16",
        };
        // Swap suffix only exists for multi-register types; single-register strings ignore Order.
        return swap && baseStr is not ("Boolean" or "Int16" or "UInt16") ? baseStr + "Swap" : baseStr;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so null or unrecognised strings become holding
    /// registers.
    /// </summary>
    public static RegisterType MapRegisterType(string? t) => t switch
    {
        "InputRegister" => RegisterType.InputRegister,
        "Coil" => RegisterType.Coil,
        "DiscreteInput" => RegisterType.DiscreteInput,
        _ => RegisterType.HoldingRegister,
    };

    // ---------------- polling interval ----------------

    public static int IntervalMs(int value, string? unit) => (int)Math.Clamp(unit?.ToLowerInvariant() switch
    {
        "sec" => (long)value * 1000,
        "min" => (long)value * 60_000,
        "hr" => (long)value * 3_600_000,
        _ => value,
    }, 100, 86_400_000);

    /// <summary>v2 interval (always ms) → v1's nicest value+unit pair for round-tripping.</summary>
    public static (int Value, string Unit) SplitInterval(int ms)
    {
        // Units are checked from largest to smallest so the biggest whole unit wins: 7,200,000
        // gives (2, "hr"), 120,000 gives (2, "min") and 90,000 gives (90, "sec"). Zero divides
        // evenly, giving (0, "hr").
        if (ms % 3_600_000 == 0) return (ms / 3_600_000, "hr");
        if (ms % 60_000 == 0) return (ms / 60_000, "min");
        if (ms % 1_000 == 0) return (ms / 1_000, "sec");
        // Values that are not whole seconds stay in ms, e.g. 1500 gives (1500, "ms"). IntervalMs
        // treats "ms" as raw milliseconds, so the pair reads back to the same value.
        return (ms, "ms");
    }

    // ---------------- transport ⇄ settings ----------------

    public static DeviceSettings ToSettings(DeviceConfigDto c) => c.Transport?.ToLowerInvariant() switch
    {
        "rtu" => new ModbusRtuSettings
        {
            Link = RtuLink.Serial,
            SerialPort = c.SerialPort,
            BaudRate = c.BaudRate > 0 ? c.BaudRate : 9600,
            Parity = c.Parity?.ToLowerInvariant() switch { "even" => SerialParity.Even, "odd" => SerialParity.Odd, _ => SerialParity.None },
            StopBits = c.StopBits == 2 ? 2 : 1,
            UnitId = c.UnitIdentifier,
            Host = c.IpAddress, Port = c.Port,   // preserved for round-trip
        },
        "rtuovertcp" => new ModbusRtuSettings
        {
            Link = RtuLink.TcpGateway,
            Host = c.IpAddress, Port = c.Port, UnitId = c.UnitIdentifier,
        },
        "opcua" => new OpcUaSettings { EndpointUrl = c.OpcUaEndpoint, Username = c.OpcUaUsername },
        _ => new ModbusTcpSettings { Host = c.IpAddress, Port = c.Port, UnitId = c.UnitIdentifier },
    };

    /// <summary>
    /// Uses the same case-insensitive transport matching as ToSettings, so the protocol agrees with
    /// the settings subtype; null or unknown transports mean Modbus TCP.
    /// </summary>
    public static DeviceProtocol ProtocolOf(string? transport) => transport?.ToLowerInvariant() switch
    {
        "rtu" or "rtuovertcp" => DeviceProtocol.ModbusRtu,
        "opcua" => DeviceProtocol.OpcUa,
        _ => DeviceProtocol.ModbusTcp,
    };

    // ---------------- register <-> tag ----------------

    /// <summary>Apply a legacy register's fields onto an (existing or new) tag.</summary>
    public static void ApplyRegister(RegisterDefinitionDto r, string? endianness, int deviceIntervalMs, Tag t)
    {
        // Overwrites every listed field of the tag, so importing over an existing tag replaces its
        // earlier values. BitIndex is cleared and logging is reset to periodic at the device
        // interval.
        var regType = MapRegisterType(r.RegisterType);
        var (dataType, order) = MapDataType(r.DataType, endianness, r.RegisterType);
        t.RegisterType = regType;
        // Addresses outside the 16-bit Modbus range are clamped into 0..65535 rather than
        // rejected.
        t.Address = Math.Clamp(r.RegisterAddress, 0, 65535);
        t.BitIndex = null;
        t.NodeId = r.NodeId ?? "";
        t.DataType = dataType;
        t.ByteOrder = order;
        // Null units become empty, and both unit and colour are cut to 20 characters.
        t.Unit = Trunc(r.Unit ?? "", 20);
        // Scaling is switched on only when the legacy pair differs from identity (gain 1, offset
        // 0). Gain and offset are stored either way, and ToLegacyRegister writes identity back
        // when scaling is off.
        var scaled = r.ScaleFactor != 1 || r.Offset != 0;
        t.ScalingType = scaled ? ScalingType.ScaleOffset : ScalingType.None;
        t.Gain = r.ScaleFactor;
        t.Offset = r.Offset;
        t.SortOrder = r.DisplayOrder;
        t.Decimals = Math.Clamp(r.Decimals, 0, 10);
        t.TileColor = Trunc(r.Color ?? "", 20);
        t.TileFontSize = r.FontSize;
        // Null or unknown tile sizes fall back to "medium".
        t.TileSize = r.TileSize is "small" or "medium" or "large" or "wide" ? r.TileSize! : "medium";
        // The writable flag yields read-write access only when TagRules.IsWritableTable accepts
        // the register table.
        t.Access = r.Writable && TagRules.IsWritableTable(regType) ? TagAccess.ReadWrite : TagAccess.ReadOnly;
        t.WriteMin = r.WriteMin;
        t.WriteMax = r.WriteMax;
        t.LogMode = LogMode.Periodic;
        t.LogIntervalMs = deviceIntervalMs;
    }

    public static string SanitizeTagName(string? name, int fallbackId)
    {
        // Legacy names are also CSV header keys → no commas/control chars; '_' prefix is reserved.
        var n = (name ?? "").Replace(',', ' ').Trim();
        // Control characters are removed after trimming. A name that was only whitespace or
        // control characters therefore ends up empty and becomes Tag{fallbackId}.
        n = new string(n.Where(c => !char.IsControl(c)).ToArray());
        // A leading underscore is kept but prefixed, so "_raw" becomes "Tag_raw".
        if (n.StartsWith('_')) n = "Tag" + n;
        if (n.Length == 0) n = $"Tag{fallbackId}";
        return Trunc(n, 100);
    }

    /// <summary>Append _2, _3… until the value is free.</summary>
    public static string UniqueName(string preferred, Func<string, bool> taken)
    {
        // The unsuffixed name is tried first, and suffixes start at _2. The base is shortened so
        // that base plus suffix still fits in 100 characters: a taken 100-character name becomes
        // its first 98 characters plus "_2". The loop ends only when taken returns false.
        var name = Trunc(preferred, 100);
        var i = 2;
        while (taken(name))
        {
            var suffix = "_" + i;
            name = Trunc(preferred, 100 - suffix.Length) + suffix;
            i++;
        }
        return name;
    }

    /// <summary>
    /// Counts UTF-16 chars; strings already short enough are returned as they are.
    /// </summary>
    public static string Trunc(string s, int max) => s.Length <= max ? s : s[..max];

    // ---------------- v2 → legacy DTO (for export) ----------------

    public static DeviceConfigDto ToLegacy(Device d, IEnumerable<Tag> tags, Func<string, string> mask)
    {
        var s = d.GetSettings();
        // Ordering by Id after SortOrder keeps the export order deterministic when sort orders
        // tie.
        var ordered = tags.OrderBy(t => t.SortOrder).ThenBy(t => t.Id).ToList();
        // The device is exported as little-endian only if it has tags and every tag uses a
        // word-swapped order (CDAB or DCBA). A mix of orders, or no tags, exports as big-endian.
        var le = ordered.Count > 0 && ordered.All(t => t.ByteOrder is ByteOrder.CDAB or ByteOrder.DCBA);
        var (iv, unit) = SplitInterval(d.DefaultScanRateMs);
        // The stored secret reaches the DTO only through the caller-supplied mask function.
        var dto = new DeviceConfigDto
        {
            Id = d.Id,
            DeviceName = d.Name,
            IsActive = d.IsEnabled,
            PollingFrequencyValue = iv,
            PollingUnit = unit,
            Endianness = le ? "LittleEndian" : "BigEndian",
            OpcUaPassword = mask(d.Secret),
        };
        switch (s)
        {
            case ModbusTcpSettings tcp:
                dto.Transport = "Tcp";
                dto.IpAddress = tcp.Host;
                dto.Port = tcp.Port;
                // The unit id is clamped to 0..255 before the byte cast so the cast cannot wrap.
                dto.UnitIdentifier = (byte)Math.Clamp(tcp.UnitId, 0, 255);
                break;
            // This case must come before the general RTU case, because both match
            // ModbusRtuSettings and the switch takes the first match.
            case ModbusRtuSettings rtu when rtu.Link == RtuLink.TcpGateway:
                dto.Transport = "RtuOverTcp";
                dto.IpAddress = rtu.Host;
                dto.Port = rtu.Port;
                dto.UnitIdentifier = (byte)Math.Clamp(rtu.UnitId, 0, 255);
                break;
            case ModbusRtuSettings rtu:
                dto.Transport = "Rtu";
                dto.SerialPort = rtu.SerialPort;
                dto.BaudRate = rtu.BaudRate;
                dto.Parity = rtu.Parity.ToString();
                dto.StopBits = rtu.StopBits;
                dto.UnitIdentifier = (byte)Math.Clamp(rtu.UnitId, 0, 255);
                // Serial RTU also exports host and port, matching what ToSettings keeps for the
                // round trip.
                dto.IpAddress = rtu.Host;
                dto.Port = rtu.Port;
                break;
            case OpcUaSettings opc:
                dto.Transport = "OpcUa";
                dto.OpcUaEndpoint = opc.EndpointUrl;
                dto.OpcUaUsername = opc.Username;
                break;
        }
        dto.Registers = ordered.Select(t => ToLegacyRegister(t, le)).ToList();
        return dto;
    }

    public static RegisterDefinitionDto ToLegacyRegister(Tag t, bool deviceLittleEndian)
    {
        // For a little-endian device the Endianness field already carries the word order, so CDAB
        // becomes ABCD and DCBA becomes BADC, leaving only the byte swap for the data type string.
        // Re-importing with "LittleEndian" restores the original order through MapDataType. For
        // big-endian devices the order passes through unchanged.
        var order = deviceLittleEndian
            ? t.ByteOrder switch { ByteOrder.CDAB => ByteOrder.ABCD, ByteOrder.DCBA => ByteOrder.BADC, var o => o }
            : t.ByteOrder;
        return new RegisterDefinitionDto
        {
            Id = t.Id,
            RegisterAddress = t.Address,
            RegisterCount = TagRules.WordCount(t.DataType, t.Length),
            RegisterType = t.RegisterType.ToString(),
            DataType = ToLegacyDataType(t.DataType, order),
            NodeId = t.NodeId,
            TagName = t.Name,
            Unit = t.Unit,
            ScaleFactor = t.ScalingType == ScalingType.ScaleOffset ? t.Gain : 1.0,
            Offset = t.ScalingType == ScalingType.ScaleOffset ? t.Offset : 0.0,
            DisplayOrder = t.SortOrder,
            Color = t.TileColor,
            FontSize = t.TileFontSize,
            TileSize = t.TileSize,
            Decimals = t.Decimals,
            Writable = t.Access == TagAccess.ReadWrite,
            WriteMin = t.WriteMin,
            WriteMax = t.WriteMax,
        };
    }
}
