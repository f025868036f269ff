/*
 * Defines two tag access levels, which System.Text.Json reads and writes as names.
 */
using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<TagAccess>))]
public enum TagAccess
{ ReadOnly, ReadWrite }
