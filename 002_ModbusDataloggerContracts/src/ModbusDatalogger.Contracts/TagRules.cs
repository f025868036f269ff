using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ModbusDatalogger.Contracts;

/// <summary>
/// Validation rules and helpers for <see cref="TagDto"/>.
/// </summary>
public static class TagRules
{
    public const int MaxNameLength = 100;
    public const int MaxStringLength = 250;
    public const string SystemPrefix = "_";

    /// <summary>Data types offered to the user, in selection order.</summary>
    public static readonly TagDataType[] RegisterDataTypes =
    [
        TagDataType.Int16, TagDataType.UInt16, TagDataType.Int32, TagDataType.UInt32,
        TagDataType.Int64, TagDataType.UInt64, TagDataType.Float32, TagDataType.Float64,
        TagDataType.Bool, TagDataType.Bcd16, TagDataType.Bcd32, TagDataType.String,
    ];

    /// <summary>Data types supported for OPC UA tags.</summary>
    public static readonly TagDataType[] OpcUaDataTypes =
    [
        TagDataType.Float64, TagDataType.Float32, TagDataType.Int16, TagDataType.UInt16,
        TagDataType.Int32, TagDataType.UInt32, TagDataType.Int64, TagDataType.UInt64,
        TagDataType.Bool, TagDataType.String,
    ];

    /// <summary>Data types a calculated or memory tag can be.</summary>
    public static readonly TagDataType[] InternalDataTypes =
        [TagDataType.Float64, TagDataType.Bool, TagDataType.Int32];

