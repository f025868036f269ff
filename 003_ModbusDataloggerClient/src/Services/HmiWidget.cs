/*
 * Models one HMI page element whose meaning depends on Type, with defaults that make a new
 * instance a "value" widget over a 0 to 100 range with one decimal. Copy makes a shallow duplicate
 * of it.
 */
namespace ModbusDatalogger.Client.Services;

/// <summary>One element on an HMI page. A union of all widget types —
/// fields that don't apply to a type are simply ignored.</summary>
public class HmiWidget
{
    /// <summary>
    /// Takes the first 8 of the 32 hex digits in a new GUID's "N" form, so each new instance starts
    /// with a short, fresh Id until another Id is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Type { get; set; } = "value";

    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 120;
    public double H { get; set; } = 80;
    public int Z { get; set; }

    public string Tag { get; set; } = "";
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";

    // Value / bar / gauge / sparkline
    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public int Decimals { get; set; } = 1;
    public int FontSize { get; set; }

    public string Color { get; set; } = "";
    public string BgColor { get; set; } = "";
    public string BorderColor { get; set; } = "";

    /// <summary>
    /// Nullable, so an unset band stays distinct from a limit of zero.
    /// </summary>
    public double? WarnLow { get; set; }
    public double? WarnHigh { get; set; }
    public double? AlarmLow { get; set; }
    public double? AlarmHigh { get; set; }
    public double OffValue { get; set; }

    // Lamp
    public double OnThreshold { get; set; } = 0.5;
    public string Shape { get; set; } = "rect";

    // Button
    public double WriteValue { get; set; } = 1;
    public bool Toggle { get; set; }
    public string Target { get; set; } = "";
    public int Rotation { get; set; }

    public bool Locked { get; set; }

    // Rectangle
    public int CornerRadius { get; set; }
    public double Opacity { get; set; } = 1;

    // Sparkline
    public int TrendMinutes { get; set; }

    public string Faceplate { get; set; } = "";

    public string Equip { get; set; } = "";

    public Dictionary<string, string>? Bindings { get; set; }

    public string States { get; set; } = "";

    public string Name { get; set; } = "";
    public Dictionary<string, string>? Params { get; set; }

    public string GroupId { get; set; } = "";

    public string Layer { get; set; } = "";

    public string Pens { get; set; } = "";

    public string Tooltip { get; set; } = "";
    public string Src { get; set; } = "";

    public Dictionary<string, List<HmiAction>>? Events { get; set; }

    public bool Vertical { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, so the Bindings, Params and Events dictionaries stay shared with
    /// the original, and editing them through the copy changes both. The copy also keeps the same
    /// Id unless a new one is assigned.
    /// </summary>
    public HmiWidget Copy() => (HmiWidget)MemberwiseClone();
}
