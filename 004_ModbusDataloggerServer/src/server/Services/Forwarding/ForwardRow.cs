namespace ModbusDatalogger.Server.Services.Forwarding;

/// <summary>One sample handed to a forwarding sink; <c>Ts</c> is in Unix milliseconds.</summary>
public readonly record struct ForwardRow(long Ts, string Tag, string Device, string Unit, double? Value, byte Quality);
