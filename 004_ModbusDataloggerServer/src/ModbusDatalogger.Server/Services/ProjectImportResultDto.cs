namespace ModbusDatalogger.Server.Services;

/// <summary>What a project import did: counts plus a line per item.</summary>
public class ProjectImportResultDto
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public List<string> Log { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
