/*
 * Holds one tag's full configuration as the runtime uses it, copied field by field from either the
 * stored entity or the transfer object. All properties are init-only, so a snapshot stays
 * unchanged after it is built. A few derived members compute the register span, whether writes are
 * allowed and the address text for a protocol, so callers do not need the source objects. Both
 * factory methods copy the same list of fields, so a property added here must be added to both.
 */
using System;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>
/// Ein Tag, wie die Laufzeit ihn braucht: übernommen aus der Entität
/// <see cref="Tag"/> oder aus <see cref="TagDto"/>, inklusive Skalierung,
/// Schreibgrenzen und Data-Logging-Feldern.
/// </summary>
public sealed class TagDefinition : IScalingSpec
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int DeviceId { get; init; }
    public bool IsEnabled { get; init; } = true;
    public RegisterType RegisterType { get; init; }
    public int Address { get; init; }
    /// <summary>
    /// Optional bit position, passed to ModbusAddress.Format together with RegisterType and Address
    /// to build the address text.
    /// </summary>
    public int? BitIndex { get; init; }
    /// <summary>
    /// Used as the address text instead of Address for OPC UA and for every protocol that TagRules
    /// marks as symbolic.
    /// </summary>
    public string NodeId { get; init; } = "";
    public TagDataType DataType { get; init; }
    public ByteOrder ByteOrder { get; init; }
    public int Length { get; init; }
    /// <summary>Eigene Abtastrate des Tags in ms; null = Gerätetakt.</summary>
    public int? ScanRateMs { get; init; }
    public ScalingType ScalingType { get; init; }
    public double RawLow { get; init; }
    public double RawHigh { get; init; }
    public double ScaledLow { get; init; }
    public double ScaledHigh { get; init; }
    /// <summary>
    /// The defaults Gain 1, Decimals 2 and IsEnabled true only hold when an instance is built
    /// directly, because both From methods overwrite them with the source values.
    /// </summary>
    public double Gain { get; init; } = 1;
    public double Offset { get; init; }
    public double? ClampLow { get; init; }
    public double? ClampHigh { get; init; }
    public string Unit { get; init; } = "";
    public int Decimals { get; init; } = 2;
    public double? EngLow { get; init; }
    public double? EngHigh { get; init; }
    public TagAccess Access { get; init; }
    /// <summary>
    /// Nullable bounds for written values; this class stores them but does not check any value
    /// against them.
    /// </summary>
    public double? WriteMin { get; init; }
    public double? WriteMax { get; init; }
    public LogMode LogMode { get; init; }
    public int LogIntervalMs { get; init; }
    public double LogDeadband { get; init; }
    public DeadbandMode LogDeadbandMode { get; init; }
    public int LogMaxIntervalSec { get; init; }
    /// <summary>
    /// Copied unchanged from the source; nothing in this class reads it.
    /// </summary>
    public long Version { get; init; }

    /// <summary>
    /// A tag in a bit table always spans 1, whatever its data type; otherwise TagRules.WordCount
    /// derives the span from DataType and Length.
    /// </summary>
    public int Width =>
        TagRules.IsBitTable(RegisterType) ? 1 : TagRules.WordCount(DataType, Length);

    public bool IsString => DataType == TagDataType.String;
    /// <summary>
    /// True only for TagAccess.ReadWrite; every other access value counts as read-only.
    /// </summary>
    public bool Writable => Access == TagAccess.ReadWrite;

    /// <summary>Adresse als Text: bei OPC UA die NodeId, sonst die Modbus-Adresse.</summary>
    public string AddressText(DeviceProtocol protocol) =>
        protocol == DeviceProtocol.OpcUa || TagRules.UsesSymbolicAddress(protocol)
            ? NodeId
            : ModbusAddress.Format(RegisterType, Address, BitIndex, AddressStyle.Modicon);

    /// <summary>
    /// Sets every property from the entity, so none of the initializer defaults survive.
    /// </summary>
    public static TagDefinition From(Tag t) => new()
    {
        Id = t.Id, Name = t.Name, DeviceId = t.DeviceId, IsEnabled = t.IsEnabled,
        RegisterType = t.RegisterType, Address = t.Address, BitIndex = t.BitIndex,
        NodeId = t.NodeId, DataType = t.DataType, ByteOrder = t.ByteOrder,
        Length = t.Length, ScanRateMs = t.ScanRateMs,
        ScalingType = t.ScalingType, RawLow = t.RawLow, RawHigh = t.RawHigh,
        ScaledLow = t.ScaledLow, ScaledHigh = t.ScaledHigh, Gain = t.Gain,
        Offset = t.Offset, ClampLow = t.ClampLow, ClampHigh = t.ClampHigh,
        Unit = t.Unit, Decimals = t.Decimals, EngLow = t.EngLow, EngHigh = t.EngHigh,
        Access = t.Access, WriteMin = t.WriteMin, WriteMax = t.WriteMax,
        LogMode = t.LogMode, LogIntervalMs = t.LogIntervalMs,
        LogDeadband = t.LogDeadband, LogDeadbandMode = t.LogDeadbandMode,
        LogMaxIntervalSec = t.LogMaxIntervalSec, Version = t.Version,
    };

    /// <summary>
    /// Same field list as the entity overload; a field missed in one of them silently keeps its
    /// default in that path only.
    /// </summary>
    public static TagDefinition From(TagDto t) => new()
    {
        Id = t.Id, Name = t.Name, DeviceId = t.DeviceId, IsEnabled = t.IsEnabled,
        RegisterType = t.RegisterType, Address = t.Address, BitIndex = t.BitIndex,
        NodeId = t.NodeId, DataType = t.DataType, ByteOrder = t.ByteOrder,
        Length = t.Length, ScanRateMs = t.ScanRateMs,
        ScalingType = t.ScalingType, RawLow = t.RawLow, RawHigh = t.RawHigh,
        ScaledLow = t.ScaledLow, ScaledHigh = t.ScaledHigh, Gain = t.Gain,
        Offset = t.Offset, ClampLow = t.ClampLow, ClampHigh = t.ClampHigh,
        Unit = t.Unit, Decimals = t.Decimals, EngLow = t.EngLow, EngHigh = t.EngHigh,
        Access = t.Access, WriteMin = t.WriteMin, WriteMax = t.WriteMax,
        LogMode = t.LogMode, LogIntervalMs = t.LogIntervalMs,
        LogDeadband = t.LogDeadband, LogDeadbandMode = t.LogDeadbandMode,
        LogMaxIntervalSec = t.LogMaxIntervalSec, Version = t.Version,
    };
}
