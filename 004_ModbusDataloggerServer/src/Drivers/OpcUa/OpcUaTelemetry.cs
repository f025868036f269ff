using Opc.Ua;

namespace ModbusDatalogger.Server.Drivers.OpcUa;

/// <summary>Telemetry context requested by the OPC Foundation stack.</summary>
/// <remarks>
/// An explicit context with an empty logging configuration, so the stack adds no logging providers of
/// its own - the driver's own ILogger records the session lifecycle.
/// </remarks>
internal static class OpcUaTelemetry
{
    public static readonly ITelemetryContext Context =
        DefaultTelemetry.Create(static _ => { });
}
