namespace ModbusDatalogger.Client.Services;

// --- DTO Models ---

public class ApiResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class ApiResponse<T> : ApiResponse
{
    public T? Data { get; set; }
}

public class DeviceConfig
{
    public int Id { get; set; }
    public string DeviceName { get; set; } = "";
    public string IpAddress { get; set; } = "192.168.1.1";
    public int Port { get; set; } = 502;
    public int UnitIdentifier { get; set; } = 1;
    public int PollingFrequencyValue { get; set; } = 5;
    public string PollingUnit { get; set; } = "sec";
    public string Endianness { get; set; } = "BigEndian";
    public string Transport { get; set; } = "Tcp";
    public string SerialPort { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public string Parity { get; set; } = "None";
    public int StopBits { get; set; } = 1;
    public string OpcUaEndpoint { get; set; } = "";
    public string OpcUaUsername { get; set; } = "";
    public string OpcUaPassword { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public List<RegisterDefinition> Registers { get; set; } = [];
}

public class RegisterDefinition
{
    public int Id { get; set; }
    public int RegisterAddress { get; set; }
    public int RegisterCount { get; set; } = 1;
    public string RegisterType { get; set; } = "HoldingRegister";
    public string DataType { get; set; } = "Int16";
    public string NodeId { get; set; } = "";
    public string TagName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double ScaleFactor { get; set; } = 1;
    public double Offset { get; set; }
    public int DisplayOrder { get; set; }
    public int FontSize { get; set; } = 0;
    public string Color { get; set; } = "";
    public string TileSize { get; set; } = "medium";
    public int Decimals { get; set; } = 2;
    public bool Writable { get; set; } = false;
    public double? WriteMin { get; set; }
    public double? WriteMax { get; set; }
}

public class SimSignal
{
    public int Address { get; set; }
    public string Name { get; set; } = "Signal";
    public string DataType { get; set; } = "Int16";
    public string Generator { get; set; } = "Sine";   // Sine | Ramp | Step | Random | Toggle | Constant
    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public double PeriodSec { get; set; } = 30;
    public string Unit { get; set; } = "";
    public bool Manual { get; set; }
    public double ManualValue { get; set; }
    public double CurrentValue { get; set; }
}

public class SimulatorStatus
{
    public bool Running { get; set; }
    public int Port { get; set; } = 5020;
    public int UnitId { get; set; }
    public DateTime? StartedAt { get; set; }
    public double UptimeSeconds { get; set; }
    public int TickMs { get; set; }
    public string? Message { get; set; }
    public string? Scenario { get; set; }
    public List<SimSignal> Signals { get; set; } = [];
}

public class StoragePolicy
{
    public int RetentionDays { get; set; } = 90;
    public int MaxDatabaseSizeMb { get; set; } = 500;
    public bool AutoRotateEnabled { get; set; } = true;
    public bool ArchiveBeforePurge { get; set; } = true;
    public DateTime? LastRotationAt { get; set; }

    // Scheduled database backup
    public bool BackupEnabled { get; set; } = false;
    public string BackupFolder { get; set; } = "";
    public int BackupHour { get; set; } = 2;
    public int BackupKeepCount { get; set; } = 7;
    public DateTime? LastBackupAt { get; set; }
    public string LastBackupResult { get; set; } = "";
}

public class TestConnectionRequest
{
    public string IpAddress { get; set; } = "";
    public int Port { get; set; } = 502;
    public int UnitIdentifier { get; set; } = 1;
    public int TestRegisterAddress { get; set; }
    public int TestRegisterCount { get; set; } = 1;
    public string Endianness { get; set; } = "BigEndian";
}

public class TestConnectionResult
{
    public bool ModbusConnected { get; set; }
    public bool DatabaseWriteOk { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ModbusError { get; set; }
    public string? DatabaseError { get; set; }
    public double? ElapsedMs { get; set; }
    public string? SampleValue { get; set; }
}

public class DeviceStatus
{
    public bool IsPolling { get; set; }
    public bool IsConnected { get; set; }
    public DateTime? LastPollTime { get; set; }
    public int? PollIntervalMs { get; set; }
    public string? DeviceName { get; set; }
    public string? IpAddress { get; set; }
    public int? Port { get; set; }
    public long TotalRecordsLogged { get; set; }
    public string StatusMessage { get; set; } = "";
    public List<LiveDataPoint> LiveData { get; set; } = [];
    public List<ConnectionStatus> Connections { get; set; } = [];
}

public class ConnectionStatus
{
    public int ConfigId { get; set; }
    public string DeviceName { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public bool IsConnected { get; set; }
    public DateTime? LastPollTime { get; set; }
    public int IntervalMs { get; set; }
    public int RegisterCount { get; set; }
    public string StatusMessage { get; set; } = "";

    // Protocol-level detail and health stats
    public string Transport { get; set; } = "Tcp";
    public DateTime? LastSuccessTime { get; set; }
    public string? LastError { get; set; }
    public int ConsecutiveFailures { get; set; }
    public long TotalPolls { get; set; }
    public long FailedPolls { get; set; }
    public int GoodTags { get; set; }
    public int BadTags { get; set; }
    public double LastPollMs { get; set; }
    public int RequestsPerPoll { get; set; }
    public int ScanClasses { get; set; }
    public long Overruns { get; set; }
    public double MaxLatenessMs { get; set; }
    public double LatenessP99Ms { get; set; }
    /// <summary>Tag id → last read error, for quick "why is this tag bad" lookup.</summary>
    public Dictionary<string, string> TagErrors { get; set; } = new();
}

public class LiveDataPoint
{
    public double Value { get; set; }
    public DateTime Timestamp { get; set; }
    public int ConfigId { get; set; }
    public int TagId { get; set; }
    public string TagName { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Quality { get; set; } = "Good";
    public string? Text { get; set; }
    public bool IsGood => Quality == "Good";
}

public class WhatsAppQrDto
{
    public string Message { get; set; } = "";
    public string? QrBase64 { get; set; }
}

public class WhatsAppStatusDto
{
    public string Status { get; set; } = "disconnected";
    public bool Connected { get; set; }
    public string? User { get; set; }
    public string? Name { get; set; }
    public string? Qr { get; set; }
}

public class ReportSchedule
{
    public int Id { get; set; }
    public string Name { get; set; } = "Daily production report";
    public bool Enabled { get; set; } = true;
    public string Frequency { get; set; } = "Daily";   // Daily | Weekly
    public int Hour { get; set; } = 6;
    public int WeekDay { get; set; } = 1;              // 0=Sun … 6=Sat (weekly)
    public string Format { get; set; } = "Pdf";         // Csv | Excel | Pdf
    public string Aggregation { get; set; } = "1h";     // raw | 1m | 5m | 30m | 1h | 1d
    public string AggregateFunction { get; set; } = "avg"; // avg | min | max | sum | last
    public int PeriodHours { get; set; } = 24;
    public int? ConnectionId { get; set; }
    public int? PresetId { get; set; }
    public string Recipients { get; set; } = "";       // comma-separated registered WhatsApp numbers
    public DateTime? LastRunUtc { get; set; }
    public string LastResult { get; set; } = "";
}

public class MqttSettings
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public string BrokerHost { get; set; } = "";
    public int BrokerPort { get; set; } = 1883;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ClientId { get; set; } = "";
    public bool UseTls { get; set; }
    public string BaseTopic { get; set; } = "torroria/datalogger";
    public int PublishIntervalSec { get; set; } = 5;
    public bool OnlyOnChange { get; set; } = true;
    public bool Retain { get; set; } = true;
    public string PayloadFormat { get; set; } = "Json";   // Json | Sparkplug
    public string SparkplugGroupId { get; set; } = "Torroria";
    public string SparkplugEdgeNodeId { get; set; } = "";
}

public class MqttStatus
{
    public bool Connected { get; set; }
    public DateTime? LastPublishUtc { get; set; }
    public long PublishedCount { get; set; }
    public string? LastError { get; set; }
}

public class SecuritySettings
{
    public int Id { get; set; }
    public bool RequireESignature { get; set; }
}

public class ApiKeyInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Role { get; set; } = "Viewer";
    public bool Enabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}

public class OeeSettings
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public string LineName { get; set; } = "Line 1";
    public string RunningTag { get; set; } = "";
    public string CountTag { get; set; } = "";
    public string RejectTag { get; set; } = "";
    public double IdealRatePerMin { get; set; } = 60;
    public int MinStopSeconds { get; set; } = 60;
    public int CounterBits { get; set; }
    public string CounterMode { get; set; } = "Total"; // Total | PerScan
    public double TargetOee { get; set; } = 0.85;
}

/// <summary>A planned stop window (shift / break / changeover).</summary>
public class PlannedWindow
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Label { get; set; } = "";
}

public class OeeStatus
{
    public bool Enabled { get; set; }
    public string LineName { get; set; } = "";
    public int WindowHours { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public double Availability { get; set; }   // 0..1, of operating time
    public double Performance { get; set; }    // 0..1, capped at 1
    public double Quality { get; set; }        // 0..1
    public double Oee { get; set; }            // 0..1 = A × P × Q
    public double PerformanceRaw { get; set; } // 0..1, uncapped — shows rate overrun
    public double Teep { get; set; }           // 0..1 = OEE × loading
    public double TargetOee { get; set; }      // 0..1 configured target (0 = not set)
    public bool RateOverrun { get; set; }      // actual rate > ideal rate
    public int CounterResets { get; set; }     // in-window counter rollovers (8/16-bit wraps)
    public double WindowMinutes { get; set; }
    public double PlannedStopMinutes { get; set; }      // shifts/breaks — not production time
    public double PlannedProductionMinutes { get; set; }// window minus planned stops
    public double UnplannedStopMinutes { get; set; }    // real downtime
    public double OperatingMinutes { get; set; }  // planned production time = availability base
    public double MicroStopMinutes { get; set; }  // sub-threshold stops, inside Performance
    public int MicroStopCount { get; set; }
    public double NoDataMinutes { get; set; }     // time with no data at all — NOT counted as a stop
    public double RunMinutes { get; set; }
    public double StopMinutes { get; set; }
    public double IdealOutput { get; set; }       // what the line at Ideal Rate would have made (empty buckets)
    public long TotalCount { get; set; }
    public long RejectCount { get; set; }
    public long GoodCount { get; set; }
    public double ActualRatePerMin { get; set; }
    public double IdealRatePerMin { get; set; }
    public int SamplesUsed { get; set; }
    public bool RunningNow { get; set; }
    public string? CurrentBatch { get; set; }     // lot of the in-progress run, for the HMI tile
    public string? Message { get; set; }
    public List<PlannedWindow> PlannedWindows { get; set; } = [];
    public List<OeeStop> Stops { get; set; } = [];
}

/// <summary>A stop enriched with the operator's Pareto coding (ISA-95 reason tree).</summary>
public class OeeStop
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public double Minutes { get; set; }
    public bool Ongoing { get; set; }
    public bool NoData { get; set; }     // connectivity gap — unclassified, not a stop
    // Reason-code join (null = not yet coded)
    public int? ReasonId { get; set; }
    public string? ReasonCode { get; set; }
    public string? ReasonName { get; set; }
    public string? Category { get; set; }   // Planned | Equipment | Process | Material | Performance | Unplanned
    public bool IsPlanned { get; set; }
    public string? Comment { get; set; }
    public string? CodedBy { get; set; }
}

public class ReportSettings
{
    public string Title { get; set; } = "Torroria SENTRIQ Report";
    public string CompanyName { get; set; } = "";
    public string HeaderText { get; set; } = "";
    public string FooterText { get; set; } = "";
    public string? LogoBase64 { get; set; }
    public string? LogoMimeType { get; set; }
    public bool ShowGeneratedTimestamp { get; set; } = true;
    public bool ShowFilterSummary { get; set; } = true;
    public bool ShowPageNumbers { get; set; } = true;
}

public class ReportDataRow
{
    public long Id { get; set; }
    public string TagName { get; set; } = "";
    public double RawValue { get; set; }
    public double ScaledValue { get; set; }
    public string Unit { get; set; } = "";
    public DateTime Timestamp { get; set; }
}

public class ReportPivotRow
{
    public DateTime Timestamp { get; set; }
    public Dictionary<string, double?> Values { get; set; } = new();
}

public class HmiScreenSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsHome { get; set; }
    public string Kind { get; set; } = "screen";
    public string Folder { get; set; } = "";
    public bool ShowInNav { get; set; } = true;
}

