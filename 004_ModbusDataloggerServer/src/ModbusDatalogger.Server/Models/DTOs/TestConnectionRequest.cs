using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

// An on-demand connection test — whether the datalogger can reach a Modbus
// device and whether it can write to its own database.
public class TestConnectionRequest
{
    [Required, MaxLength(45)]
    public string IpAddress { get; set; } = "";

    [Range(1, 65535)]
    public int Port { get; set; } = 502;

    [Range(0, 255)]
    public byte UnitIdentifier { get; set; } = 1;

    [Range(0, 65535)]
    public int TestRegisterAddress { get; set; }

    public int TestRegisterCount { get; set; } = 1;

    [RegularExpression("^(BigEndian|LittleEndian)$")]
    public string Endianness { get; set; } = "BigEndian";
}
