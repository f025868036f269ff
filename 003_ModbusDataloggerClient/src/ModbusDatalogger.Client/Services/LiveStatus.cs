namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Server status snapshot, carried by poll responses and pushed by the live hub.
/// </summary>
public class LiveStatus
{
    public bool IsPolling { get; set; }

    public bool IsConnected { get; set; }

    public DateTime? LastPollTime { get; set; }

    public long TotalRecordsLogged { get; set; }

    public string StatusMessage { get; set; } = "";

    public List<ConnectionStatus> Connections { get; set; } = new();
}