public class Scene3dSummary { public int Id { get; set; } public string Name { get; set; } = ""; public DateTime UpdatedAt { get; set; } }
public class Scene3dDoc { public int Id { get; set; } public string Name { get; set; } = "Plant"; public string Json { get; set; } = "{\"objects\":[]}"; }

/// <summary>An equipment object placed in the 3D scene, bound to live tags.</summary>
public class Obj3d
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Type { get; set; } = "tank";   // tank | pipe | valve | pump | text | image | model | group
    public string Name { get; set; } = "";
    public double X { get; set; } public double Y { get; set; } public double Z { get; set; }
    public double RotY { get; set; }              // heading, radians
    public double Sx { get; set; } = 1; public double Sy { get; set; } = 1; public double Sz { get; set; } = 1;
    public string? Color { get; set; }
    public Obj3dProps Props { get; set; } = new();
    /// <summary>Node → behavior map for a loaded GLB model (autonomous 3D animation).</summary>
    public Dictionary<string, string>? Bindings { get; set; }
    public Dictionary<string, List<HmiAction>>? Events { get; set; }
    public bool? Hidden { get; set; }
    public bool? Locked { get; set; }

    public IEnumerable<string> Tags()
    {
        var p = Props;
        foreach (var t in new[] { p.LevelTag, p.RunTag, p.OpenTag, p.FlowTag, p.SpeedTag, p.ValueTag,
                                  p.PressureTag, p.TempTag, p.ColorTag })
            if (!string.IsNullOrWhiteSpace(t)) yield return t!;
        if (!string.IsNullOrWhiteSpace(p.AlarmTags))
            foreach (var t in p.AlarmTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return t;
        if (p.NodeBindings != null)
            foreach (var nb in p.NodeBindings)
                if (!string.IsNullOrWhiteSpace(nb.Tag)) yield return nb.Tag.Trim();
    }
}

