namespace ModbusDatalogger.Client.Services;

/// <summary>One running user script (screen / app / control / auto).</summary>
public class ScriptStatusDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>screen | control | app | auto</summary>
    public string Kind { get; set; } = "";
    public string Trigger { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>idle | running | error</summary>
    public string State { get; set; } = "idle";
    public DateTime? LastRunAt { get; set; }
    public double? LastDurationMs { get; set; }
    public long Runs { get; set; }
    public long Errors { get; set; }
    public string? LastError { get; set; }
}

public class ScriptSettingsDto
{
    public bool Enabled { get; set; } = true;
}
