namespace ModbusDatalogger.Server.Historian;

/// <summary>One logged value of a tag: epoch milliseconds (UTC), engineering value (null = no value) and quality.</summary>
public readonly record struct Sample(int TagId, long Ts, double? Value, byte Quality);
