using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

// ---------------------------------------------------------------------------
// HMI screen = the minimum a plant operator needs:
//   HmiScreen.Name        -> screen name         e.g. "Home"
//   HmiWidget.*           -> Label / Tag / Unit for every control
// The Definition blob stores one JSON document per screen (widgets +
// background); new controls can be added without a schema change.
// ---------------------------------------------------------------------------

public class HmiScreenSummaryDto
{
    public int Id { get; set; }
    /// <summary>The screen name — it IS the navigation label ("Home").</summary>
    public string Name { get; set; } = "";
    /// <summary>"screen" or "faceplate".</summary>
    public string Kind { get; set; } = "screen";
    public string Folder { get; set; } = "";
    public bool ShowInNav { get; set; } = true;
    public bool IsHome { get; set; }
}

/// <summary>A faceplate parameter: the token defaults substituted at instantiation.</summary>
public class HmiParamDto
{
    public string Name { get; set; } = "";
    public string Default { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// A widget as the UI sees it. Type is the widget kind (value | tank | toggle | bar |
/// pilot | shape | group | text | trend | mini_card | alarms ...). Only the fields
/// that type uses need to be supplied on PUT.
/// </summary>
public class HmiWidgetDto
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "value";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 120;
    public double H { get; set; } = 80;
    public int Z { get; set; }
    /// <summary>Primary tag name; "#param" tokens resolve from Params at instantiation.</summary>
    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>Class bands (tank/bar): HH/LL alarm + HI/LO warning.</summary>
    public double? WarnLow { get; set; }
    public double? WarnHigh { get; set; }
    public double? AlarmLow { get; set; }
    public double? AlarmHigh { get; set; }
    /// <summary>Bar full-scale min.</summary>
    public double Min { get; set; }
    /// <summary>Bar full-scale max.</summary>
    public double Max { get; set; } = 100;
    public bool Vertical { get; set; }
    public int Decimals { get; set; } = 1;
    /// <summary>
    /// Empty = the widget falls back to the bound tag's alarm/quality colour;
    /// any #rrggbb overrides that per widget.
    /// </summary>
    public string Color { get; set; } = "";
    /// <summary>Value-readout box fill. Empty (the default) = the readout's own dark well.</summary>
    public string BgColor { get; set; } = "";
    /// <summary>Value-readout box outline. Empty (the default) = no outline.</summary>
    public string BorderColor { get; set; } = "";
    /// <summary>Bound-text point size; 0 (the default) = the body size.</summary>
    public int FontSize { get; set; }
    /// <summary>Toggle threshold: PLC value >= this shows "1/on".</summary>
    public double OnThreshold { get; set; } = 0.5;
    public double OffValue { get; set; }
    public double WriteValue { get; set; } = 1;
    public bool Toggle { get; set; }
    /// <summary>Shape kind: rect | ellipse | triangle | pipe.</summary>
    public string Shape { get; set; } = "rect";
    /// <summary>Rotation in degrees, 0-359 clockwise.</summary>
    public int Rotation { get; set; }
    public bool Locked { get; set; }
    /// <summary>Opacity 0..1; 0 = transparent.</summary>
    public double Opacity { get; set; } = 1;
    public int CornerRadius { get; set; }
    /// <summary>Navigation / trend target.</summary>
    public string Target { get; set; } = "";
    /// <summary>Mini-card trend window in minutes.</summary>
    public int TrendMinutes { get; set; }
    /// <summary>Trend pens, comma-separated tags for a multi-pen trend widget.</summary>
    public string Pens { get; set; } = "";
    /// <summary>Named faceplate this widget instantiates (empty for ordinary widgets).</summary>
    public string Faceplate { get; set; } = "";
    /// <summary>Instantiation token values, name -> value.</summary>
    public Dictionary<string, string>? Params { get; set; }
    /// <summary>Element-class binding source; tokens allowed.</summary>
    public string Equip { get; set; } = "";
    /// <summary>Extra property -> binding map for element classes.</summary>
    public Dictionary<string, string>? Bindings { get; set; }
    /// <summary>Operator tooltip line.</summary>
    public string Tooltip { get; set; } = "";
    /// <summary>Named value=caption state text for the value widget (e.g. "0=Stop|1=Run").</summary>
    public string States { get; set; } = "";
    /// <summary>Per-event action lists.</summary>
    public Dictionary<string, List<HmiActionDto>>? Events { get; set; }
    /// <summary>Widget name for actions and faceplate param surfacing.</summary>
    public string Name { get; set; } = "";
    /// <summary>Group binding.</summary>
    public string GroupId { get; set; } = "";
    /// <summary>Named layer.</summary>
    public string Layer { get; set; } = "";
    /// <summary>Image widget: URL path of the uploaded/picked file.</summary>
    public string Src { get; set; } = "";
    /// <summary>
    /// Round-trip safety. A screen is one opaque JSON blob end to end and the client
    /// ships every widget back verbatim on save, so any property WidgetDoc.prototype
    /// gains later survives this DTO whether or not it is named here. Named fields
    /// above stay the documented contract; this catches the rest.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

/// <summary>Body of a tag write: one tag, one value, optionally scoped to a connection.</summary>
public class HmiWriteRequest
{
    /// <summary>Bare tag name (TagConfig.Name) or OPC "Device::tag".</summary>
    [Required] public string Tag { get; set; } = "";
    public double Value { get; set; }
    public int? ConfigId { get; set; }
}

/// <summary>One write inside a batch.</summary>
public class HmiWriteBatchItem
{
    [Required] public string Tag { get; set; } = "";
    public double Value { get; set; }
}

/// <summary>Batch body: several writes resolved server-side.</summary>
public class HmiWriteBatchRequest
{
    public List<HmiWriteBatchItem> Writes { get; set; } = new();
    /// <summary>Origin screen the gesture came from.</summary>
    public string? Source { get; set; }
}

/// <summary>
/// Extended statistics of one tag over a time range, plus series and
/// threshold analysis.
/// </summary>
public class RegisterAnalyticsDto
{
    public string Tag { get; set; } = "";
    public string Unit { get; set; } = "";
    public long Count { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Mean { get; set; }
    public double Median { get; set; }
    public double StdDev { get; set; }
    public double Range { get; set; }
    public double P05 { get; set; }
    public double P95 { get; set; }
    public double First { get; set; }
    public double Last { get; set; }
    public DateTime? FirstAt { get; set; }
    public DateTime? LastAt { get; set; }
    public double RatePerMinute { get; set; }
    /// <summary>Inter-sample interval — shows missing data vs actual variation.</summary>
    public double SampleIntervalSec { get; set; }
    public long ExpectedSamples { get; set; }
    public double CompletenessPct { get; set; }
    public int GapCount { get; set; }
    public List<HistogramBinDto> Histogram { get; set; } = new();
    public ThresholdAnalysisDto Threshold { get; set; } = new();
    public List<SeriesPointDto> Series { get; set; } = new();
}

public class HistogramBinDto
{
    public double Start { get; set; }
    public double End { get; set; }
    public long Count { get; set; }
}

/// <summary>Normal-limit band vs setpoints: how often the tag sits inside the limits and how often it crosses either limit.</summary>
public class ThresholdAnalysisDto
{
    public double? HighLimit { get; set; }
    public double? LowLimit { get; set; }
    public long CountAboveHigh { get; set; }
    public long CountBelowLow { get; set; }
    public long CountInRange { get; set; }
    public double PctInRange { get; set; }
    /// <summary>New crossings into each violation state, not samples.</summary>
    public int ExcursionsHigh { get; set; }
    public int ExcursionsLow { get; set; }
}

public class SeriesPointDto
{
    public DateTime T { get; set; }
    public double V { get; set; }
}
