using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

public class DeviceConfigDto
{
    public int Id { get; set; }

    [Required, MaxLength(100)]
    public string DeviceName { get; set; } = "Default Device";

    [Required, MaxLength(45)]
    public string IpAddress { get; set; } = "127.0.0.1";

    [Range(1, 65535)]
    public int Port { get; set; } = 502;

    [Range(0, 255)]
    public byte UnitIdentifier { get; set; } = 1;

    [Range(1, int.MaxValue)]
    public int PollingFrequencyValue { get; set; } = 1000;

    [RegularExpression("^(ms|sec|min|hr)$")]
    public string PollingUnit { get; set; } = "ms";

    [RegularExpression("^(BigEndian|LittleEndian)$")]
    public string Endianness { get; set; } = "BigEndian";

    public bool IsActive { get; set; }

    /// <summary>Transport selector — Tcp/Rtu/RtuOverTcp/OpcUa.</summary>
    [RegularExpression("^(Tcp|Rtu|RtuOverTcp|OpcUa)$")]
    public string Transport { get; set; } = "Tcp";

    /// <summary>Serial port name for RTU transports (COM3 / /dev/ttyUSB0).</summary>
    [MaxLength(20)]
    public string SerialPort { get; set; } = "";

    /// <summary>Serial baud rate — RTU transports only.</summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>Serial parity — RTU transports only.</summary>
    [RegularExpression("^(None|Even|Odd)$")]
    public string Parity { get; set; } = "None";

    /// <summary>Serial stop bits — RTU transports only.</summary>
    [Range(1, 2)]
    public int StopBits { get; set; } = 1;

    /// <summary>opc.tcp://host:port endpoint — used by the OpcUa transport in place of
    /// IpAddress/Port.</summary>
    [MaxLength(300)]
    public string OpcUaEndpoint { get; set; } = "";

    /// <summary>Username-token auth for an OPC UA endpoint that requires it (empty = anonymous).</summary>
    [MaxLength(100)]
    public string OpcUaUsername { get; set; } = "";

    [MaxLength(200)]
    public string OpcUaPassword { get; set; } = "";

    public List<RegisterDefinitionDto> Registers { get; set; } = new();
}

public class RegisterDefinitionDto
{
    public int Id { get; set; }

    [Range(0, 65535)]
    public int RegisterAddress { get; set; }

    [Range(1, 125)]
    public int RegisterCount { get; set; } = 1;

    public string RegisterType { get; set; } = "HoldingRegister";

    public string DataType { get; set; } = "Int16";

    /// <summary>OPC UA node id (ns=2;s=Tag1) — used when the device transport is OpcUa.</summary>
    [MaxLength(300)]
    public string NodeId { get; set; } = "";

    [Required, MaxLength(100)]
    public string TagName { get; set; } = "Register";

    [MaxLength(20)]
    public string Unit { get; set; } = "";

    public double ScaleFactor { get; set; } = 1.0;
    public double Offset { get; set; } = 0;

    /// <summary>Display-only per-tag color (#RRGGBB); empty = default.</summary>
    [MaxLength(20)]
    public string Color { get; set; } = "";

    /// <summary>Tile size: "small"|"medium"|"large". Display-only.</summary>
    [MaxLength(10)]
    public string TileSize { get; set; } = "medium";

    public int Decimals { get; set; } = 2;
    public int DisplayOrder { get; set; }
    public int FontSize { get; set; }
    public bool Writable { get; set; }
    public double? WriteMin { get; set; }
    public double? WriteMax { get; set; }
}
