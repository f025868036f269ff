/*
 * Lists four scaling choices, which System.Text.Json serializes as names rather than integers.
 */
using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<ScalingType>))]
public enum ScalingType
{ None, Linear, ScaleOffset, SquareRoot }
