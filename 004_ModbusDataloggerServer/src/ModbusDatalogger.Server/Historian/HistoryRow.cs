namespace ModbusDatalogger.Server.Historian;

/// <summary>One stored row of TagHistory; Ts in epoch milliseconds (UTC).</summary>
public readonly record struct HistoryRow(int TagId, long Ts, double? Value, byte Quality);
