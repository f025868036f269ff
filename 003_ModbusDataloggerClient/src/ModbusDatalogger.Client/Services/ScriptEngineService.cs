namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Request for the UI script runner (screen/control scripts): the element
/// and the event that triggered it.
/// </summary>
public class UiScriptRunRequest
{
    /// <summary>screen | control</summary>
    public string DocType { get; set; } = "screen";
    public int DocId { get; set; }
    public string? ElementId { get; set; }
    /// <summary>Element event name (click, change …) or screen event (load …).</summary>
    public string Trigger { get; set; } = "click";
    public Dictionary<string, string> Params { get; set; } = new();
    public Dictionary<string, object?> Vars { get; set; } = new();
    public int ActionIndex { get; set; }
}

public class ScriptTestRequest
{
    public string Code { get; set; } = "";
    public string Mode { get; set; } = "ui";
    public string? DocType { get; set; }
    public string? Trigger { get; set; }
    public string? EventJson { get; set; }
    public Dictionary<string, string>? Params { get; set; }
    public Dictionary<string, object?>? Vars { get; set; }
}

public class ScriptRunResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public double DurationMs { get; set; }
    public List<ScriptAction> Actions { get; set; } = new();
    public List<ScriptLogLine> Logs { get; set; } = new();
}

public class ScriptAction
{
    public string Type { get; set; } = "";
    public string? Target { get; set; }
    public string? Value { get; set; }
    public Dictionary<string, string>? Params { get; set; }
}

public class ScriptLogLine
{
    public string Level { get; set; } = "info";
    public string Message { get; set; } = "";
}
