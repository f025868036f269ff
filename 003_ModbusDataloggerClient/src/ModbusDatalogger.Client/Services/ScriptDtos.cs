/*
 * Holds a script's definition (how and when it runs, which tags it watches, its code) and one line
 * of script console output.
 */
namespace ModbusDatalogger.Client.Services;

public class ScriptDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// By default a new script runs on the server every 1,000 ms and is disabled.
    /// </summary>
    public string Kind { get; set; } = "server";
    public string Trigger { get; set; } = "interval";
    public int IntervalMs { get; set; } = 1000;
    public string Tags { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Enabled { get; set; }
}

public class ScriptConsoleLine
{
    /// <summary>
    /// Seq is a long sequence number, so console lines can be ordered and fetched after a known
    /// point.
    /// </summary>
    public long Seq { get; set; }
    public DateTime Ts { get; set; }
    public string Level { get; set; } = "";
    public string Script { get; set; } = "";
    public string Message { get; set; } = "";
}
