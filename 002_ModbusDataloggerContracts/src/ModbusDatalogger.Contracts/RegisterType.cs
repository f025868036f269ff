/*
 * Lists four register kinds, which System.Text.Json serializes as member names.
 */
using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<RegisterType>))]
public enum RegisterType
{ HoldingRegister, InputRegister, Coil, DiscreteInput }
