using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>Device connection. Disabled/Unlicensed/Starting are pre-connection;
/// Online = polling & writes OK; Degraded = some reads failing or stale;
/// Offline = repeated failures (re-probing).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DeviceRuntimeState>))]
public enum DeviceRuntimeState
{ Disabled, Starting, Online, Degraded, Offline, Unlicensed }
