namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>A script as it travels in a project file (no ids, no timestamps).</summary>
public class ProjectScriptDto
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Kind { get; set; } = "server";
    public string Trigger { get; set; } = "manual";
    public int IntervalMs { get; set; } = 1000;
    public string Tags { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Enabled { get; set; }
}

/// <summary>One saved revision of a screen, scene or script, with its full JSON.</summary>
public class RevisionDto
{
    public int Id { get; set; }
    public string DocType { get; set; } = "";
    public int DocId { get; set; }
    public string Name { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public string SavedBy { get; set; } = "";
}
