namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Single-row config — whether stored scripts are enabled, and whether an electronic
/// signature is required.
/// </summary>
public class SecuritySettings
{
    public int Id { get; set; } = 1;
    public bool ScriptsEnabled { get; set; } = true;
    public bool RequireESignature { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
