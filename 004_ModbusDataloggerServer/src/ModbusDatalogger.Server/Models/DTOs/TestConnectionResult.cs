namespace ModbusDatalogger.Server.Models.DTOs;

public class TestConnectionResult
{
    /// <summary>Whether the Modbus half of the test succeeded.</summary>
    public bool ModbusConnected { get; set; }

    public bool DatabaseWriteOk { get; set; }

    public bool Success => ModbusConnected && DatabaseWriteOk;

    /// <summary>A plain-English summary of the result.</summary>
    public string Message { get; set; } = "";

    /// <summary>Why the Modbus half failed, if it did.</summary>
    public string? ModbusError { get; set; }

    /// <summary>Why the database half failed, if it did.</summary>
    public string? DatabaseError { get; set; }

    /// <summary>Round-trip time for the attempt, in milliseconds.</summary>
    public double? ElapsedMs { get; set; }

    /// <summary>The value that came back from the test read, rendered as text.</summary>
    public string? SampleValue { get; set; }
}