public class Obj3dProps
{
    public string? LevelTag { get; set; }     // tank liquid level %
    public string? RunTag { get; set; }       // pump spin while on
    public string? OpenTag { get; set; }      // valve open % (0..100)
    public string? FlowTag { get; set; }      // pipe particle flow when non-zero
    public string? SpeedTag { get; set; }     // pump speed label
    public string? ValueTag { get; set; }     // generic numeric readout tag
    public string? PressureTag { get; set; }  // gauge needle
    public string? TempTag { get; set; }      // gauge readout
    public double? Min { get; set; }          // gauge scale min
    public double? Max { get; set; }          // gauge scale max
    public string? Unit { get; set; }
    public double? Decimals { get; set; }
    public double? Length { get; set; }       // pipe length when AutoScale off
    public string? LiquidColor { get; set; }  // product color, e.g. "#22c55e" (green milk) or "#3b82f6"
    public bool? WatchAlarms { get; set; }    // pulse/dim on active alarms
    public string? CustomText { get; set; }   // text object content
    public bool? ShowParticles { get; set; }  // pipe particles off = flow off (override)
    // Per-equipment actions (override the HMI palette):
    public string? Equip { get; set; }        // tank:none,fill,n2,cip   pump:none,vfd   valve:default,power,safety
    public string? Faceplate { get; set; }    // open this HMI screen-id on click
    public string? Screen { get; set; }       // nav screen id
    public string? ColorTag { get; set; }     // color-by-value: numeric tag
    public double? ColorMin { get; set; }     // color ramp lower bound
    public double? ColorMax { get; set; }     // color ramp upper bound
    public string? Ramp { get; set; }         // cool | hot | greenred | cyanmagenta
    public string? AlarmTags { get; set; }    // comma-separated alarm-active tags (blink when any is on)
    public int? AssetId { get; set; }         // institutional asset this 3D object represents
    public bool? AutoScale { get; set; }      // pipe length follows endpoint distance
    public List<NodeBinding3d>? NodeBindings { get; set; }
    public bool? NodeAutoBind { get; set; }
}

