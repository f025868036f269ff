/*
 * Shapes the script data exchanged with the client: stored scripts with their trigger settings,
 * the outcome of a run as requested UI actions plus log lines, per-script runtime status and
 * counters, a global scripting switch, and console lines. It also defines the two run requests, an
 * editor test and a run of a stored UI script. Event payloads and variables travel as JsonElement,
 * so any JSON shape passes through untyped.
 */
using System.Text.Json;

namespace ModbusDatalogger.Server.Models.DTOs;

public class ScriptDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>"server", "browser" or "library".</summary>
    public string Kind { get; set; } = "server";
    public string Trigger { get; set; } = "manual";
    public int IntervalMs { get; set; } = 1000;
    public string Tags { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Enabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = "";
}

/// <summary>The outcome of one script run: the UI actions it asked for and its log lines.</summary>
public class ScriptRunResult
{
    /// <summary>
    /// Ok and Error describe the run as a whole, while Actions and Logs hold what the script
    /// produced; both lists start empty rather than null.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public double DurationMs { get; set; }
    public List<ScriptActionDto> Actions { get; set; } = new();
    public List<ScriptLogDto> Logs { get; set; } = new();
}

/// <summary>
/// Has the Type, Target, Value and Params of an HMI action, without its Script text or extension
/// data.
/// </summary>
public class ScriptActionDto
{
    public string Type { get; set; } = "";
    public string Target { get; set; } = "";
    public string Value { get; set; } = "";
    public Dictionary<string, string>? Params { get; set; }
}

public class ScriptLogDto
{
    public string Level { get; set; } = "info";
    public string Message { get; set; } = "";
}

public class ScriptStatusDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Trigger { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>off | disabled | running | idle | faulted.</summary>
    public string State { get; set; } = "";
    public DateTime? LastRunAt { get; set; }
    public double? LastDurationMs { get; set; }
    public long Runs { get; set; }
    public long Errors { get; set; }
    public string? LastError { get; set; }
}

public class ScriptSettingsDto
{
    /// <summary>
    /// Defaults to true, so scripting counts as enabled unless it is switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public class ScriptConsoleLineDto
{
    public long Seq { get; set; }
    public DateTime Ts { get; set; }
    public string Script { get; set; } = "";
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>An editor's test run: UI mode (the default) or a dry server run.</summary>
public class ScriptTestRequest
{
    public string? Code { get; set; }
    public string? Mode { get; set; }
    public string? DocType { get; set; }
    public string? Trigger { get; set; }
    public string? EventJson { get; set; }
    /// <summary>
    /// The triggering event can come as text in EventJson or as a parsed value in Event; Vars
    /// values stay JsonElement so any JSON type is accepted.
    /// </summary>
    public JsonElement? Event { get; set; }
    public Dictionary<string, string>? Params { get; set; }
    public Dictionary<string, JsonElement>? Vars { get; set; }
}

/// <summary>A run of a UI script stored on a screen or scene element.</summary>
public class UiScriptRunRequest
{
    /// <summary>
    /// DocType, DocId, ElementId, Trigger and ActionIndex together locate the stored script action
    /// to run.
    /// </summary>
    public string? DocType { get; set; }
    public int DocId { get; set; }
    public string? ElementId { get; set; }
    public string? Trigger { get; set; }
    public int ActionIndex { get; set; }
    public Dictionary<string, string>? Params { get; set; }
    public Dictionary<string, JsonElement>? Vars { get; set; }
}
