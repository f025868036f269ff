using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>How a tag's raw value is typed on the device and on the wire.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<TagDataType>))]
public enum TagDataType
{ Int16, UInt16, Int32, UInt32, Int64, UInt64, Float32, Float64, Bool, Bcd16, Bcd32, String }
