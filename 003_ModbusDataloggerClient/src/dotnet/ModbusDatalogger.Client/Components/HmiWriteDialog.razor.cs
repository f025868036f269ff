/*
 * Shows a Blazor confirmation dialog that writes one value from an HMI widget to a live device
 * tag, hosted inside an ESignDialog that is visible whenever a widget is set. A caller opens it
 * through OpenAsync, which looks up the tag in the catalog and picks setpoint mode (a typed
 * number) or button mode (a fixed or toggled value). Computed properties re-check the value on
 * every render: the tag's write limits block confirmation, while the widget scale only warns.
 * Confirming sends the value through the API client, then either closes the dialog and reports a
 * summary to OnWritten or stays open showing the error.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

public class HmiWriteDialog : ComponentBase
{
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    [Parameter] public bool ESignRequired { get; set; }
    [Parameter] public EventCallback<string> OnWritten { get; set; }

    /// <summary>
    /// The dialog is open exactly while this is non-null; Close clears it, which hides the
    /// ESignDialog and empties the body.
    /// </summary>
    private HmiWidget? _widget;
    /// <summary>
    /// Catalog entry for the widget's tag; it stays null when the lookup throws, and every reader
    /// treats null as no limits, no unit fallback and not read-only.
    /// </summary>
    private TagCatalogItem? _tag;
    private double? _current;
    private string _quality = "Good";
    private bool _isSetpoint;
    private string _text = "";
    private bool _writing;
    /// <summary>
    /// One-shot flag set by OpenAsync in setpoint mode so that the next render moves focus into the
    /// number input.
    /// </summary>
    private bool _focus;
    /// <summary>
    /// Value a button-mode widget will write, chosen once in OpenAsync.
    /// </summary>
    private double _buttonValue;
    private string? _error;
    private ElementReference _input;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // All parameters are recomputed on each render, so ConfirmDisabled follows Valid as the
        // user types.
        builder.OpenComponent<ESignDialog>(0);
        builder.AddComponentParameter(1, "Show", _widget != null);
        builder.AddComponentParameter(2, "Title", "Confirm control action");
        builder.AddComponentParameter(3, "Meaning", "Performed");
        builder.AddComponentParameter(4, "ConfirmText", ConfirmText());
        builder.AddComponentParameter(5, "RequireSignature", ESignRequired);
        builder.AddComponentParameter(6, "Busy", _writing);
        builder.AddComponentParameter(7, "Error", _error);
        builder.AddComponentParameter(8, "ConfirmDisabled", !Valid);
        builder.AddComponentParameter(9, "ReasonPlaceholder", "e.g. manual flush per SOP-12");
        builder.AddComponentParameter(10, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, Confirm));
        builder.AddComponentParameter(11, "OnCancel", EventCallback.Factory.Create(this, Close));
        // RenderBody becomes the dialog's content, so the value preview and warnings appear inside
        // the e-sign frame.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder b)
    {
        var w = _widget;
        // Nothing to draw while closed.
        if (w is null) return;

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "hmi-write");

        b.OpenElement(15, "div");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "hmi-write-tag");
        b.AddContent(18, w.Tag);
        b.CloseElement();
        if (!string.IsNullOrEmpty(w.Label) && w.Label != w.Tag)
        {
            b.OpenElement(19, "div");
            b.AddAttribute(20, "class", "cell-sub");
            b.AddContent(21, w.Label);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(22, "\n            ");

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "hmi-write-change");

        b.OpenElement(25, "div");
        b.OpenElement(26, "span");
        b.AddAttribute(27, "class", "lbl");
        b.AddContent(28, "Current");
        // A value with non-Good quality is still shown, but marked as possibly stale.
        b.AddContent(29, _quality != "Good" && _current.HasValue ? " (last known)" : "");
        b.CloseElement();
        b.AddMarkupContent(30, "\n                    ");
        b.OpenElement(31, "span");
        b.AddAttribute(32, "class", "val");
        b.AddContent(33, Fmt(_current));
        b.AddContent(34, " ");
        b.OpenElement(35, "small");
        b.AddContent(36, Unit);
        b.CloseElement();
        b.CloseElement();
        // Toggle buttons name the current state only when quality is Good; otherwise a stale
        // reading could show a wrong ON/OFF.
        if (!_isSetpoint && w.Toggle)
        {
            b.OpenElement(37, "span");
            b.AddAttribute(38, "class", "cell-sub");
            b.AddContent(39, _current.HasValue && _quality == "Good" ? StateWord(_current.Value) : "state unknown");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(40, "\n                ");
        b.AddMarkupContent(41, "<span class=\"arrow\" aria-hidden=\"true\">→</span>\n                ");

        b.OpenElement(42, "div");
        if (_isSetpoint)
        {
            b.AddMarkupContent(43, "<label for=\"hmi-new\">New value</label>\n                        ");
            b.OpenElement(44, "input");
            b.AddAttribute(45, "id", "hmi-new");
            b.AddAttribute(46, "type", "number");
            b.AddAttribute(47, "step", "any");
            b.AddAttribute(48, "inputmode", "decimal");
            b.AddAttribute(49, "class", "form-control");
            b.AddAttribute(50, "value", _text);
            // Each keystroke updates _text, and the re-render that follows re-runs Problem and
            // Valid.
            b.AddAttribute(51, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnText));
            b.AddAttribute(52, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            b.AddAttribute(53, "aria-describedby", "hmi-write-meta");
            b.AddElementReferenceCapture(54, r => _input = r);
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(55, "<span class=\"lbl\">New</span>\n                        ");
            b.OpenElement(56, "span");
            b.AddAttribute(57, "class", "val");
            b.AddContent(58, Fmt(_buttonValue));
            b.AddContent(59, " ");
            b.OpenElement(60, "small");
            b.AddContent(61, Unit);
            b.CloseElement();
            b.CloseElement();
            // For a toggle this names the state being switched to, for example OFF when the device
            // currently reads ON.
            if (w.Toggle)
            {
                b.OpenElement(62, "span");
                b.AddAttribute(63, "class", "cell-sub");
                b.AddContent(64, StateWord(_buttonValue));
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(65, "\n            ");

        b.OpenElement(66, "div");
        b.AddAttribute(67, "class", "hmi-write-meta");
        b.AddAttribute(68, "id", "hmi-write-meta");
        b.OpenElement(69, "span");
        b.AddContent(70, "Unit ");
        b.OpenElement(71, "strong");
        b.AddContent(72, string.IsNullOrEmpty(Unit) ? "N/A" : Unit);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(73, "\n                ");
        b.OpenElement(74, "span");
        b.AddContent(75, "Write limits ");
        b.OpenElement(76, "strong");
        b.AddContent(77, LimitsText());
        b.CloseElement();
        b.CloseElement();
        if (HasScale)
        {
            b.OpenElement(78, "span");
            b.AddContent(79, "Scale ");
            b.OpenElement(80, "strong");
            b.AddContent(81, Fmt(w.Min));
            b.AddContent(82, " to ");
            b.AddContent(83, Fmt(w.Max));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // A limit error takes precedence over the scale warning; with scale 0 to 100, typing 120
        // warns, but with WriteMax 110 it shows only the limit error.
        string? problem = Problem();
        if (problem != null)
        {
            b.OpenElement(84, "div");
            b.AddAttribute(85, "class", "alert alert-error");
            b.AddAttribute(86, "role", "alert");
            b.AddAttribute(87, "style", "margin:0;");
            b.AddContent(88, problem);
            b.CloseElement();
        }
        else if (OutsideScale)
        {
            b.OpenElement(89, "div");
            b.AddAttribute(90, "class", "alert alert-warning");
            b.AddAttribute(91, "style", "margin:0;");
            b.AddContent(92, "Outside the widget scale (");
            b.AddContent(93, Fmt(w.Min));
            b.AddContent(94, " to ");
            b.AddContent(95, Fmt(w.Max));
            b.AddContent(96, "). Check the value before writing.");
            b.CloseElement();
        }
        b.AddMarkupContent(97, "<div class=\"alert alert-warning\" style=\"margin:0;font-size:0.8rem;\">This writes directly to the live device and is recorded in the audit trail.</div>");
        b.CloseElement();
    }

    public async Task OpenAsync(HmiWidget w, double? current, string quality)
    {
        // Cleared first so that, if the lookup throws, the previous widget's tag cannot supply
        // limits or read-only status.
        _tag = null;
        try { _tag = await Catalog.FindAsync(w.Tag); } catch { }
        _widget = w;
        _current = current;
        // An empty quality string counts as Good.
        _quality = string.IsNullOrEmpty(quality) ? "Good" : quality;
        _error = null;
        _isSetpoint = w.Type == "setpoint";
        if (_isSetpoint)
        {
            // Prefills the current reading, or WriteValue when there is none, with up to six
            // decimals in invariant form: 12.5 gives "12.5" and one third gives "0.333333".
            _text = (current ?? w.WriteValue).ToString("0.######", CultureInfo.InvariantCulture);
            _focus = true;
        }
        else
        {
            // Example with OnThreshold 0.5: a Good reading of 1 is on, so a toggle writes
            // OffValue; the same reading with Uncertain quality counts as off and writes
            // WriteValue.
            bool on = current.HasValue && _quality == "Good" && current.Value >= w.OnThreshold;
            _buttonValue = w.Toggle ? (on ? w.OffValue : w.WriteValue) : w.WriteValue;
        }
        // OpenAsync is called from outside this component's event handlers, so it requests a
        // render explicitly.
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus happens once per open; a failed focus call is ignored because the input can still
        // be used.
        if (!_focus || _widget == null) return;
        _focus = false;
        try { await _input.FocusAsync(); } catch { }
    }

    /// <summary>
    /// The widget's unit wins, then the catalog unit, else empty.
    /// </summary>
    private string Unit => !string.IsNullOrEmpty(_widget?.Unit) ? _widget!.Unit : (_tag?.Unit ?? "");
    private bool IsBool => _tag is not null && _tag.DataType == TagDataType.Bool;

    // A bool has no decimals; otherwise widget → tag catalog → 2.
    private int Decimals => IsBool ? 0 : Math.Clamp(_widget?.Decimals ?? _tag?.Decimals ?? 2, 0, 6);

    /// <summary>
    /// The scale applies only to numeric setpoints whose widget has a non-empty range.
    /// </summary>
    private bool HasScale => _isSetpoint && !IsBool && _widget is not null && _widget.Max > _widget.Min;
    private bool IsParsed => double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    /// <summary>
    /// An unparsable setpoint gives NaN, which OutsideScale and Fmt both check for.
    /// </summary>
    private double NewValue => _isSetpoint
        ? (double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN)
        : _buttonValue;

    // Tag write limits; the scale only warns.
    private string? Problem()
    {
        // The read-only check comes first and covers both modes.
        if (_tag is { Writable: false }) return "This tag is read-only in the tag database.";
        if (_isSetpoint && !IsParsed)
            return string.IsNullOrWhiteSpace(_text) ? null : "Enter a number.";
        double n = NewValue;
        // Example: WriteMin 0 and a typed -1 with two decimals gives "-1.00 is below the write
        // minimum 0.00 for this tag."
        if (_tag?.WriteMin is double lo && n < lo) return $"{Fmt(n)} is below the write minimum {Fmt(lo)} for this tag.";
        if (_tag?.WriteMax is double hi && n > hi) return $"{Fmt(n)} is above the write maximum {Fmt(hi)} for this tag.";
        return null;
    }

    /// <summary>
    /// Valid also needs a parsed number in setpoint mode, covering the blank field that Problem
    /// lets through.
    /// </summary>
    private bool Valid => _widget is not null && Problem() is null && (!_isSetpoint || IsParsed);
    private bool OutsideScale => HasScale && _widget is not null && !double.IsNaN(NewValue) &&
        (NewValue < _widget.Min || NewValue > _widget.Max);

    private string LimitsText()
    {
        var lo = _tag?.WriteMin;
        var hi = _tag?.WriteMax;
        if (lo is null && hi is null) return "none set";
        // One-sided limits show an open end; WriteMin 0 with no maximum and two decimals reads
        // "0.00 to +∞".
        return (lo is null ? "−∞" : Fmt(lo)) + " to " + (hi is null ? "+∞" : Fmt(hi));
    }

    /// <summary>
    /// Falls back to 0.5 as the threshold when no widget is loaded.
    /// </summary>
    private string StateWord(double v) => v >= (_widget?.OnThreshold ?? 0.5) ? "ON" : "OFF";
    private string ConfirmText() => ESignRequired ? "Sign & write" : "Write";

    // Decimals as stored; N/A when there is no value.
    private string Fmt(double? v) => v is null || double.IsNaN(v.Value) ? "N/A" : v.Value.ToString("F" + Decimals, CultureInfo.InvariantCulture);

    /// <summary>
    /// A null input value becomes an empty string, which Problem treats as blank rather than
    /// invalid.
    /// </summary>
    private void OnText(ChangeEventArgs e) => _text = e.Value?.ToString() ?? "";

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Enter submits only when no signature is required; the empty signature and reason passed
        // here are not sent, because Confirm drops them in that case.
        if (e.Key == "Enter" && Valid && !ESignRequired && !_writing) await Confirm(("", ""));
    }

    private async Task Confirm((string Signature, string Reason) sign)
    {
        // Checked again because state may have changed between the render that enabled the button
        // and this call.
        if (_widget is null || !Valid) return;
        _writing = true;
        _error = null;
        try
        {
            var w = _widget;
            double value = NewValue;
            // Signature and reason are sent only when e-signing is required; otherwise both are
            // null.
            var r = await Api.HmiWriteAsync(w.Tag, value, ESignRequired ? sign.Signature : null, ESignRequired ? sign.Reason : null);
            if (!r.Success)
            {
                // On failure the dialog stays open with the server message so the user can retry
                // or cancel.
                _error = r.Message ?? "Write failed.";
                return;
            }
            // Confirmation message, with the unit as text.
            string done = $"Wrote {Fmt(value)}{(string.IsNullOrEmpty(Unit) ? "" : " " + Unit)} to {w.Tag}" +
                (r.Data?.Verified == true ? " · read-back verified" : "");
            // The message is built before Close because Unit reads _widget, which Close clears;
            // the dialog closes before OnWritten runs.
            Close();
            await OnWritten.InvokeAsync(done);
        }
        catch (Exception ex) { _error = "Error: " + ex.Message; }
        finally { _writing = false; }
    }

    /// <summary>
    /// Leaves _tag, _text and _buttonValue as they are; OpenAsync resets them on the next open.
    /// </summary>
    private void Close() { _widget = null; _error = null; }
}
