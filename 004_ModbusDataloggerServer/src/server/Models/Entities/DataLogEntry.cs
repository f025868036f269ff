using System;
using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Ein protokollierter Datenpunkt (Roh- und skalierter Wert eines Tags).
/// Ohne Navigationseigenschaft zur Gerätekonfiguration; die Zuordnung läuft
/// nur über die Ids.
/// </summary>
public class DataLogEntry
{
    [Key] public long Id { get; set; }
    public int DeviceConfigId { get; set; }
    public int RegisterDefinitionId { get; set; }
    [MaxLength(100)] public string TagName { get; set; } = "";
    [MaxLength(20)] public string Unit { get; set; } = "";
    public double RawValue { get; set; }
    public double ScaledValue { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
