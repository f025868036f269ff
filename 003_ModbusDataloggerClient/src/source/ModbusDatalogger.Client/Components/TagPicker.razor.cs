/*
 * A Blazor combobox that lets the user type to search a tag catalogue loaded from
 * TagCatalogService. It lists up to 60 ranked matches and reports the chosen name through the
 * Value/ValueChanged two-way binding. The render tree is built by hand, and typing, key, focus,
 * blur and mouse events update private state: the typed text, the match list and the highlighted
 * index. Blazor re-renders the component after each of these handlers. Commit decides, on blur or
 * on Enter with nothing highlighted, whether the text becomes a catalogue name, stays as free text
 * or reverts to Value.
 */
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Replaces a &lt;select&gt; tag list with a searchable text input.
///
/// The component binds a free string (a tag name) and is dropped in wherever a tag is chosen.
/// </summary>
public class TagPicker : ComponentBase
{
    /// <summary>
    /// Caps how many options are rendered; matches past this are only counted in _more.
    /// </summary>
    private const int MaxShown = 60;

    /// <summary>
    /// Uses the first 8 hex characters of a GUID so several pickers on one page get distinct
    /// listbox and option ids, e.g. list "tp-3f9a0c12" with options "tp-3f9a0c12-0",
    /// "tp-3f9a0c12-1".
    /// </summary>
    private readonly string _listId = "tp-" + Guid.NewGuid().ToString("N")[..8];
    private IReadOnlyList<TagCatalogItem> _all = Array.Empty<TagCatalogItem>();
    private List<TagCatalogItem> _matches = new();
    private string _text = "";
    /// <summary>
    /// Index into _matches of the highlighted option; -1 means none is highlighted.
    /// </summary>
    private int _active = -1;
    private int _more;
    /// <summary>
    /// Last Value seen from the parent or sent by Emit; OnParametersSet compares against it to tell
    /// a real outside change from a re-render.
    /// </summary>
    private string? _lastValue;
    private bool _open;

    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    [Parameter] public string Placeholder { get; set; } = "Search tags…";
    [Parameter] public string AriaLabel { get; set; } = "Tag";
    [Parameter] public string? Id { get; set; }
    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public string InputClass { get; set; } = "";
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Whether system tags are listed; set to false to hide them.</summary>
    [Parameter] public bool IncludeSystem { get; set; } = true;

    /// <summary>
    /// Accept values that are not in the catalog; off where the value must resolve to a real tag.
    /// </summary>
    [Parameter] public bool AllowFreeText { get; set; } = true;

    /// <summary>Restrict to writable tags.</summary>
    [Parameter] public bool WritableOnly { get; set; }

    /// <summary>Restrict to numeric tags.</summary>
    [Parameter] public bool NumericOnly { get; set; }

    /// <summary>Restrict to one device.</summary>
    [Parameter] public int? DeviceId { get; set; }

    [Inject] TagCatalogService Catalog { get; set; } = null!;

    /// <summary>
    /// Whether the typed text names a tag that is <b>in the loaded catalogue</b>.  Null while the
    /// catalogue is empty, so no warning is shown before anything has been loaded.
    /// </summary>
    private bool? Known => _all.Count == 0 ? null : _all.Any(t => string.Equals(t.Name, _text.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tag-picker " + CssClass);
        // focusout bubbles from the input to this div, so leaving the input closes the list and
        // commits the text.
        builder.AddAttribute(2, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", Id);
        builder.AddAttribute(5, "class", "form-control " + InputClass);
        builder.AddAttribute(6, "role", "combobox");
        builder.AddAttribute(7, "aria-autocomplete", "list");
        builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(9, "aria-controls", _listId);
        // A null value makes Blazor omit the attribute, so no descendant is announced while the
        // list is closed or nothing is highlighted.
        builder.AddAttribute(10, "aria-activedescendant", _open && _active >= 0 ? $"{_listId}-{_active}" : null);
        builder.AddAttribute(11, "aria-label", AriaLabel);
        builder.AddAttribute(12, "autocomplete", "off");
        builder.AddAttribute(13, "spellcheck", "false");
        builder.AddAttribute(14, "placeholder", Placeholder);
        builder.AddAttribute(15, "disabled", Disabled);
        builder.AddAttribute(16, "value", _text);
        builder.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(19, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, Open));
        builder.AddAttribute(20, "data-select-on-focus");
        builder.CloseElement();

        // The warning needs Known to be exactly false, so it stays hidden while the catalogue is
        // still empty and Known is null.
        if (Known == false && !string.IsNullOrWhiteSpace(_text))
        {
            builder.AddMarkupContent(21, "<span class=\"tag-picker-warn\" title=\"This tag is not in the tag database\">?</span>");
        }

        if (_open && _matches.Count > 0)
        {
            builder.OpenElement(22, "ul");
            builder.AddAttribute(23, "id", _listId);
            builder.AddAttribute(24, "class", "tag-picker-list");
            builder.AddAttribute(25, "role", "listbox");

            for (var i = 0; i < _matches.Count; i++)
            {
                var item = _matches[i];
                var index = i;

                builder.OpenElement(26, "li");
                builder.AddAttribute(27, "id", $"{_listId}-{index}");
                builder.AddAttribute(28, "role", "option");
                builder.AddAttribute(29, "aria-selected", index == _active ? "true" : "false");
                builder.AddAttribute(30, "class", (index == _active ? "active" : "") + " " + (item.IsSystem ? "system" : ""));
                // Picks on mousedown and prevents the default so the input keeps focus. Otherwise
                // focusout would close the list and commit the typed text before a click could
                // arrive.
                builder.AddAttribute(31, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(item)));
                builder.AddEventPreventDefaultAttribute(32, "onmousedown", true);

                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "tp-name");
                builder.AddContent(35, item.Name);
                builder.CloseElement();

                builder.AddMarkupContent(36, "\n");

                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "tp-meta");
                builder.AddContent(39, item.Path);
                builder.AddContent(40, string.IsNullOrEmpty(item.Unit) ? "" : " · " + item.Unit);
                builder.AddMarkupContent(41, " · ");
                builder.AddContent(42, item.DataType);
                builder.AddContent(43, item.Writable ? " · R/W" : "");
                builder.CloseElement();

                builder.CloseElement();
            }

