namespace ModbusDatalogger.Server.Historian;

/// <summary>Snapshot of the historian writer's counters.</summary>
public sealed class HistorianWriterStats
{
    public int QueueDepth { get; init; }
    public int RetryBacklog { get; init; }
    public long TotalRows { get; init; }
    public long WrittenLastHour { get; init; }
}
