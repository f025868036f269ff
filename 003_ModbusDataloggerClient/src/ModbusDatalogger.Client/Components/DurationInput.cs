using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// A two-part duration editor — a numeric box plus a ms / s / min / h unit selector —
/// over an integer number of <b>milliseconds</b>. A value of 90000 reads, and is typed,
/// as "90" "s".
/// <para>
/// Two-way bound through <see cref="Value"/> / <see cref="ValueChanged"/>.
/// When <c>AllowEmpty</c> is on and the box is blanked, the callback fires null, for
/// fields where "inherit the default" is a real third state (a per-tag poll interval);
/// otherwise a blanked box re-emits the current value. The emitted milliseconds are
/// clamped to the range 0 .. <c>int.MaxValue</c>.
/// </para>
/// </summary>
public class DurationInput : ComponentBase
{
    /// <summary>Millisecond multipliers of the selectable units, smallest first.</summary>
    private static readonly Dictionary<string, int> Factor = new()
    {
        ["ms"]  = 1,
        ["s"]   = 1_000,
        ["min"] = 60_000,
        ["h"]   = 3_600_000,
    };

    [Parameter] public int? Value { get; set; }
    [Parameter] public EventCallback<int?> ValueChanged { get; set; }
    [Parameter] public bool AllowEmpty { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? AriaLabel { get; set; } = "Duration";

    private string _unit = "s";
    private double? _number;
    private int? _last = -1; // sentinel so the first OnParametersSet always syncs

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "duration-input");
        __builder.OpenElement(2, "input");
        __builder.AddAttribute(3, "id", Id);
        __builder.AddAttribute(4, "type", "number");
        __builder.AddAttribute(5, "class", "form-control");
        __builder.AddAttribute(6, "min", "1");
        __builder.AddAttribute(7, "step", "1");
        __builder.AddAttribute(8, "disabled", Disabled);
        __builder.AddAttribute(9, "value", _number?.ToString(CultureInfo.InvariantCulture));
        __builder.AddAttribute(10, "placeholder", Placeholder);
        __builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, OnNumber));
        __builder.AddAttribute(12, "aria-label", AriaLabel);
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n    ");
        __builder.OpenElement(14, "select");
        __builder.AddAttribute(15, "class", "form-control");
        __builder.AddAttribute(16, "disabled", Disabled);
        __builder.AddAttribute(17, "value", _unit);
        __builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, OnUnit));
        __builder.AddAttribute(19, "aria-label", "Unit");
        __builder.OpenElement(20, "option");
        __builder.AddAttribute(21, "value", "ms");
        __builder.AddContent(22, "ms");
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n        ");
        __builder.OpenElement(24, "option");
        __builder.AddAttribute(25, "value", "s");
        __builder.AddContent(26, "s");
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n        ");
        __builder.OpenElement(28, "option");
        __builder.AddAttribute(29, "value", "min");
        __builder.AddContent(30, "min");
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\n        ");
        __builder.OpenElement(32, "option");
        __builder.AddAttribute(33, "value", "h");
        __builder.AddContent(34, "h");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        if (Value == _last) return;
        _last = Value;
        if (!Value.HasValue) { _number = null; return; }

        int ms = Value.Value;
        // Unit follows the value's own magnitude: the largest unit the value is whole in,
        // so 90000 loads as 90 s and 120000 as 2 min.
        _unit = ms % 3_600_000 == 0 ? "h" : ms % 60_000 == 0 ? "min" : ms % 1_000 == 0 ? "s" : "ms";
        _number = ms / (double)Factor[_unit];
    }

    private async Task OnNumber(ChangeEventArgs e)
    {
        _number = double.TryParse(e.Value?.ToString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v : null;
        await Emit();
    }

    private async Task OnUnit(ChangeEventArgs e)
    {
        _unit = e.Value?.ToString() ?? "s";
        await Emit();
    }

    private async Task Emit()
    {
        int? ms = _number is double v
            ? (int)Math.Round(Math.Clamp(v * Factor[_unit], 0, int.MaxValue))
            : AllowEmpty ? null : Value;
        _last = ms;
        await ValueChanged.InvokeAsync(ms);
    }
}
