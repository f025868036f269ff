/*
 * Renders a bar showing a fraction Value against a target fraction, where 1.0 means 100 %, plus a
 * legend giving their difference in percentage points. The fill width is clamped to 0–100 %, but
 * the printed percentages are not. A target of zero or less counts as unset: the marker is hidden
 * and the delta reads "N/A". All numbers are formatted with the invariant culture, so a dot is
 * always the decimal separator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace ModbusDatalogger.Client.Components;

public class BulletBar : ComponentBase
{
    [Parameter] public double Value { get; set; }
    [Parameter] public double Target { get; set; }

    /// <summary>
    /// For example, Value 0.82 and Target 0.75 give (0.07) × 100 = 7 points.
    /// </summary>
    private double DeltaPts => (Value - Target) * 100;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bullet");
        builder.AddAttribute(2, "role", "img");
        // Using the same example, the label reads "82.0 %, +7.0 pts versus target 75.0 %".
        builder.AddAttribute(3, "aria-label", $"{Pct(Value)}, {DeltaText()} versus target {Pct(Target)}");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bullet-fill");
        // A Value of 1.2 fills to 100 % and −0.1 fills to 0, yet Pct still prints "120.0 %" and
        // "-10.0 %".
        builder.AddAttribute(6, "style", "width:" + W(Value) + "%;");
        builder.CloseElement();
        if (Target > 0)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "bullet-target");
            builder.AddAttribute(9, "style", "left:" + W(Target) + "%;");
            builder.AddAttribute(10, "title", "Target " + Pct(Target));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "bullet-legend");
        builder.OpenElement(14, "span");
        builder.OpenElement(15, "strong");
        builder.AddAttribute(16, "class", DeltaClass());
        builder.AddContent(17, DeltaText());
        builder.CloseElement();
        builder.AddContent(18, " vs target");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");
        builder.OpenElement(20, "span");
        builder.AddContent(21, "target ");
        builder.AddContent(22, Pct(Target));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A negative delta uses the Unicode minus sign, and an exact zero shows as "+0.0 pts".
    /// </summary>
    private string DeltaText() => Target <= 0 ? "N/A"
        : (DeltaPts >= 0 ? "+" : "−") + Math.Abs(DeltaPts).ToString("0.0", CultureInfo.InvariantCulture) + " pts";

    /// <summary>
    /// Deltas smaller than 0.05 points, which print as 0.0, get no colour class, so a delta that
    /// reads as zero is not marked as up or down.
    /// </summary>
    private string DeltaClass() => Target <= 0 || Math.Abs(DeltaPts) < .05 ? "" : DeltaPts > 0 ? "dev-up" : "dev-down";

    private static string W(double v) => (Math.Clamp(v, 0, 1) * 100).ToString("0.#", CultureInfo.InvariantCulture);
    private static string Pct(double v) => (v * 100).ToString("0.0", CultureInfo.InvariantCulture) + " %";
}
