/*
 * A Blazor component for choosing one asset id of a given kind. The user can pick from a dropdown
 * filled from the API, or upload a new file, which is then selected. It takes part in two-way
 * binding through Value and ValueChanged: it never assigns Value itself, but reports each choice
 * through ValueChanged and relies on the parent to pass the new Value back. The asset list is
 * loaded on initialization and again after each successful upload. While an upload runs, the
 * `_uploading` flag swaps the icon for a spinner and disables the file input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components;

public class AssetPicker : ComponentBase
{
    /// <summary>"model" (.glb) or "image" (png/jpg/svg/webp).</summary>
    [Parameter] public string Kind { get; set; } = "image";
    /// <summary>
    /// Null means nothing is selected, which matches the placeholder option whose value is empty.
    /// </summary>
    [Parameter] public int? Value { get; set; }
    [Parameter] public EventCallback<int?> ValueChanged { get; set; }
    [Inject] private ApiClient Api { get; set; } = null!;

    private List<AssetInfo> _assets = [];
    private bool _uploading;
    private string? _error;

    /// <summary>
    /// This is null when Value is null or when the id is not in the loaded list, for example before
    /// Refresh has finished.
    /// </summary>
    private AssetInfo? Selected => _assets.FirstOrDefault(a => a.Id == Value);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Any Kind other than "model" gets image labels and the image accept filter, but the
        // thumbnail further down needs Kind to be exactly "image".
        var isModel = Kind == "model";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "asset-pick");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "asset-row");

        builder.OpenElement(4, "select");
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "aria-label", isModel ? "3D model" : "Image");
        builder.AddAttribute(7, "value", Value?.ToString() ?? "");
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelect));
        builder.OpenElement(9, "option");
        builder.AddAttribute(10, "value");
        builder.AddContent(11, isModel ? "Select a model..." : "Select an image...");
        builder.CloseElement();
        // Sequence numbers 12–17 repeat on every loop pass. The options carry no keys, so the diff
        // matches them by position.
        foreach (var asset in _assets)
        {
            builder.OpenElement(12, "option");
            // The option value is the asset id, which OnSelect parses back to an int.
            builder.AddAttribute(13, "value", asset.Id);
            builder.AddContent(14, asset.Name);
            builder.AddContent(15, " (");
            builder.AddContent(16, Size(asset.Size));
            builder.AddContent(17, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");

        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "class", "btn btn-ghost btn-sm asset-up");
        builder.AddAttribute(21, "title", "Upload a new " + (isModel ? "GLB model" : "image"));
        if (_uploading)
        {
            builder.AddMarkupContent(22, "<span class=\"spinner-sm\"></span>");
        }
        else
        {
            builder.OpenComponent<Icon>(23);
            builder.AddComponentParameter(24, "Name", "upload");
            builder.AddComponentParameter(25, "Size", 14);
            builder.CloseComponent();
        }
        builder.AddMarkupContent(26, "<span>Upload</span>\r\n            ");
        // The input is hidden inside the label, so clicking the label opens the file dialog. It is
        // disabled while uploading so that a second upload cannot start.
        builder.OpenComponent<InputFile>(27);
        builder.AddComponentParameter(28, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Upload));
        builder.AddComponentParameter(29, "accept", isModel ? ".glb" : ".png,.jpg,.jpeg,.webp,.svg");
        builder.AddComponentParameter(30, "style", "display:none");
        builder.AddComponentParameter(31, "disabled", _uploading);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "pp-hint err");
            builder.AddAttribute(34, "role", "alert");
            builder.AddContent(35, _error);
            builder.CloseElement();
        }

        // The thumbnail is built from the id alone, so it shows even if that id is not in
        // `_assets`.
        if (Kind == "image" && Value is int id)
        {
            builder.OpenElement(36, "img");
            builder.AddAttribute(37, "class", "asset-thumb");
            builder.AddAttribute(38, "src", ApiClient.AssetUrl(id));
            builder.AddAttribute(39, "alt", "Selected image");
            builder.CloseElement();
        }

        // When Selected is null the test falls back to false, so the hint needs the asset to be
        // present in the loaded list.
        if (isModel && (Selected?.UsesExtension("draco") ?? false))
        {
            builder.AddMarkupContent(40, "<div class=\"pp-hint\">This model uses Draco compression (supported).</div>");
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Refresh();

    private async Task Refresh()
    {
        try
        {
            // If Success is false or Data is null, the previous list is kept unchanged. Otherwise
            // the list is replaced and sorted by Name.
            var res = await Api.GetAssetsAsync(Kind);
            if (res.Success && res.Data != null)
                _assets = res.Data.OrderBy(a => a.Name).ToList();
        }
        catch { /* empty list shown; the upload still works */ }
    }

    private async Task OnSelect(ChangeEventArgs e)
    {
        // The placeholder's "" fails to parse and becomes null, which clears the selection. "7"
        // becomes 7.
        await ValueChanged.InvokeAsync(int.TryParse(e.Value?.ToString(), out var id) ? id : null);
    }

    private async Task Upload(InputFileChangeEventArgs e)
    {
        // Clears the message from any earlier attempt before the new one starts.
        _error = null;
        var file = e.File;
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes for models and 2,097,152 bytes for
        // everything else. The checks use binary megabytes although the message says MB.
        var maxBytes = Kind == "model" ? 25L * 1024 * 1024 : 2L * 1024 * 1024;
        if (file.Size > maxBytes)
        {
            _error = $"{file.Name} is larger than {(Kind == "model" ? 25 : 2)} MB.";
            return;
        }

        _uploading = true;
        try
        {
            // The stream is opened with the same limit that was just checked, and `await using`
            // disposes it once the upload call returns.
            await using var stream = file.OpenReadStream(maxBytes);
            var res = await Api.UploadAssetAsync(file.Name, file.ContentType, stream,
                Path.GetFileNameWithoutExtension(file.Name));
            if (!res.Success || res.Data == null)
            {
                _error = res.Message ?? "Upload failed.";
                return;
            }
            // Refreshing before raising ValueChanged puts the new asset into `_assets` by the time
            // the parent passes its id back, so Selected can resolve it.
            await Refresh();
            await ValueChanged.InvokeAsync(res.Data.Id); // select what was just uploaded
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // This runs on early returns too, so the spinner always clears. Because the handler is
            // an EventCallback, the component re-renders when it completes.
            _uploading = false;
        }
    }

    /// <summary>
    /// Values of 1 MiB and up show one optional decimal in MB, and smaller ones are rounded to
    /// whole KB. For example, 1,572,864 gives "1.5 MB" and 3,000 gives "3 KB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1024 * 1024
        ? $"{bytes / 1048576.0:0.#} MB"
        : $"{bytes / 1024.0:0} KB";
}
