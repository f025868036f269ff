/*
 * Shows a modal with four tabs for device templates: apply one to the open device, browse the
 * library with export and delete, import a template from JSON, and build a template from the
 * current device. Every server call goes through the injected API client, and the library list is
 * reloaded after each change. Private fields hold the tab, message and form state between renders.
 * The markup is built by hand in BuildRenderTree: a Modal whose body is RenderBody, which draws
 * the message, the tab bar and then the active tab.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using System.Text.Json;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Hand-built render tree; each Render helper opens its own region, so sequence numbers restart at
/// 0 inside it.
/// </summary>
public class TemplateLibrary : ComponentBase
{
    // Manage the device templates: apply one to the open device (turn a
    // manufacturer's register list into tags and alarms), import or export a
    // template file (which is how a new model is added), and save this device
    // as a template.
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public bool Show { get; set; }

    /// <summary>0 = no device is open; only library work is offered.</summary>
    [Parameter] public int DeviceId { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Raised after a template is applied so the editor can reload its tags.</summary>
    [Parameter] public EventCallback OnApplied { get; set; }

    /// <summary>
    /// Web defaults (camelCase, case-insensitive names) plus indentation; used both to parse pasted
    /// or uploaded JSON and to write device downloads, so a downloaded file parses the same way on
    /// import.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private List<DeviceTemplateSummary> _list = [];
    private string _tab = "library";
    private bool _busy;
    private bool _ok;
    /// <summary>
    /// Tracks whether the modal was already shown, so the open-time setup runs only once per
    /// opening rather than on every parent re-render.
    /// </summary>
    private bool _wasShown;
    private string? _msg;

    // Apply
    private string? _key;
    private string _prefix = "";
    private bool _alarms = true;

    // Import
    private string _json = "";

    // Save this device
    private string _saveKey = "";
    private string _saveMfr = "";
    private string _saveModel = "";

    protected override async Task OnParametersSetAsync()
    {
        // Setup runs only when Show changes from false to true. When the parent re-renders with
        // Show still true, nothing is reset. Closing clears the flag, so the next opening reloads
        // the list and picks the starting tab again; _key, _prefix and _alarms are not reset.
        if (!Show) { _wasShown = false; return; }
        if (_wasShown) return;
        _wasShown = true;
        // Without a device (DeviceId 0) the apply and save tabs are not drawn, so the modal starts
        // on the library tab.
        _tab = DeviceId > 0 ? "apply" : "library";
        _msg = null;
        await Reload();
    }

    private async Task Reload()
    {
        var r = await Api.GetTemplatesAsync();
        // A null Data from the API becomes an empty list, so the table and picker always get a
        // list.
        _list = r.Data ?? [];
    }

    private async Task Apply()
    {
        _busy = true; _msg = null;
        try
        {
            // _key can be null here only if the button's disabled check is bypassed; the button is
            // disabled while _key is empty.
            var r = await Api.ApplyTemplateAsync(_key, new ApplyTemplateRequest
            {
                DeviceId = DeviceId, Prefix = _prefix, CreateAlarms = _alarms
            });
            _ok = r.Success;
            // At most the first five errors are added to the message. For example, 8 errors gives
            // the server message followed by errors 1 to 5, joined by spaces.
            _msg = r.Message + (r.Data?.Errors.Count > 0 ? " " + string.Join(" ", r.Data.Errors.Take(5)) : "");
            // The catalog is invalidated before OnApplied runs, so the parent's reload happens
            // after the cached data is dropped.
            if (r.Success) { Catalog.Invalidate(); await OnApplied.InvokeAsync(); }
        }
        finally { _busy = false; }
    }

    // ----- import -----

    private async Task LoadFile(InputFileChangeEventArgs e)
    {
        // OpenReadStream refuses files over 2 × 1024 × 1024 = 2,097,152 bytes by throwing. The
        // text only fills _json: the textarea shows it, and Import parses it later.
        using var reader = new StreamReader(e.File.OpenReadStream(2 * 1024 * 1024));
        _json = await reader.ReadToEndAsync();
    }

    private async Task Import()
    {
        _msg = null;
        DeviceTemplateDto? dto;
        // Parsed on the client first, so malformed JSON is reported without a server call.
        try { dto = JsonSerializer.Deserialize<DeviceTemplateDto>(_json, JsonOpts); }
        catch (JsonException ex) { _ok = false; _msg = "Not valid JSON: " + ex.Message; return; }
        // Reached when the text is the JSON literal null.
        if (dto is null) { _ok = false; _msg = "Empty template."; return; }

        var r = await Api.ImportTemplateAsync(dto);
        _ok = r.Success; _msg = r.Message;
        // On success the text is cleared and the view moves to the library tab, where the
        // refreshed list shows the new entry.
        if (r.Success) { _json = ""; await Reload(); _tab = "library"; }
    }

    private async Task ExportOne(string key)
    {
        var bytes = await Api.ExportTemplateAsync(key);
        // The server's bytes are sent to the JS download function as base64, with a filename of
        // the form key + ".template.json".
        await JS.InvokeVoidAsync("torroriaDownload", key + ".template.json", "application/json",
            Convert.ToBase64String(bytes));
    }

    private async Task DeleteOne(string key)
    {
        // The list is reloaded whether or not the delete succeeded, so the table matches the
        // server either way.
        var r = await Api.DeleteTemplateAsync(key);
        _ok = r.Success; _msg = r.Message;
        await Reload();
    }

    // ----- save this device -----

    private async Task<DeviceTemplateDto?> FromDevice()
    {
        // Inputs are trimmed before sending. The server builds the DTO from the device's tags and
        // alarm rules.
        var r = await Api.TemplateFromDeviceAsync(DeviceId, _saveKey.Trim(), _saveMfr.Trim(), _saveModel.Trim());
        // A message is set only on failure. Callers treat a null result as the signal to stop.
        if (!r.Success) { _ok = false; _msg = r.Message; }
        return r.Data;
    }

    private async Task SaveDevice()
    {
        _busy = true; _msg = null;
        try
        {
            var dto = await FromDevice();
            if (dto is null) return;
            // Saving reuses the import endpoint with the DTO the server just built, so saved and
            // imported templates go through the same path.
            var r = await Api.ImportTemplateAsync(dto);
            _ok = r.Success; _msg = r.Message;
            if (r.Success) await Reload();
        }
        finally { _busy = false; }
    }

    private async Task DownloadDevice()
    {
        var dto = await FromDevice();
        if (dto is null) return;
        // Serialized on the client with JsonOpts, so the file uses the same casing Import expects.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dto, JsonOpts);
        // A blank key falls back to the filename "device.template.json".
        await JS.InvokeVoidAsync("torroriaDownload",
            (string.IsNullOrWhiteSpace(dto.Key) ? "device" : dto.Key) + ".template.json",
            "application/json", Convert.ToBase64String(bytes));
    }

    private Task Close() => OnClose.InvokeAsync();

    // ----- layout -----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Show", Show);
        builder.AddComponentParameter(2, "Title", "Device templates");
        builder.AddComponentParameter(3, "Width", "860px");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, Close));
        // The body is passed as a RenderFragment delegate, so RenderBody runs each time the Modal
        // renders its content and reads the current field values.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder b)
    {
        if (!string.IsNullOrEmpty(_msg))
        {
            b.OpenElement(0, "div");
            // _ok picks success or error styling for whichever operation set _msg last.
            b.AddAttribute(1, "class", "alert " + (_ok ? "alert-success" : "alert-error"));
            b.AddContent(2, _msg);
            b.CloseElement();
        }

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "tab-bar");
        b.AddAttribute(5, "style", "margin-bottom:0.8rem;");
        // Tab sequence numbers 6 to 9 stay fixed even when the device-only tabs are skipped, so
        // the diff can still match the remaining buttons.
        if (DeviceId > 0) RenderTab(b, 6, "apply", "Apply to this device");
        RenderTab(b, 7, "library", "Library");
        RenderTab(b, 8, "import", "Import");
        if (DeviceId > 0) RenderTab(b, 9, "save", "Save this device as a template");
        b.CloseElement();

        // Any _tab value not listed here renders no body.
        switch (_tab)
        {
            case "apply": RenderApply(b); break;
            case "library": RenderLibrary(b); break;
            case "import": RenderImport(b); break;
            case "save": RenderSave(b); break;
        }
    }

    private void RenderTab(RenderTreeBuilder b, int seq, string tab, string label)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "tab-item " + (_tab == tab ? "active" : ""));
        // The lambda captures this call's tab name. An EventCallback created with this as receiver
        // re-renders the component after the click, which moves the active class.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = tab; }));
        b.AddContent(3, label);
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderApply(RenderTreeBuilder b)
    {
        b.OpenRegion(100);
        b.OpenComponent<TemplatePicker>(0);
        // Manual two-way binding: each value goes down together with a Changed callback that
        // writes the picker's edits back into this component's fields.
        b.AddComponentParameter(1, "Templates", _list);
        b.AddComponentParameter(2, "Key", _key);
        b.AddComponentParameter(3, "KeyChanged", EventCallback.Factory.Create<string>(this, v => { _key = v; }));
        b.AddComponentParameter(4, "Prefix", _prefix);
        b.AddComponentParameter(5, "PrefixChanged", EventCallback.Factory.Create<string>(this, v => { _prefix = v; }));
        b.AddComponentParameter(6, "CreateAlarms", _alarms);
        b.AddComponentParameter(7, "CreateAlarmsChanged", EventCallback.Factory.Create<bool>(this, v => { _alarms = v; }));
        b.CloseComponent();

        b.OpenElement(8, "button");
        b.AddAttribute(9, "class", "btn btn-primary");
        b.AddAttribute(10, "style", "margin-top:0.6rem;");
        // Disabled until a template is picked and while an apply is running; _busy is cleared in
        // Apply's finally block even if the call throws.
        b.AddAttribute(11, "disabled", string.IsNullOrEmpty(_key) || _busy);
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
        if (_busy) b.AddMarkupContent(13, "<span class=\"spinner-sm\"></span>");
        b.AddMarkupContent(14, " Create tags");
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderLibrary(RenderTreeBuilder b)
    {
        b.OpenRegion(200);
        b.OpenElement(0, "table");
        b.AddAttribute(1, "class", "data-table");
        b.AddMarkupContent(2, "<thead><tr><th>Category</th><th>Model</th><th>Tags</th><th>Alarms</th><th>Source</th><th></th></tr></thead>");
        b.OpenElement(3, "tbody");
        // Each row reuses sequence numbers 4 to 28, as loop bodies do. Each lambda captures its
        // own iteration's t, so every button acts on its own row's key.
        foreach (var t in _list)
        {
            b.OpenElement(4, "tr");

            b.OpenElement(5, "td");
            b.AddContent(6, t.Category);
            b.CloseElement();

            b.OpenElement(7, "td");
            b.OpenElement(8, "strong");
            b.AddContent(9, t.DisplayName);
            b.CloseElement();
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "cell-sub");
            b.AddContent(12, t.Description);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(13, "td");
            b.AddContent(14, t.TagCount);
            b.CloseElement();

            b.OpenElement(15, "td");
            b.AddContent(16, t.AlarmCount);
            b.CloseElement();

            b.OpenElement(17, "td");
            b.AddContent(18, t.BuiltIn ? "built-in" : "this site");
            b.CloseElement();

            b.OpenElement(19, "td");
            b.AddAttribute(20, "style", "white-space:nowrap;");
            b.OpenElement(21, "button");
            b.AddAttribute(22, "class", "btn btn-ghost btn-sm");
            b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportOne(t.Key)));
            b.AddContent(24, "Export");
            b.CloseElement();
            // Only site templates get a Delete button; built-in rows can only be exported.
            if (!t.BuiltIn)
            {
                b.OpenElement(25, "button");
                b.AddAttribute(26, "class", "btn btn-ghost btn-sm");
                b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteOne(t.Key)));
                b.AddContent(28, "Delete");
                b.CloseElement();
            }
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(29, "<div class=\"form-hint\">Built-in maps come from the manufacturers' register lists. Always confirm the first values with the device's Test button.</div>");
        b.CloseRegion();
    }

    private void RenderImport(RenderTreeBuilder b)
    {
        b.OpenRegion(300);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-group");
        b.AddMarkupContent(2, "<label class=\"form-label\" for=\"tpl-file\">Template file (.json)</label>");
        b.OpenComponent<InputFile>(3);
        b.AddComponentParameter(4, "id", "tpl-file");
        b.AddComponentParameter(5, "class", "form-control");
        b.AddComponentParameter(6, "accept", ".json,application/json");
        b.AddComponentParameter(7, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadFile));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "form-group");
        b.AddMarkupContent(10, "<label class=\"form-label\" for=\"tpl-json\">…or paste</label>");
        b.OpenElement(11, "textarea");
        b.AddAttribute(12, "id", "tpl-json");
        b.AddAttribute(13, "class", "form-control font-mono");
        b.AddAttribute(14, "rows", "8");
        b.AddAttribute(15, "placeholder", "{ \"format\": \"torroria-device-template\", \"key\": \"…\", \"tags\": [ … ] }");
        // Hand-written equivalent of @bind. The value is formatted in, the binder writes back to
        // _json on change, and SetUpdatesAttributeName tells the renderer that this event updates
        // the value attribute.
        b.AddAttribute(16, "value", BindConverter.FormatValue(_json));
        b.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, v => { _json = v; }, _json));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(18, "button");
        b.AddAttribute(19, "class", "btn btn-primary");
        // Empty or whitespace-only text keeps the button disabled, so Import never sees an empty
        // string. Such a string would fail to parse as JSON.
        b.AddAttribute(20, "disabled", string.IsNullOrWhiteSpace(_json) || _busy);
        b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Import));
        b.AddContent(22, "Add to library");
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderSave(RenderTreeBuilder b)
    {
        b.OpenRegion(400);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row");
        // Each input gets its own region sequence (2, 3, 4), so the three inputs stay distinct in
        // the diff.
        RenderInput(b, 2, "Key", "site-pump-panel", _saveKey, v => { _saveKey = v; });
        RenderInput(b, 3, "Manufacturer", null, _saveMfr, v => { _saveMfr = v; });
        RenderInput(b, 4, "Model", null, _saveModel, v => { _saveModel = v; });
        b.CloseElement();

        b.AddMarkupContent(5, "<div class=\"form-hint\">Takes this device's tags (the common name prefix is removed) and the alarm rules on them.</div>");

        b.OpenElement(6, "div");
        b.AddAttribute(7, "style", "display:flex;gap:0.5rem;margin-top:0.5rem;");
        b.OpenElement(8, "button");
        b.AddAttribute(9, "class", "btn btn-primary");
        // Both buttons share the busy flag, but only SaveDevice sets it.
        b.AddAttribute(10, "disabled", _busy);
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDevice));
        b.AddContent(12, "Add to library");
        b.CloseElement();
        b.OpenElement(13, "button");
        b.AddAttribute(14, "class", "btn btn-ghost");
        b.AddAttribute(15, "disabled", _busy);
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadDevice));
        b.AddContent(17, "Download .json");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderInput(RenderTreeBuilder b, int seq, string label, string? placeholder, string value, Action<string> setter)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-group");
        b.OpenElement(2, "label");
        b.AddAttribute(3, "class", "form-label");
        b.AddContent(4, label);
        b.CloseElement();
        b.OpenElement(5, "input");
        b.AddAttribute(6, "class", "form-control");
        // The placeholder attribute is left out entirely when null, rather than rendered empty.
        if (placeholder is not null) b.AddAttribute(7, "placeholder", placeholder);
        b.AddAttribute(8, "value", BindConverter.FormatValue(value));
        // The binder calls setter with the changed text. The current value is passed as the
        // binder's existing value, and the updated field is read back on the next render.
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }
}
