/*
 * Runs a five-step dialog that collects a device's protocol and settings, can test the connection,
 * picks how tags are populated, and then creates the device. Each time Show turns on, all wizard
 * state is reset and protocols, serial ports and templates are reloaded from the API. Create first
 * asks the SignGate for a signature, creates the device, and then runs at most one tag path (CSV
 * import, template, or browsed OPC UA nodes) against the returned id. A tag failure leaves the
 * device in place and sets an error instead of raising OnCreated.
 */
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Implementation of the add-device wizard. Steps: protocol -> settings -> test ->
/// tags -> review. The final Create makes one signed change, then runs the tag steps
/// against the new id.
/// </summary>
public partial class AddDeviceWizard : ComponentBase
{
    private const string CsvPlaceholder = "Tag Name,Address,Data Type,Eng Units,Scaling,Gain\nTT101,40001,Int16,°C,ScaleOffset,0.1\nFT201,40003,Float32,m³/h,,";

    /// <summary>
    /// _step indexes these labels; index 1 (Settings) is the only step that Next validates before
    /// advancing.
    /// </summary>
    private static readonly string[] Steps = ["Protocol", "Settings", "Test", "Tags", "Review"];

    /// <summary>
    /// Settings come from the protocol's defaults, so a device built here always has settings that
    /// match its protocol.
    /// </summary>
    private static DeviceDto NewDevice(DeviceProtocol p) => new()
    {
        Protocol = p,
        Settings = DeviceSettings.CreateDefault(p),
        IsEnabled = true,
        DefaultScanRateMs = 1000
    };

