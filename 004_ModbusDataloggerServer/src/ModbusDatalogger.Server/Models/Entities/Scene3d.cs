namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>A 3D plant scene; the whole scene document is kept as JSON.</summary>
public class Scene3d
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Json { get; set; } = "{\"objects\":[]}";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
