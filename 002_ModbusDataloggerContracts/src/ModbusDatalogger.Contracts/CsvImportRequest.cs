namespace ModbusDatalogger.Contracts;

/// <summary>CSV tag import request body.</summary>
public class CsvImportRequest
{
    /// <summary>When set, rows without a declared Device adopt this device.</summary>
    public int? DefaultDeviceId { get; set; }
    public string Csv { get; set; } = "";
    public bool DryRun { get; set; } = true;
}