    [Parameter] public bool Show { get; set; }
    [Parameter] public LicenseUsageDto? Usage { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Fires with the new device id once the device and its tag population exist.</summary>
    [Parameter] public EventCallback<int> OnCreated { get; set; }

    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    private int _step;
    private DeviceTestResult? _test;
    private bool _browseOpen;
    private string? _templateKey;
    private bool _busy;
    private bool _triedNext;
    private bool _wasShown;
    private int _createdId;
    private string? _error;
    private SignGate _sign = default!;

    private List<ProtocolDescriptor> _protocols = new();
    private List<string> _ports = new();
    private DeviceDto _device = NewDevice(DeviceProtocol.ModbusRtu);
    private string _tagMode = "empty";
    private string _csv = "";
    private string _prefix = "";
    private List<BrowseNodeDto> _browsed = new();
    private List<DeviceTemplateSummary> _templates = new();
    private bool _templateAlarms = true;

    /// <summary>
    /// A null Usage never counts as being at the cap. With EnabledDevices 5 and MaxDevices 5 this
    /// is true, and new devices then start disabled.
    /// </summary>
    private bool AtDeviceCap => Usage is not null && Usage.EnabledDevices >= Usage.MaxDevices;

    private string TagSummary => _tagMode switch
    {
        "template" => _templateKey is null
            ? "none (no template chosen)"
            : $"template {_templates.FirstOrDefault(t => t.Key == _templateKey)?.DisplayName} with prefix '{_prefix}'",
        "csv" => string.IsNullOrWhiteSpace(_csv)
            ? "none"
            : $"import {Math.Max(0, _csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length - 1)} CSV row(s)",
        "browse" => $"{_browsed.Count} browsed OPC UA variable(s)",
        _ => "none (add later)"
    };

    protected override async Task OnParametersSetAsync()
    {
        if (!Show)
        {
            // Clearing this while hidden makes the next false-to-true change of Show count as a
            // fresh open.
            _wasShown = false;
            return;
        }

        // Reset on each open transition.
        if (_wasShown) return;
        _wasShown = true;

        _step = 0;
        _device = NewDevice(DeviceProtocol.ModbusRtu);
        _device.IsEnabled = !AtDeviceCap;
        _test = null;
        _tagMode = "empty";
        _csv = "";
        _browsed = new List<BrowseNodeDto>();
        _error = null;
        _triedNext = false;
        _createdId = 0;

        // The three lists load one after another, and a response with no Data falls back to an
        // empty list.
        var p = await Api.GetProtocolsAsync();
        _protocols = p.Data ?? new();
        var ports = await Api.GetSerialPortsAsync();
        _ports = ports.Data ?? new();
        var tpl = await Api.GetTemplatesAsync();
        _templates = tpl.Data ?? new();
        _templateKey = null;
    }

    private void PickProtocol(ProtocolDescriptor p)
    {
        if (_device.Protocol == p.Protocol) return; // keep what the operator configured
        // Only the name is carried over. Settings are replaced with the new protocol's defaults,
        // and the test result and tag mode are cleared because they belonged to the old protocol.
        var name = _device.Name;
        _device = NewDevice(p.Protocol);
        _device.Name = name;
        _device.IsEnabled = !AtDeviceCap;
        _test = null;
        _tagMode = "empty";
    }

    private void Next()
    {
        _error = null;
        if (_step == 1)
        {
            // This records that an advance was attempted, even when validation then keeps the
            // wizard on this step.
            _triedNext = true;
            if (DeviceRules.Validate(_device).Count > 0) return;
        }
        _step++;
    }

    private async Task Test()
    {
        _busy = true;
        _error = null;
        var r = await Api.TestDeviceAsync(new DeviceTestRequest { Device = _device });
        // When the call returns no Data, a result is built from the API message, so a test always
        // leaves a result to show.
        _test = r.Data ?? new DeviceTestResult { Message = r.Message ?? "Test failed" };
        _busy = false;
    }

    private async Task LoadCsv(InputFileChangeEventArgs e)
    {
        // OpenReadStream enforces a 5 MB limit, and reading a larger file throws.
        using var reader = new System.IO.StreamReader(e.File.OpenReadStream(5 * 1024 * 1024));
        _csv = await reader.ReadToEndAsync();
    }

    private void BrowsedAdd(List<BrowseNodeDto> nodes)
    {
        // Nodes whose NodeId is already listed are skipped, so browsing again adds only new nodes.
        foreach (var n in nodes.Where(n => _browsed.All(b => b.NodeId != n.NodeId)))
            _browsed.Add(n);
        _browseOpen = false;
    }

    private async Task Create()
    {
        _error = null;
        // Sign first: the same signature covers the device and the tags added with it.
        var (go, sign) = await _sign.RequestAsync(
            $"Create device {_device.Name}", "Configuration change", "Sign & save");
        // A cancelled signature leaves everything unchanged, and _busy is never set.
        if (!go) return;

        _busy = true;
        try
        {
            var created = await Api.CreateDeviceAsync(_device, sign);
            if (!created.Success || created.Data is null)
            {
                _error = created.Message ?? "The device could not be created.";
                // Returning inside try still runs the finally block, which clears _busy.
                return;
            }
            var id = created.Data.Id;

            if (_tagMode == "csv" && !string.IsNullOrWhiteSpace(_csv))
            {
                var imported = await Api.ImportTagsCsvAsync(new CsvImportRequest
                {
                    Csv = _csv,
                    DefaultDeviceId = id,
                    DryRun = false
                }, sign);
                // Using != true also treats a response with no Data as a failed import.
                if (imported.Data?.Applied != true)
                {
                    var firstError = imported.Data?.Errors.FirstOrDefault();
                    _error = "Device created, but the tags were not imported: " +
                             (firstError is null ? imported.Message : $"line {firstError.Index} {firstError.Name}: {firstError.Message}") +
                             ". Fix the CSV and import it from the device's Tags tab.";
                }
            }
            else if (_tagMode == "template" && _templateKey is not null)
            {
                var applied = await Api.ApplyTemplateAsync(_templateKey, new ApplyTemplateRequest
                {
                    DeviceId = id,
                    Prefix = _prefix,
                    CreateAlarms = _templateAlarms
                });
                if (!applied.Success)
                    _error = "Device created, but the template tags were not added: " + applied.Message;
            }
            else if (_tagMode == "browse" && _browsed.Count > 0)
            {
                var tags = OpcUaBrowser.ToTags(_browsed, id, _prefix, _device.DefaultScanRateMs);
                var added = await Api.BulkTagsAsync(new TagBulkRequest { Create = tags }, sign);
                if (!added.Success)
                    _error = "Device created, but the tags were not added: " + added.Message;
            }

            // The catalog is invalidated even when the tags failed, because the device itself now
            // exists.
            Catalog.Invalidate();
            _createdId = id;
            // _createdId is set on any successful device creation, but OnCreated fires only when
            // no tag step reported an error.
            if (_error is null) await OnCreated.InvokeAsync(id);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Only the parent is notified here. The wizard resets the next time Show goes from false to
    /// true.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();
}
