/*
 * Carries one live poll result: a layout value, a data delta and optional status.
 */
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

public class LivePollResponse
{
    public long Layout { get; set; }

    public LiveDeltaDto Delta { get; set; } = new();

    public LiveStatus? Status { get; set; }
}