/// <summary>One named node of a loaded GLB model + the behavior that animates it.</summary>
public class NodeBinding3d
{
    public string Node { get; set; } = "";        // scene node name inside the GLB
    public NodeBindingParams? Params { get; set; }
    public string Tag { get; set; } = "";         // live tag driving the behavior
    public string Behavior { get; set; } = "spin";
}

public class NodeBindingParams
{
    public string? Axis { get; set; }             // x | y | z
    public double? Speed { get; set; }            // rad/s for spin
    public double? Min { get; set; }              // numeric scale
    public double? Max { get; set; }
    public double? Distance { get; set; }         // metres for slide/oscillate
    public string? On { get; set; }               // emissive colour when active
    public string? Off { get; set; }              // emissive colour when clear
    public string? Ramp { get; set; }             // cool | hot | greenred | cyanmagenta
    public Dictionary<string, string>? States { get; set; } // tag state-code -> behavior override
    public bool? Glow { get; set; }
    public bool? Invert { get; set; }
}

/// <summary>A saved camera pose ("Line 1", "Utility area"…), shown as a quick-jump chip in Run.</summary>
public class Viewpoint3d
{
    public string Name { get; set; } = "View";
    public double[] Pos { get; set; } = [9, 7.5, 12];     // camera position x,y,z
    public double[] Target { get; set; } = [0, 1, 0];     // look-at target x,y,z
}