            // A trailing count row with the presentation role, so it is not treated as a
            // selectable option.
            if (_more > 0)
            {
                builder.OpenElement(44, "li");
                builder.AddAttribute(45, "class", "tp-more");
                builder.AddAttribute(46, "role", "presentation");
                builder.AddContent(47, _more);
                builder.AddContent(48, " more. Keep typing to narrow the list.");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The result may be empty at this point; Open retries the load on focus.
        _all = await Catalog.GetAsync(false);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Only a Value different from the last one seen resets the text, so a re-render with an
        // unchanged Value keeps whatever the user is typing.
        if (Value == _lastValue)
        {
            return;
        }
        _lastValue = Value;
        _text = Value ?? "";
    }

    /// <summary>
    /// Applies the parameter filters; each clause passes when its option is off. NumericOnly
    /// excludes only the String data type.
    /// </summary>
    private IEnumerable<TagCatalogItem> Candidates =>
        _all.Where(t =>
            (IncludeSystem || !t.IsSystem) &&
            (!WritableOnly || t.Writable) &&
            (!NumericOnly || t.DataType != TagDataType.String) &&
            (DeviceId is null || t.DeviceId == DeviceId));

    private void Filter()
    {
        var q = _text.Trim();
        List<TagCatalogItem> ranked;
        // When the text is empty or equals the current Value, the full candidate list is shown.
        // Reopening a filled picker then lists every option with the current one highlighted, not
        // just itself.
        if (q.Length > 0 && !string.Equals(q, Value, StringComparison.OrdinalIgnoreCase))
        {
            // A name‑prefix hit outranks one that only appears in the name, path or description.
            ranked = Candidates.Where(t =>
                    t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    t.Path.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    t.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
        }
        else
        {
            ranked = Candidates.ToList();
        }

        // OrderBy is stable, so each group keeps catalogue order. For example, 75 ranked hits show
        // 60 and set _more to 15.
        _matches = ranked.Take(MaxShown).ToList();
        _more = ranked.Count - _matches.Count;
        // Highlights the current Value if it is among the shown matches, otherwise sets -1.
        _active = _matches.FindIndex(t => string.Equals(t.Name, Value, StringComparison.OrdinalIgnoreCase));
    }

    private async Task Open()
    {
        // Load the catalogue here if it was still empty when the component initialised.
        if (_all.Count == 0)
        {
            // Loads the catalogue on focus if it was still empty after initialisation.
            _all = await Catalog.GetAsync(false);
        }
        _open = true;
        Filter();
    }

    private void OnInput(ChangeEventArgs e)
    {
        _text = e.Value?.ToString() ?? "";
        _open = true;
        Filter();
        // Highlights the first match after typing so Enter picks it; a shown match equal to Value
        // stays highlighted instead.
        if (_active < 0 && _matches.Count > 0)
        {
            _active = 0;
        }
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown":
                if (!_open)
                {
                    await Open();
                }
                else if (_matches.Count > 0)
                {
                    // Wraps around: with 5 matches, 4 goes to 0, and -1 also goes to 0.
                    _active = (_active + 1) % _matches.Count;
                }
                break;

            case "ArrowUp":
                if (_matches.Count > 0)
                {
                    // From 0 or -1 this jumps to the last match. Unlike ArrowDown, it never opens
                    // the list.
                    _active = _active <= 0 ? _matches.Count - 1 : _active - 1;
                }
                break;

            case "Enter":
                // Enter picks the highlighted option only while the list is open and the index is
                // in range; otherwise the typed text goes through Commit.
                if (_open && _active >= 0 && _active < _matches.Count)
                {
                    await Pick(_matches[_active]);
                }
                else
                {
                    await Commit();
                }
                break;

            case "Escape":
                // Closes the list and reverts the text to the bound Value without emitting
                // anything.
                _open = false;
                _text = Value ?? "";
                break;
        }
    }

    private async Task Pick(TagCatalogItem item)
    {
        _text = item.Name;
        _open = false;
        await Emit(item.Name);
    }

    private async Task Blur()
    {
        _open = false;
        await Commit();
    }

    private async Task Commit()
    {
        var text = _text.Trim();
        // Looks in the whole catalogue, not Candidates, so a name hidden by WritableOnly or a
        // similar filter is still accepted here.
        var exact = _all.FirstOrDefault(x => string.Equals(x.Name, text, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            // Normalises casing to the catalogue name, e.g. "pump1" becomes "Pump1".
            _text = exact.Name;
            await Emit(exact.Name);
        }
        else if (AllowFreeText || text.Length == 0)
        {
            // Cleared text is always emitted as "", even when free text is off.
            await Emit(text.Length == 0 ? "" : text);
        }
        else
        {
            // Rejected text reverts to the bound Value and nothing is emitted.
            _text = Value ?? "";
        }
    }

    private async Task Emit(string? value)
    {
        // The comparison is ordinal, so a change only in casing is still emitted, and a null Value
        // differs from "".
        if (string.Equals(value, Value, StringComparison.Ordinal))
        {
            return;
        }
        // Records the value before invoking the callback, so when the parent passes it back,
        // OnParametersSet sees no change and leaves _text alone.
        _lastValue = value;
        await ValueChanged.InvokeAsync(value);
    }
}