    /// <summary>Validation error for a tag name, or null when it is valid.</summary>
    public static string? ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Tag name is required.";
        }

        if (name.Length > MaxNameLength)
        {
            return $"Tag name must be at most {MaxNameLength} characters.";
        }

        if (name != name.Trim())
        {
            return "Tag name must not start or end with spaces.";
        }

        if (name.StartsWith(SystemPrefix, StringComparison.Ordinal))
        {
            return "Tag names starting with '_' are reserved for system tags.";
        }

        if (name.Contains(','))
        {
            return "Tag names cannot contain commas.";
        }

        if (name.Any(char.IsControl))
        {
            return "Tag name contains invalid characters.";
        }

        return null;
    }

    /// <summary>Contiguous 16-bit words a type occupies. Strings count <c>length</c> characters
    /// (two per word).</summary>
    public static int WordCount(TagDataType type, int length = 0) => type switch
    {
        TagDataType.Int32 or TagDataType.UInt32 or TagDataType.Float32 or TagDataType.Bcd32 => 2,
        TagDataType.Int64 or TagDataType.UInt64 or TagDataType.Float64 => 4,
        TagDataType.String => Math.Max(1, (Math.Max(length, 1) + 1) / 2),
        _ => 1,
    };

    /// <summary>True for the one-bit-per-address tables (coils, discrete inputs).</summary>
    public static bool IsBitTable(RegisterType t) => t is RegisterType.Coil or RegisterType.DiscreteInput;

    /// <summary>True for tables that can be written (holding registers and coils).</summary>
    public static bool IsWritableTable(RegisterType t)
        => t is RegisterType.HoldingRegister or RegisterType.Coil;

    /// <summary>Tag protocols whose tags are addressed by a symbolic address rather than a
    /// Modbus table + offset.</summary>
    public static bool UsesSymbolicAddress(DeviceProtocol protocol) => protocol
        is DeviceProtocol.EtherNetIp or DeviceProtocol.SiemensS7
        or DeviceProtocol.MqttSubscribe or DeviceProtocol.Internal;

    /// <summary>The data types a tag's protocol supports.</summary>
    public static IReadOnlyList<TagDataType> AllowedDataTypes(DeviceProtocol protocol, RegisterType table) => protocol switch
    {
        DeviceProtocol.MqttSubscribe => MqttSources.DataTypes,
        DeviceProtocol.EtherNetIp => LogixTags.DataTypes,
        DeviceProtocol.SiemensS7 => S7Addresses.DataTypes,
        // Calculated and memory tags.
        DeviceProtocol.Internal => InternalDataTypes,
        DeviceProtocol.OpcUa => OpcUaDataTypes,
        _ => IsBitTable(table) ? [TagDataType.Bool] : RegisterDataTypes,
    };

    /// <summary>Numeric (non-String) data types — the ones scaling, deadband and engineering
    /// ranges apply to.</summary>
    public static bool IsNumeric(TagDataType t) => t != TagDataType.String;

    /// <summary>Validate a tag. Returns human-readable problems; empty means valid.</summary>
    public static List<string> Validate(TagDto t, DeviceProtocol protocol)
    {
        List<string> issues = [];

        string? nameError = ValidateName(t.Name);
        if (nameError is not null)
        {
            issues.Add(nameError);
        }

        if (t.Description.Length > 500)
        {
            issues.Add("Description must be at most 500 characters.");
        }

        if (t.Unit.Length > 20)
        {
            issues.Add("Unit must be at most 20 characters.");
        }

        if (protocol == DeviceProtocol.OpcUa)
        {
            // Address is the remote NodeId string — no offset/range rules.
            if (string.IsNullOrWhiteSpace(t.NodeId))
            {
                issues.Add("Node id is required (e.g. ns=2;s=Tank.Level).");
            }
            else if (t.NodeId.Length > 300)
            {
                issues.Add("Node id must be at most 300 characters.");
            }

            if (!OpcUaDataTypes.Contains(t.DataType))
            {
                issues.Add($"{t.DataType} is not supported for OPC UA tags.");
            }
        }
        else if (protocol == DeviceProtocol.Internal)
        {
            // Calculated and memory tags: the expression lives in NodeId.
            if (!InternalTags.TryParse(t.NodeId, out InternalTagDefinition internalDef, out string internalError))
            {
                issues.Add(internalError);
            }
            else
            {
                if (InternalTags.References(t.NodeId).Contains(t.Name, StringComparer.OrdinalIgnoreCase))
                {
                    issues.Add("A calculated tag cannot reference itself.");
                }

                // Only writable definitions may be read-write.
                if (!internalDef.Writable && t.Access == TagAccess.ReadWrite)
                {
                    issues.Add("Expression tags are calculated. Make them read-only (totalisers, counters, run-hours and memory tags can be written).");
                }
            }

            if (!InternalDataTypes.Contains(t.DataType))
            {
                issues.Add("Calculated and memory tags are Float64, Int32 or Bool.");
            }
        }
        else if (protocol == DeviceProtocol.SiemensS7)
        {
            // Address is a symbolic S7 address string; validate its grammar and that the type
            // fits the area.
            if (!S7Addresses.TryParse(t.NodeId, out S7Address s7, out string s7Error))
            {
                issues.Add(s7Error);
            }
            else
            {
                string? s7TypeError = S7Addresses.CheckType(s7, t.DataType);
                if (s7TypeError is not null)
                {
                    issues.Add(s7TypeError);
                }
            }
        }
        else if (protocol == DeviceProtocol.MqttSubscribe)
        {
            // Address is an MQTT source.
            if (!MqttSources.TryParse(t.NodeId, out _, out string topicError))
            {
                issues.Add(topicError);
            }

            if (!MqttSources.DataTypes.Contains(t.DataType))
            {
                issues.Add($"{t.DataType} is not supported for MQTT tags.");
            }

            // Subscribed values only — there is no channel to act on a write.
            if (t.Access == TagAccess.ReadWrite)
            {
                issues.Add("MQTT tags are read-only (subscribed values).");
            }
        }
        else if (protocol == DeviceProtocol.EtherNetIp)
        {
            // Address is a Logix symbolic tag name; validate structure and that the type fits.
            string? tagError = LogixTags.Validate(t.NodeId);
            if (tagError is not null)
            {
                issues.Add(tagError);
            }

            if (!LogixTags.DataTypes.Contains(t.DataType))
            {
                issues.Add($"{t.DataType} is not supported for EtherNet/IP tags.");
            }
        }
        else
        {
            if (t.Address is < 0 or > 65535)
            {
                issues.Add("Address must be 0-65535.");
            }

            int words = IsBitTable(t.RegisterType) ? 1 : WordCount(t.DataType, t.Length);
            if (t.Address + words - 1 > 65535)
            {
                issues.Add("The value runs past the last register (65535).");
            }

            if (IsBitTable(t.RegisterType) && t.DataType != TagDataType.Bool)
            {
                issues.Add(ModbusAddress.TableName(t.RegisterType) + "s hold single bits. Use data type Bool.");
            }

            if (t.BitIndex is < 0 or > 15)
            {
                issues.Add("Bit must be 0-15.");
            }

            if (t.BitIndex is not null && (IsBitTable(t.RegisterType) || t.DataType != TagDataType.Bool))
            {
                issues.Add("Bit addressing needs a Bool tag on a holding or input register.");
            }

            if (t.DataType == TagDataType.String && t.Length is < 1 or > MaxStringLength)
            {
                issues.Add($"String length must be 1 to {MaxStringLength} characters.");
            }

            if (t.Access == TagAccess.ReadWrite && !IsWritableTable(t.RegisterType))
            {
                issues.Add(ModbusAddress.TableName(t.RegisterType) + "s are read-only. Only holding registers and coils can be written.");
            }
        }

        if (t.ScanRateMs is < 100 or > 86400000)
        {
            issues.Add("Scan rate must be between 100 ms and 24 h (or blank for the device default).");
        }

        if (t.ScalingType is ScalingType.Linear or ScalingType.SquareRoot)
        {
            if (t.RawHigh == t.RawLow)
            {
                issues.Add("Raw high must differ from raw low.");
            }

            if (t.ScaledHigh == t.ScaledLow)
            {
                issues.Add("Scaled high must differ from scaled low.");
            }
        }

        if (t.ScalingType == ScalingType.ScaleOffset && t.Gain == 0 && t.Access == TagAccess.ReadWrite)
        {
            issues.Add("A writable tag cannot have a gain of 0.");
        }

        if (t.ClampLow is not null && t.ClampHigh is not null && t.ClampLow > t.ClampHigh)
        {
            issues.Add("Clamp low must not exceed clamp high.");
        }

        if (t.EngLow is not null && t.EngHigh is not null && t.EngLow >= t.EngHigh)
        {
            issues.Add("Engineering low must be below engineering high.");
        }

        if (t.WriteMin is not null && t.WriteMax is not null && t.WriteMin > t.WriteMax)
        {
            issues.Add("Write min must not exceed write max.");
        }

        if (t.Decimals is < 0 or > 10)
        {
            issues.Add("Decimals must be 0-10.");
        }

        if (t.DataType == TagDataType.String && t.LogMode != LogMode.Disabled)
        {
            issues.Add("String tags cannot be logged to the historian. Set logging to Disabled.");
        }

        if (t.LogMode == LogMode.Periodic && t.LogIntervalMs is < 100 or > 86400000)
        {
            issues.Add("Log interval must be between 100 ms and 24 h.");
        }

        if (t.LogMode == LogMode.OnChange)
        {
            if (t.LogDeadband < 0)
            {
                issues.Add("Deadband must not be negative.");
            }

            // Percent deadband needs the engineering span to mean anything; 0% is just "log
            // every change", which needs no range.
            if (t.LogDeadbandMode == DeadbandMode.Percent && t.LogDeadband > 0
                && (t.EngLow is null || t.EngHigh is null))
            {
                issues.Add("A % deadband needs the engineering range (Eng low / Eng high).");
            }

            if (t.LogMaxIntervalSec is < 0 or > 86400)
            {
                issues.Add("Heartbeat must be 0-86400 s.");
            }
        }

        if (t.TileSize is not ("small" or "medium" or "large" or "wide"))
        {
            issues.Add("Tile size must be small, medium, large or wide.");
        }

        return issues;
    }

    /// <summary>Display address for a tag under the chosen protocol: the symbolic address
    /// (<see cref="TagDto.NodeId"/>) for symbolic-address protocols, the Modbus address otherwise.</summary>
    public static string FormatAddress(TagDto t, DeviceProtocol protocol, AddressStyle style = AddressStyle.Modicon)
        => UsesSymbolicAddress(protocol)
            ? t.NodeId
            : ModbusAddress.Format(t.RegisterType, t.Address, t.BitIndex, style);

    /// <summary>Estimated logged rows per day. Pass the device's scan rate so OnChange tags
    /// without their own scan rate fall back to it; other modes estimate zero.</summary>
    public static double EstimateRowsPerDay(TagDto t, int deviceScanRateMs) => t.LogMode switch
    {
        LogMode.Periodic => 86_400_000d / Math.Max(MaxNameLength, t.LogIntervalMs),
        LogMode.OnChange => 86_400_000d / Math.Max(MaxNameLength, t.ScanRateMs ?? deviceScanRateMs),
        _ => 0d,
    };

    public static string FormatNumber(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}
