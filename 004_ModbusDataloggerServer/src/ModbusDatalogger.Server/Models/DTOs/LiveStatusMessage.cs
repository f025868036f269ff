/*
 * Builds the status payload for the live-status channel and the live poll response. It copies
 * polling state, the historian's row total and every source's connection status into one
 * serialisable object.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

using Server.Historian;
using Server.Services;

/// Payload for the live-status channel.
public class LiveStatusMessage
{
    public bool IsPolling { get; set; }
    public bool IsConnected { get; set; }
    public string StatusMessage { get; set; } = "";
    public DateTime? LastPollTime { get; set; }
    public long TotalRecordsLogged { get; set; }

    /// Every source's status for the multi-source badge strip;
    /// empty when nothing is configured.
    public List<ConnectionStatusDto> Connections { get; set; } = new();

    /// <summary>
    /// Each value is read from the control service and the writer when this runs, so the message is
    /// a snapshot. Connections becomes a new list sorted by ConfigId, so the badges keep a stable
    /// order whatever order the dictionary yields.
    /// </summary>
    public static LiveStatusMessage From(IPollingControlService control, IHistorianWriter writer) =>
        new()
        {
            IsPolling = control.IsPolling,
            IsConnected = control.IsConnected,
            StatusMessage = control.StatusMessage,
            LastPollTime = control.LastPollTime,
            TotalRecordsLogged = writer.Stats.TotalRows,
            Connections = control.Connections.Values.OrderBy(c => c.ConfigId).ToList()
        };
}

public class LivePollResponse
{
    public long Layout { get; set; }
    public LiveStatusMessage? Status { get; set; }
    public ModbusDatalogger.Contracts.LiveDeltaDto Delta { get; set; } = new();
}
