using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>How the on-change threshold is interpreted.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DeadbandMode>))]
public enum DeadbandMode
{ Absolute, Percent }
