/*
 * Edits an expression string with inline validation, an optional tag picker and, when a scope is
 * supplied, a live evaluation preview. The draft lives in _text and is revalidated and
 * re-evaluated on every render. Keystrokes only update the draft, while a change event or a tag
 * insertion commits it to the parent through ValueChanged, with blank text sent as null. _last
 * remembers the value last sent or received, so OnParametersSet overwrites the draft only when the
 * parent passes something new. Preview must run before the colour check because it fills _preview
 * as a side effect.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// An expression editor with a live preview. The textarea carries the expression;
/// below it either the validation error or, when a <see cref="Scope"/> is given, the
/// evaluated value of the current draft (with a colour swatch for colour results).
/// <para>
/// <see cref="Scope"/> is the tag/time lookup; without it the expression is only
/// validated and no preview is shown. <see cref="Tags"/> feeds a picker that appends a
/// {Tag} reference. An empty value means "no expression" — the parameter is then
/// null, so callers can keep using null as off.
/// </para>
/// </summary>
public class ExprInput : ComponentBase
{
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public IExprScope? Scope { get; set; }
    [Parameter] public string? Placeholder { get; set; } = "{Tag} > 50 ? 'HIGH' : 'OK'";
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? AriaLabel { get; set; } = "Expression";
    [Parameter] public string? Class { get; set; }
    [Parameter] public IReadOnlyList<string>? Tags { get; set; }

    private string _text = "";
    /// <summary>
    /// Value last received from or sent to the parent; comparing against it lets a parent re-render
    /// that passes the same Value leave an uncommitted draft alone.
    /// </summary>
    private string? _last;
    private string _tagPick = "";
    /// <summary>
    /// Six hex characters of a fresh Guid give each instance its own datalist id, so several
    /// editors on one page are unlikely to share a suggestion list.
    /// </summary>
    private readonly string ListId = "expr-tags-" + Guid.NewGuid().ToString("N")[..6];

    private string? Error
    {
        // Recomputed on every access, so the class, the message and the preview branch all see the
        // current draft; a blank draft never counts as an error.
        get { return (string.IsNullOrWhiteSpace(_text) ? null : Expr.Validate(_text)); }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "expr-in " + (Error != null ? "invalid" : "") + " " + Class);
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "expr-row");
        __builder.OpenElement(4, "textarea");
        __builder.AddAttribute(5, "id", Id);
        __builder.AddAttribute(6, "rows", "1");
        __builder.AddAttribute(7, "spellcheck", "false");
        __builder.AddAttribute(8, "autocomplete", "off");
        __builder.AddAttribute(9, "aria-label", AriaLabel);
        __builder.AddAttribute(10, "placeholder", Placeholder);
        __builder.AddAttribute(11, "value", _text);
        __builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>((object)this, OnInput));
        // oninput only refreshes the draft for live validation, and the parent hears about the
        // text on the change event, which fires when the field loses focus after an edit.
        __builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, OnChange));
        __builder.CloseElement();
        if (Tags is { Count: > 0 })
        {
            __builder.OpenElement(14, "input");
            __builder.AddAttribute(15, "class", "expr-tag");
            __builder.AddAttribute(16, "list", ListId);
            __builder.AddAttribute(17, "placeholder", "+ tag");
            __builder.AddAttribute(18, "aria-label", "Insert a tag");
            __builder.AddAttribute(19, "title", "Insert a tag reference {Tag}");
            __builder.AddAttribute(20, "value", _tagPick);
            __builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, InsertTag));
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\r\n            ");
            __builder.OpenElement(23, "datalist");
            __builder.AddAttribute(24, "id", ListId);
            // Only the first 1500 tags become datalist options.
            foreach (string tag in Tags.Take(1500))
            {
                __builder.OpenElement(25, "option");
                __builder.AddAttribute(26, "value", tag);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (Error != null)
        {
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "expr-msg err");
            __builder.AddAttribute(29, "role", "alert");
            __builder.AddContent(30, Error);
            __builder.CloseElement();
        }
        else if (Scope != null && !string.IsNullOrWhiteSpace(_text))
        {
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "expr-msg res");
            __builder.AddAttribute(33, "title", "Result with the current live values");
            __builder.AddMarkupContent(34, "\r\n            = ");
            __builder.OpenElement(35, "span");
            __builder.AddAttribute(36, "class", "v");
            // Preview() must run before LooksLikeColor, because it sets _preview for the current
            // draft.
            __builder.AddContent(37, Preview());
            __builder.CloseElement();
            if (LooksLikeColor(_preview))
            {
                __builder.OpenElement(38, "span");
                __builder.AddAttribute(39, "class", "sw");
                __builder.AddAttribute(40, "style", "background:" + _preview);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Example: the user commits "   ", so _last becomes "   " and null is sent; when the
        // parent passes null back, null differs from _last and the box resets to empty with _last
        // null.
        if (Value != _last) { _text = Value ?? ""; _last = Value; }
    }

    private void OnInput(ChangeEventArgs e) { _text = e.Value?.ToString() ?? ""; }

    private async Task OnChange(ChangeEventArgs e)
    {
        _text = e.Value?.ToString() ?? "";
        await Commit();
    }

    private async Task Commit()
    {
        // Set before invoking, so that when the parent echoes the same text back as Value,
        // OnParametersSet sees no change and keeps the draft.
        _last = _text;
        await ValueChanged.InvokeAsync(string.IsNullOrWhiteSpace(_text) ? null : _text);
    }

    private async Task InsertTag(ChangeEventArgs e)
    {
        string? tag = e.Value?.ToString()?.Trim();
        _tagPick = "";
        if (string.IsNullOrEmpty(tag)) return;
        // A blank draft becomes just the reference; otherwise trailing whitespace is dropped and
        // one space is added, so "{A} > 5 " plus B gives "{A} > 5 {B}". Unlike typing, the result
        // is committed at once.
        _text = string.IsNullOrWhiteSpace(_text) ? "{" + tag + "}" : _text.TrimEnd() + " {" + tag + "}";
        await Commit();
    }

    private string? _preview;

    /// <summary>
    /// String results are shown in single quotes and null as the word null, while _preview holds
    /// Expr.Text of the value for the swatch check. An ExprException is shown as text and clears
    /// _preview; other exceptions are not caught here.
    /// </summary>
    private string Preview()
    {
        try
        {
            object? v = Expr.Eval(_text, Scope);
            _preview = v == null ? null : Expr.Text(v);
            return v == null ? "null" : v is string s ? "'" + s + "'" : Expr.Text(v);
        }
        catch (ExprException ex) { _preview = null; return "error: " + ex.Message; }
    }

    private static bool LooksLikeColor(string? s)
    {
        // Accepts any string of length 4 or 7 that starts with '#', such as "#abc" or "#12ab9f".
        // The other characters are not checked, so "#xyz" also gets a swatch.
        return s != null && s.Length is 4 or 7 && s[0] == '#';
    }
}
