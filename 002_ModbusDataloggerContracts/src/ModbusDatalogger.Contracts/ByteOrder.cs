using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>How multi-byte / multi-word values are assembled from the raw
/// response bytes.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ByteOrder>))]
public enum ByteOrder
{ ABCD, CDAB, BADC, DCBA }
