using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>ModbusRtu device link. Serial speaks RTU framing over a serial
/// port; TcpGateway speaks to a gateway endpoint over TCP.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RtuLink>))]
public enum RtuLink
{ Serial, TcpGateway }

/// <summary>Serial line parity.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SerialParity>))]
public enum SerialParity
{ None, Even, Odd }
