namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>Full device status snapshot pushed live over SignalR.</summary>
public class DeviceStatusDto
{
    public bool IsPolling         { get; set; }
    public bool IsConnected       { get; set; }
    public DateTime? LastPollTime { get; set; }
    public int? PollIntervalMs    { get; set; }
    public string? DeviceName     { get; set; }
    public string? IpAddress      { get; set; }
    public int? Port              { get; set; }
    public long TotalRecordsLogged { get; set; }
    public string StatusMessage   { get; set; } = "Idle";

    /// <summary>Latest value per tag across every connection, for the dashboard's live cards.</summary>
    public List<LiveDataPoint> LiveData { get; set; } = new();
    public List<ConnectionStatusDto> Connections { get; set; } = new();
}

public class ConnectionStatusDto
{
    public int ConfigId               { get; set; }
    public string DeviceName          { get; set; } = "";
    public string Endpoint            { get; set; } = "";
    /// <summary>&quot;Tcp&quot; or &quot;Serial&quot;; endpoint is host:port or port@baud,data,parity,stop.</summary>
    public string Transport           { get; set; } = "Tcp";
    public bool   IsConnected         { get; set; }
    public DateTime? LastPollTime     { get; set; }
    public int    IntervalMs          { get; set; }
    public int    RegisterCount       { get; set; }
    public DateTime? LastSuccessTime  { get; set; }
    public string? LastError          { get; set; }
    public int    ConsecutiveFailures { get; set; }
    public long   TotalPolls          { get; set; }
    public long   FailedPolls         { get; set; }
    public int    GoodTags            { get; set; }
    public int    BadTags             { get; set; }
    /// <summary>Tag name to the current exception code of that tag's register(s).</summary>
    public Dictionary<string,string> TagErrors { get; set; } = new();
    public string StatusMessage       { get; set; } = "";
    // Scheduler telemetry from the deterministic timed path (0 when untimed).
    public double LastPollMs          { get; set; }
    public int    RequestsPerPoll     { get; set; }
    public int    ScanClasses         { get; set; }
    public long   Overruns            { get; set; }
    public double MaxLatenessMs       { get; set; }
    public double LatenessP99Ms       { get; set; }
}

/// <summary>A single live data point for the dashboard chart.</summary>
public class LiveDataPoint
{
    public string TagName  { get; set; } = "";
    public string Unit     { get; set; } = "";
    public double Value    { get; set; }
    public DateTime Timestamp { get; set; }
    public int ConfigId    { get; set; }
    public int TagId       { get; set; }
    /// <summary>Good | Stale | Error.</summary>
    public string Quality  { get; set; } = "Good";
    /// <summary>Text-tag value (string/float-as-text); null for numeric tags.</summary>
    public string? Text    { get; set; }
}