/// <summary>Scene-level presentation settings.</summary>
public class Scene3dSettings
{
    public string? Background { get; set; }   // gradient preset or solid/CSS gradient color
    public bool Environment { get; set; } = true;
    public string Labels { get; set; } = "all"; // all | hover | none
}

/// <summary>The 3D scene's object list.</summary>
public class Scene3dObjects
{
    public List<Obj3d> Objects { get; set; } = [];
    public int TimerMs { get; set; }
    public List<Viewpoint3d> Viewpoints { get; set; } = [];
    public Scene3dSettings Settings { get; set; } = new();
    public Dictionary<string, List<HmiAction>>? Events { get; set; }
}

public class HmiScreen
{
    public int Id { get; set; }
    public string Name { get; set; } = "Screen";
    public int Width { get; set; } = 1280; public int Height { get; set; } = 720;
    public string Background { get; set; } = "#0f172a";
    public int GridSize { get; set; } = 10;
    public bool IsHome { get; set; }
    public List<HmiWidget> Widgets { get; set; } = [];
    public Dictionary<string, List<HmiAction>>? Events { get; set; }
    public int TimerMs { get; set; }
    // Institutional model — default = behaves as a flat screen
    public string Kind { get; set; } = "screen";   // screen | master | faceplate
    public string Folder { get; set; } = "";
    public string Description { get; set; } = "";
    public List<HmiParam> Params { get; set; } = [];
    public bool ShowInNav { get; set; } = true;    // false = open-by-name only, hidden from the sidebar
}

public class HmiParam
{
    public string Name { get; set; } = "";
    public string Default { get; set; } = "";
    public string Description { get; set; } = "";
}
