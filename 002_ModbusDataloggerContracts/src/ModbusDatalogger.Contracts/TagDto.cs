namespace ModbusDatalogger.Contracts;

/// <summary>
/// A single Modbus register or OPC UA node mapped to a named, engineering-unit value.
/// </summary>
public class TagDto : IScalingSpec
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsEnabled { get; set; } = true;

    // --- Address: Modbus protocols use RegisterType/Address (+BitIndex); OPC UA uses NodeId. ---
    public RegisterType RegisterType { get; set; }
    public int Address { get; set; }
    public int? BitIndex { get; set; }
    public string NodeId { get; set; } = "";

    // --- Decode ---
    public TagDataType DataType { get; set; } = TagDataType.Int16;
    public ByteOrder ByteOrder { get; set; }
    /// <summary>String tags only: number of registers (2 chars each).</summary>
    public int Length { get; set; }

    // --- Polling: null = use the device's group rate ---
    public int? ScanRateMs { get; set; }

    // --- Scaling (engineering units) ---
    public ScalingType ScalingType { get; set; }
    public double RawLow { get; set; }
    public double RawHigh { get; set; } = 100;
    public double ScaledLow { get; set; }
    public double ScaledHigh { get; set; } = 100;
    public double Gain { get; set; } = 1;
    public double Offset { get; set; }
    public double? ClampLow { get; set; }
    public double? ClampHigh { get; set; }
    public string Unit { get; set; } = "";
    public int Decimals { get; set; } = 2;
    public double? EngLow { get; set; }
    public double? EngHigh { get; set; }

    // --- Write-back to the device ---
    public TagAccess Access { get; set; }
    public double? WriteMin { get; set; }
    public double? WriteMax { get; set; }

    // --- Change-of-value logging ---
    public LogMode LogMode { get; set; } = LogMode.OnChange;
    public int LogIntervalMs { get; set; } = 1000;
    public double LogDeadband { get; set; }
    public DeadbandMode LogDeadbandMode { get; set; }
    public int LogMaxIntervalSec { get; set; } = 600;

    // --- Optional dashboard tile ---
    public bool ShowOnDashboard { get; set; } = true;
    public string TileColor { get; set; } = "";
    public string TileSize { get; set; } = "medium";
    /// <summary>Font-size override (px) applied to this tag's tile wherever it appears — 0 means the tile's color/size default.</summary>
    public int TileFontSize { get; set; }

    // --- Folder + row display order within that folder (null folder = the device's root). ---
    public int? GroupId { get; set; }
    public int SortOrder { get; set; }

    /// <summary>Optimistic-concurrency token, sent back on update.</summary>
    public long Version { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    // ---- Read-only columns the server fills in for lists and search ----
    public int DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public DeviceProtocol? Protocol { get; set; }
    public string? GroupPath { get; set; }
    public int AlarmCount { get; set; }

    public bool IsWritable => Access == TagAccess.ReadWrite;

    public TagDto Clone() => (TagDto)MemberwiseClone();
}
