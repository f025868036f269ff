using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>A whole HMI screen as the UI loads and saves it.</summary>
public class HmiScreenDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "Screen";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public string Background { get; set; } = "#0f172a";
    public int GridSize { get; set; } = 10;
    public bool IsHome { get; set; }
    public List<HmiWidgetDto> Widgets { get; set; } = new();
    /// <summary>"screen", "popup" or "symbol".</summary>
    public string Kind { get; set; } = "screen";
    public string Folder { get; set; } = "";
    public string Description { get; set; } = "";
    public List<HmiParamDto> Params { get; set; } = new();
    /// <summary>Screen-level action lists (open, close, timer ...).</summary>
    public Dictionary<string, List<HmiActionDto>>? Events { get; set; }
    public int TimerMs { get; set; }
    public bool ShowInNav { get; set; } = true;
    /// <summary>Properties not named here, kept so a save round-trips them.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>The part of a screen stored in HmiScreen.ConfigJson (everything but geometry and widgets).</summary>
public class HmiScreenConfig
{
    public string Folder { get; set; } = "";
    public string Description { get; set; } = "";
    public List<HmiParamDto>? Params { get; set; } = new();
    public Dictionary<string, List<HmiActionDto>>? Events { get; set; }
    public int TimerMs { get; set; }
    public bool ShowInNav { get; set; } = true;
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>One step of an event's action list (write, navigate, popup, setvar, script ...).</summary>
public class HmiActionDto
{
    public string Type { get; set; } = "";
    public string Target { get; set; } = "";
    public string Value { get; set; } = "";
    public Dictionary<string, string>? Params { get; set; }
    /// <summary>The UI script of a "script" action.</summary>
    public string? Script { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>The outcome of one tag write.</summary>
public class HmiWriteResult
{
    public bool Success { get; set; }
    public string Tag { get; set; } = "";
    public double WrittenValue { get; set; }
    public bool Verified { get; set; }
    public double? ReadBack { get; set; }
    public string Message { get; set; } = "";
}
