/*
 * Renders a labelled usage meter: a text row with the used count against a limit, and a track
 * whose inner bar width is the used share. Near or at the limit, the outer element gets an extra
 * class for styling.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ModbusDatalogger.Client.Components.Shell;

public class UsageBar : ComponentBase
{
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public int Used { get; set; }
    [Parameter] public int? Max { get; set; }

    /// <summary>
    /// With a positive Max the share is capped, e.g. 17 of 20 gives 85 and 30 of 20 gives 100.
    /// Without a positive Max, any usage shows a fixed 6% sliver and zero shows none.
    /// </summary>
    private double Pct => Max is > 0 ? Math.Min(100, Used * 100.0 / Max.Value) : (Used > 0 ? 6 : 0);
    /// <summary>
    /// With Max 20, a Used of 17 or more gives "high" and 20 or more gives "full". Without a
    /// positive Max there is no extra class.
    /// </summary>
    private string Level => Max is > 0 && Used >= Max.Value ? "full" :
        Max is > 0 && Used >= Max.Value * 0.85 ? "high" : "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "usage-bar " + Level);
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "usage-bar-text");
        __builder.OpenElement(4, "span");
        __builder.AddContent(5, Label);
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n        ");
        __builder.OpenElement(7, "span");
        __builder.OpenElement(8, "strong");
        __builder.AddContent(9, Used.ToString("N0"));
        __builder.CloseElement();
        __builder.AddContent(10, " / ");
        __builder.AddContent(11, Max.HasValue ? Max.Value.ToString("N0") : "∞");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n    ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "usage-bar-track");
        __builder.OpenElement(15, "div");
        // Invariant culture keeps a dot as the decimal separator in the CSS width, e.g. 85.3%.
        __builder.AddAttribute(16, "style", "width:" + Pct.ToString("0.#", CultureInfo.InvariantCulture) + "%");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
