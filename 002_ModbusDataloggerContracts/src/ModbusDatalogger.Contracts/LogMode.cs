/*
 * Declares three logging modes, which System.Text.Json writes and reads by name.
 */
using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<LogMode>))]
public enum LogMode
{ Disabled, Periodic, OnChange }
