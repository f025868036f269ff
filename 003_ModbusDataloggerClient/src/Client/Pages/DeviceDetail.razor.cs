/*
 * Renders the per-device engineering page as a hand-built render tree and drives it through the
 * injected API client. Each new route Id loads the device once into a saved JSON baseline and a
 * deep-copied draft. A device-list refresh supplies the status summary, and a timer repeats that
 * refresh every three seconds, plus diagnostics while that tab is open. The settings tab edits
 * only the draft, and Dirty compares the draft's JSON with the baseline; that result gates Save
 * and Discard and triggers the prompt before leaving. Enable, save, delete and bulk tag adds first
 * pass through the captured SignGate, and successful changes invalidate the tag catalog and reload
 * device and summary.
 */
using System.Text.Json;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using Microsoft.JSInterop;

namespace ModbusDatalogger.Client.Pages;

/// <summary>Per-device screen: status, monitor/test/edit, and the device's own tags.</summary>
[Authorize]
[Layout(typeof(EngineeringLayout))]
[Route("/devices/{Id:int}")]
public class DeviceDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Route value; OnParametersSetAsync reloads only when it differs from _loadedId, so moving
    /// from one device to another reuses this instance and its timer.
    /// </summary>
    [Parameter] public int Id { get; set; }
    [Inject] private ApiClient Api { get; set; } = default!;
    /// <summary>
    /// Shared tag catalog; it is invalidated here after each change that adds, alters or removes
    /// tags or the device.
    /// </summary>
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Read once in OnInitializedAsync to set the role flags; when it is absent both flags stay
    /// false and every editing control stays hidden.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// _device is the last loaded server copy and stays null until a load succeeds, which keeps the
    /// skeleton showing; _draft is a separate deep copy that the settings form edits.
    /// </summary>
    private DeviceDto? _device;
    private DeviceDto _draft = new();
    /// <summary>
    /// JSON of the last loaded device; it is the baseline for Dirty and the source Discard restores
    /// from.
    /// </summary>
    private string _savedJson = "";
    /// <summary>
    /// Whole device list from the last refresh; it is passed to TagTable and searched for this
    /// device's summary.
    /// </summary>
    private List<DeviceSummaryDto> _deviceList = new();
    private DeviceSummaryDto? _summary;
    /// <summary>
    /// Fetched only when the Diagnostics tab is opened, then again on each timer tick while that
    /// tab stays selected.
    /// </summary>
    private DeviceDiagnosticsDto? _diag;
    /// <summary>
    /// Result of the last connection test; it is shown under the header until dismissed or until
    /// the Id changes.
    /// </summary>
    private DeviceTestResult? _test;
    private List<string> _ports = new();
    private bool _canEdit;
    private bool _isAdmin;
    /// <summary>
    /// Set around the test and save calls so their buttons are disabled while a request is in
    /// flight.
    /// </summary>
    private bool _busy;
    private bool _notFound;
    private bool _browseOpen;
    private bool _templatesOpen;
    private string? _message;
    private bool _messageOk;
    /// <summary>
    /// Selected tab key; the render switch knows only tags, settings and diag, and any other value
    /// renders no tab body.
    /// </summary>
    private string _tab = "tags";
    /// <summary>
    /// References captured during rendering; they stay null until their component has rendered
    /// once, and _tags is set only after the tags tab has rendered.
    /// </summary>
    private TagTable? _tags;
    private ConfirmDialog? _confirm;
    private SignGate? _sign;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Id whose device is currently loaded; it starts at 0.
    /// </summary>
    private int _loadedId;

    /// <summary>
    /// Detects unsaved edits by JSON comparison: right after a load both strings match, and
    /// changing the draft's scan rate from 1000 to 500 alters its JSON so Dirty turns true until
    /// Save reloads or Discard restores. It is always false before a device loads.
    /// </summary>
    private bool Dirty => _device != null && Serialize(_draft) != _savedJson;
    /// <summary>
    /// Both sides of the Dirty comparison use the same web-default options, so only changed values
    /// make the strings differ.
    /// </summary>
    private static string Serialize(DeviceDto d) => JsonSerializer.Serialize(d, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff successive renders;
    /// they must stay unique and stable when code is moved, and the diagnostics skeleton uses 191,
    /// a number used nowhere else.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // The title falls back to "Device" until the device has loaded.
            title.AddContent(2, _device?.Name ?? "Device");
            title.AddContent(3, " | WELVOTIA Engineering");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");
        // NavigationLock sends in-app navigation through ConfirmLeave and, only while Dirty, asks
        // the browser to confirm leaving the app.
        builder.OpenComponent<NavigationLock>(5);
        builder.AddComponentParameter(6, "OnBeforeInternalNavigation", EventCallback.Factory.Create<LocationChangingContext>(this, ConfirmLeave));
        builder.AddComponentParameter(7, "ConfirmExternalNavigation", Dirty);
        builder.CloseComponent();

        // Not-found takes precedence; otherwise the skeleton shows until both the device and its
        // summary exist, so a device absent from the device list keeps the page in the skeleton
        // state.
        if (_notFound)
        {
            builder.AddMarkupContent(8, "<div class=\"glass-card empty-state\"><h3>Device not found</h3><a class=\"btn btn-primary\" href=\"/devices\">Back to devices</a></div>");
        }
        else if (_device == null || _summary == null)
        {
            builder.AddMarkupContent(9, "<div class=\"skeleton\" style=\"height:10rem;\"></div>");
        }
        else
        {
            RenderHeader(builder, _device, _summary);
            RenderMessages(builder);
            RenderTabs(builder);

            switch (_tab)
            {
                case "tags":
                    RenderTagsTab(builder);
                    break;
                case "settings":
                    RenderSettingsTab(builder);
                    break;
                // Clicking the tab sets _tab before the fetch completes, so on first open the
                // skeleton covers the wait until _diag arrives.
                case "diag":
                    if (_diag == null)
                        builder.AddMarkupContent(191, "<div class=\"skeleton\" style=\"height:8rem;\"></div>");
                    else
                        RenderDiagnosticsTab(builder, _diag);
                    break;
            }

            // The browse and template dialogs stay in the tree and are shown or hidden through
            // their Show flags; their close callbacks only clear that flag.
            builder.OpenComponent<OpcUaBrowser>(271);
            builder.AddComponentParameter(272, "Show", _browseOpen);
            builder.AddComponentParameter(273, "Device", _device);
            builder.AddComponentParameter(274, "OnClose", EventCallback.Factory.Create(this, () => { _browseOpen = false; }));
            builder.AddComponentParameter(275, "OnAdd", EventCallback.Factory.Create<List<BrowseNodeDto>>(this, AddBrowsed));
            builder.CloseComponent();
            builder.AddMarkupContent(276, "\n    ");
            builder.OpenComponent<TemplateLibrary>(277);
            builder.AddComponentParameter(278, "Show", _templatesOpen);
            builder.AddComponentParameter(279, "DeviceId", Id);
            builder.AddComponentParameter(280, "OnClose", EventCallback.Factory.Create(this, () => { _templatesOpen = false; }));
            builder.AddComponentParameter(281, "OnApplied", EventCallback.Factory.Create(this, TemplateApplied));
            builder.CloseComponent();
        }

        // The confirm and sign dialogs render outside all branches, so their references exist in
        // every state, including the not-found page, for ConfirmLeave and the signed actions.
        builder.OpenComponent<ConfirmDialog>(282);
        builder.AddComponentReferenceCapture(283, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(284, "\n");
        builder.OpenComponent<SignGate>(285);
        builder.AddComponentReferenceCapture(286, value => _sign = (SignGate)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The header shows name, status, protocol, endpoint, scan rate and enabled tag count; action
    /// buttons appear only for editors, and Delete only for admins.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, DeviceDto device, DeviceSummaryDto summary)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "device-header glass-card");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "device-header-main");
        builder.OpenElement(14, "h2");
        builder.AddContent(15, device.Name);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n            ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "device-header-meta");
        builder.AddContent(19, DeviceBits.StatusChip(summary.State, summary.StatusMessage));
        builder.AddMarkupContent(20, "\n                ");
        builder.AddContent(21, DeviceBits.ProtocolBadge(device.Protocol));
        builder.AddMarkupContent(22, "\n                ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "font-mono");
        builder.AddContent(25, summary.Endpoint);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                ");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "text-muted");
        builder.AddMarkupContent(29, "· scan ");
        builder.AddContent(30, DeviceBits.FormatInterval(device.DefaultScanRateMs));
        builder.AddMarkupContent(31, " · ");
        builder.AddContent(32, summary.EnabledTagCount);
        builder.AddContent(33, " tag(s)");
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(device.Description))
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "text-muted");
            builder.AddAttribute(36, "style", "margin:0.25rem 0 0;");
            builder.AddContent(37, device.Description);
            builder.CloseElement();
        }
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "cell-sub");
        builder.AddContent(40, summary.StatusMessage);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(41, "\n        ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "device-header-actions");
        // Operators and admins get Test, Reconnect, Enable/Disable, Export and Templates; OPC UA
        // devices also get server browsing.
        if (_canEdit)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestSaved));
            builder.AddAttribute(48, "disabled", _busy);
            builder.AddContent(49, "Test");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                ");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restart));
            // Reconnect is offered only while the device is enabled.
            builder.AddAttribute(55, "disabled", !device.IsEnabled);
            builder.AddContent(56, "Reconnect");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n                ");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEnabled));
            builder.AddContent(62, device.IsEnabled ? "Disable" : "Enable");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n                ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
            builder.AddContent(68, "Export");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                ");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _templatesOpen = true; }));
            builder.AddMarkupContent(74, "Templates…");
            builder.CloseElement();
            if (device.Protocol == DeviceProtocol.OpcUa)
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _browseOpen = true; }));
                builder.AddMarkupContent(79, "Browse server…");
                builder.CloseElement();
            }
        }
        if (_isAdmin)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
            builder.AddContent(84, "Delete");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the last action message, then the last test result, with a per-tag table when the test
    /// returned values.
    /// </summary>
    private void RenderMessages(RenderTreeBuilder builder)
    {
        if (_message != null)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "alert " + (_messageOk ? "alert-success" : "alert-error"));
            builder.AddAttribute(87, "role", "status");
            builder.AddContent(88, _message);
            builder.CloseElement();
        }

        if (_test == null) return;

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "test-result " + (_test.Success ? "success" : "error"));
        builder.AddAttribute(91, "role", "status");
        builder.OpenElement(92, "strong");
        builder.AddContent(93, _test.Success ? "✓" : "✗");
        builder.AddContent(94, " ");
        builder.AddContent(95, _test.Message);
        builder.CloseElement();
        if (_test.Values.Count > 0)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "data-table-wrapper");
            builder.AddAttribute(98, "style", "margin-top:0.5rem;");
            builder.OpenElement(99, "table");
            builder.AddAttribute(100, "class", "data-table compact");
            builder.AddMarkupContent(101, "<thead><tr><th>Tag</th><th>Address</th><th class=\"num\">Raw</th><th class=\"num\">Value</th><th>Error</th></tr></thead>\n                        ");
            builder.OpenElement(102, "tbody");
            foreach (var value in _test.Values)
            {
                builder.OpenElement(103, "tr");
                builder.OpenElement(104, "td");
                builder.AddContent(105, value.Name);
                builder.CloseElement();
                builder.OpenElement(106, "td");
                builder.AddAttribute(107, "class", "font-mono");
                builder.AddContent(108, value.Address);
                builder.CloseElement();
                builder.OpenElement(109, "td");
                builder.AddAttribute(110, "class", "num");
                builder.AddContent(111, value.Raw);
                builder.CloseElement();
                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "class", "num");
                // Prefers the text form; otherwise the number is formatted with up to three
                // decimals, e.g. 12.34567 shows as 12.346 and 5 as 5, and when both are null the
                // cell stays empty.
                builder.AddContent(114, value.Text ?? value.Value?.ToString("0.###"));
                builder.CloseElement();
                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "class", "cell-error");
                builder.AddContent(117, value.Error);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(118, "button");
        builder.AddAttribute(119, "type", "button");
        builder.AddAttribute(120, "class", "btn btn-ghost btn-sm");
        // Dismiss clears only the test result; the action message above it stays.
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _test = null; }));
        builder.AddContent(122, "Dismiss");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Tags and Settings switch locally, while Diagnostics goes through LoadDiagnostics so it also
    /// fetches data; a dot after Settings marks unsaved edits.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "tabs");
        builder.AddAttribute(125, "role", "tablist");

        builder.OpenElement(126, "button");
        builder.AddAttribute(127, "type", "button");
        builder.AddAttribute(128, "role", "tab");
        builder.AddAttribute(129, "aria-selected", _tab == "tags");
        builder.AddAttribute(130, "class", "tab-item " + (_tab == "tags" ? "active" : ""));
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "tags"; }));
        builder.AddContent(132, "Tags");
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n        ");

        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "type", "button");
        builder.AddAttribute(136, "role", "tab");
        builder.AddAttribute(137, "aria-selected", _tab == "settings");
        builder.AddAttribute(138, "class", "tab-item " + (_tab == "settings" ? "active" : ""));
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "settings"; }));
        builder.AddContent(140, "Settings");
        builder.AddContent(141, Dirty ? " •" : "");
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n        ");

        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "type", "button");
        builder.AddAttribute(145, "role", "tab");
        builder.AddAttribute(146, "aria-selected", _tab == "diag");
        builder.AddAttribute(147, "class", "tab-item " + (_tab == "diag" ? "active" : ""));
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDiagnostics));
        builder.AddContent(149, "Diagnostics");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTagsTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TagTable>(150);
        builder.AddComponentParameter(151, "DeviceId", (int?)Id);
        builder.AddComponentParameter(152, "ShowDevice", false);
        builder.AddComponentParameter(153, "Devices", _deviceList);
        builder.AddComponentParameter(154, "CanEdit", _canEdit);
        builder.AddComponentParameter(155, "IsAdmin", _isAdmin);
        // OnChanged refreshes the summary, so the header's tag count follows edits made in the
        // table.
        builder.AddComponentParameter(156, "OnChanged", EventCallback.Factory.Create(this, ReloadSummaryAsync));
        builder.AddComponentReferenceCapture(157, value => _tags = (TagTable)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The form binds to _draft, so edits never touch _device; its OnChange only re-renders, which
    /// recomputes Dirty and the button states.
    /// </summary>
    private void RenderSettingsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "glass-card");
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "card-body");
        builder.OpenComponent<DeviceSettingsForm>(162);
        builder.AddComponentParameter(163, "Device", _draft);
        builder.AddComponentParameter(164, "SerialPorts", (IReadOnlyList<string>)_ports);
        builder.AddComponentParameter(165, "ReadOnly", !_canEdit);
        builder.AddComponentParameter(166, "OnChange", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        if (_canEdit)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "form-actions");
            builder.OpenElement(169, "button");
            builder.AddAttribute(170, "type", "button");
            builder.AddAttribute(171, "class", "btn btn-ghost");
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestDraft));
            builder.AddAttribute(173, "disabled", _busy);
            builder.AddContent(174, "Test these settings");
            builder.CloseElement();
            builder.AddMarkupContent(175, "\n                        <div class=\"toolbar-spacer\"></div>\n                        ");
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "type", "button");
            builder.AddAttribute(178, "class", "btn btn-ghost");
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Discard));
            builder.AddAttribute(180, "disabled", !Dirty);
            builder.AddContent(181, "Discard");
            builder.CloseElement();
            builder.AddMarkupContent(182, "\n                        ");
            builder.OpenElement(183, "button");
            builder.AddAttribute(184, "type", "button");
            builder.AddAttribute(185, "class", "btn btn-primary");
            builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Save needs no request in flight, at least one change, and an empty list of
            // validation messages from DeviceRules for the draft.
            builder.AddAttribute(187, "disabled", _busy || !Dirty || DeviceRules.Validate(_draft).Count > 0);
            builder.AddContent(188, "Save & apply");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(189, "\n                    ");
            builder.AddMarkupContent(190, "<p class=\"form-hint\">Saving reconnects only this device; other devices keep running.</p>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDiagnosticsTab(RenderTreeBuilder builder, DeviceDiagnosticsDto diag)
    {
        var summary = diag.Summary;

        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "stats-grid");

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "stat-card");
        builder.AddMarkupContent(196, "<div class=\"stat-label\">State</div>");
        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "stat-value");
        builder.AddContent(199, summary.State);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(200, "\n                    ");

        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "stat-card");
        builder.AddMarkupContent(203, "<div class=\"stat-label\">Last poll</div>");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "stat-value");
        builder.AddContent(206, DeviceBits.Ago(summary.LastPollTime));
        builder.CloseElement();
        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "cell-sub");
        // The last poll duration is rounded to whole milliseconds, e.g. 12.6 shows as 13.
        builder.AddContent(209, summary.LastPollMs.ToString("0"));
        builder.AddContent(210, " ms");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(211, "\n                    ");

        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "stat-card");
        builder.AddMarkupContent(214, "<div class=\"stat-label\">Requests / poll</div>");
        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "stat-value");
        builder.AddContent(217, summary.RequestsPerPoll);
        builder.CloseElement();
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "cell-sub");
        builder.AddContent(220, "for ");
        builder.AddContent(221, summary.EnabledTagCount);
        builder.AddContent(222, " tag(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(223, "\n                    ");

        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "stat-card");
        builder.AddMarkupContent(226, "<div class=\"stat-label\">Polls (failed)</div>");
        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "stat-value");
        // N0 adds group separators and drops decimals, e.g. 12345 shows as 12,345 under an English
        // culture.
        builder.AddContent(229, summary.TotalPolls.ToString("N0"));
        builder.CloseElement();
        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "cell-sub");
        builder.AddContent(232, summary.FailedPolls.ToString("N0"));
        builder.AddMarkupContent(233, " failed · ");
        // The rate divides failed polls by the sum of total and failed: 90 total and 10 failed
        // give 100 and show 10%. The 0.# format keeps one decimal, and the guard shows 0 instead
        // of dividing by zero before any poll.
        var polls = summary.TotalPolls + summary.FailedPolls;
        builder.AddContent(234, polls <= 0 ? "0" : (100d * summary.FailedPolls / polls).ToString("0.#"));
        builder.AddContent(235, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n                    ");

        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "stat-card");
        builder.AddMarkupContent(239, "<div class=\"stat-label\">Good / bad tags</div>");
        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "class", "stat-value");
        builder.AddContent(242, summary.GoodTags);
        builder.AddContent(243, " / ");
        builder.AddContent(244, summary.BadTags);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(245, "\n                    ");

        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "stat-card");
        builder.AddMarkupContent(248, "<div class=\"stat-label\">Last success</div>");
        builder.OpenElement(249, "div");
        builder.AddAttribute(250, "class", "stat-value");
        builder.AddContent(251, DeviceBits.Ago(summary.LastSuccessTime));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The last error banner appears only when the summary carries a non-empty error text.
        if (!string.IsNullOrEmpty(summary.LastError))
        {
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "alert alert-error");
            builder.AddContent(254, "Last error: ");
            builder.AddContent(255, summary.LastError);
            builder.CloseElement();
        }

        builder.AddMarkupContent(256, "<h3 class=\"section-title\" style=\"margin-top:1rem;\">Tags failing on the last poll</h3>");
        // An empty error map ends the tab with a short note instead of an empty table.
        if (diag.TagErrors.Count == 0)
        {
            builder.AddMarkupContent(257, "<p class=\"text-muted\">None. Every enabled tag was read.</p>");
            return;
        }

        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "data-table-wrapper");
        builder.OpenElement(260, "table");
        builder.AddAttribute(261, "class", "data-table compact");
        builder.AddMarkupContent(262, "<thead><tr><th>Tag</th><th>Error</th></tr></thead>\n                            ");
        builder.OpenElement(263, "tbody");
        // Each entry pairs a tag key with the error text from the last poll, one table row each.
        foreach (KeyValuePair<string, string> error in diag.TagErrors)
        {
            builder.OpenElement(264, "tr");
            builder.OpenElement(265, "td");
            builder.AddAttribute(266, "class", "font-mono");
            builder.AddContent(267, error.Key);
            builder.CloseElement();
            builder.OpenElement(268, "td");
            builder.AddAttribute(269, "class", "cell-error");
            builder.AddContent(270, error.Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per instance: it sets the role flags (Admin implies edit rights), loads serial
    /// port names for the settings form, then starts the refresh timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (AuthState != null)
        {
            var u = (await AuthState).User;
            _isAdmin = u.IsInRole("Admin");
            _canEdit = _isAdmin || u.IsInRole("Operator");
        }
        var ports = await Api.GetSerialPortsAsync();
        // A failed port lookup leaves an empty list rather than null.
        _ports = ports.Data ?? new();
        // The timer first fires after 3 s and then every 3 s on a thread-pool thread, so the
        // re-render goes through InvokeAsync; a tick can overlap a load that another handler is
        // still awaiting.
        _timer = new System.Threading.Timer(async _ =>
        {
            await ReloadSummaryAsync();
            if (_tab == "diag") await LoadDiagnosticsData();
            await InvokeAsync(StateHasChanged);
        }, null, 3000, 3000);
    }

    /// <summary>
    /// Runs on every parameter set; the _loadedId guard limits reloading to a new Id, which also
    /// resets the tab and clears the old test result. The device loads before the summary refresh.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_loadedId == Id) return;
        _loadedId = Id;
        _tab = "tags";
        _test = null;
        await LoadDeviceAsync();
        await ReloadSummaryAsync();
    }

    /// <summary>
    /// A null result marks the page not found and leaves the previous device fields as they were.
    /// </summary>
    private async Task LoadDeviceAsync()
    {
        var r = await Api.GetDeviceAsync(Id);
        if (r.Data == null)
        {
            _notFound = true;
            return;
        }
        _notFound = false;
        _device = r.Data;
        _savedJson = Serialize(_device);
        // Deserialising the saved JSON gives a deep copy, so the draft shares no nested objects
        // with _device and both compare equal right after the load.
        _draft = JsonSerializer.Deserialize<DeviceDto>(_savedJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    private async Task ReloadSummaryAsync()
    {
        // The summary comes from the full device list rather than a per-device call; a failed call
        // leaves both the list and the summary unchanged.
        var list = await Api.GetDevicesAsync();
        if (list.Data == null) return;
        _deviceList = list.Data.Devices;
        // If this Id is missing from a fresh list, the previous summary is kept.
        _summary = _deviceList.FirstOrDefault(d => d.Id == Id) ?? _summary;
    }

    /// <summary>
    /// Only one message is kept; each call replaces the previous one, and it stays until replaced.
    /// </summary>
    private void Show(string m, bool ok) { _message = m; _messageOk = ok; }

    private async Task LoadDiagnostics()
    {
        _tab = "diag";
        await LoadDiagnosticsData();
    }

    /// <summary>
    /// A failed call sets _diag to null, which brings the skeleton back on the diagnostics tab.
    /// </summary>
    private async Task LoadDiagnosticsData() => _diag = (await Api.GetDeviceDiagnosticsAsync(Id)).Data;

    /// <summary>
    /// Tests the stored configuration on the server by Id; when no result data comes back, a result
    /// carrying the API message, or "Test failed", is built so the result panel still appears.
    /// </summary>
    private async Task TestSaved()
    {
        _busy = true;
        var r = await Api.TestSavedDeviceAsync(Id);
        _busy = false;
        _test = r.Data ?? new DeviceTestResult { Message = r.Message ?? "Test failed" };
    }

    /// <summary>
    /// Works like TestSaved but sends the unsaved draft, so settings can be tried before saving.
    /// </summary>
    private async Task TestDraft()
    {
        _busy = true;
        var r = await Api.TestDeviceAsync(new DeviceTestRequest { Device = _draft });
        _busy = false;
        _test = r.Data ?? new DeviceTestResult { Message = r.Message ?? "Test failed" };
    }

    /// <summary>
    /// Reconnect needs no signature and changes no local state; only the message shows the outcome.
    /// </summary>
    private async Task Restart()
    {
        var r = await Api.RestartDeviceAsync(Id);
        Show(r.Message ?? "Reconnecting…", r.Success);
    }

    /// <summary>
    /// The requested state is the opposite of the current one; after a signature and a successful
    /// call the device and summary reload and the catalog is invalidated. Reloading replaces the
    /// draft, so unsaved settings edits are dropped.
    /// </summary>
    private async Task ToggleEnabled()
    {
        var device = _device!;
        bool enable = !device.IsEnabled;
        var (ok, esign) = await _sign!.RequestAsync((enable ? "Enable" : "Disable") + " " + device.Name, "Configuration change", "Sign & save", false);
        // A cancelled signature ends the action without any message.
        if (!ok) return;
        var r = await Api.SetDeviceEnabledAsync(Id, enable, esign);
        Show(r.Message ?? "", r.Success);
        if (r.Success)
        {
            await LoadDeviceAsync();
            await ReloadSummaryAsync();
            Catalog.Invalidate();
        }
    }

    /// <summary>
    /// Signs, sends the draft, and on success invalidates the catalog and reloads, which resets the
    /// baseline so Dirty turns false; on failure the draft stays as edited.
    /// </summary>
    private async Task Save()
    {
        var (ok, esign) = await _sign!.RequestAsync("Save device " + _draft.Name, "Configuration change", "Sign & save");
        if (!ok) return;
        _busy = true;
        var r = await Api.UpdateDeviceAsync(_draft, esign);
        _busy = false;
        if (!r.Success)
        {
            Show(r.Message ?? "Save failed", false);
            return;
        }
        Show(r.Message ?? "Saved", true);
        Catalog.Invalidate();
        await LoadDeviceAsync();
        await ReloadSummaryAsync();
    }

    /// <summary>
    /// Restores the draft from the saved JSON as a fresh deep copy, dropping all edits at once.
    /// </summary>
    private void Discard() => _draft = JsonSerializer.Deserialize<DeviceDto>(_savedJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>
    /// Prompts only when Dirty; navigation is blocked only when the user does not confirm leaving.
    /// </summary>
    private async Task ConfirmLeave(Microsoft.AspNetCore.Components.Routing.LocationChangingContext ctx)
    {
        if (!Dirty) return;
        if (!await _confirm!.AskAsync("Discard changes?", "The device settings have unsaved changes.", "Leave without saving", true))
            ctx.PreventNavigation();
    }

    /// <summary>Downloads the device and its tags as a portable JSON file.</summary>
    private async Task Export()
    {
        // The file content is built client-side from the API data as indented JSON, then handed to
        // a JavaScript helper as base64 of its UTF-8 bytes.
        var r = await Api.ExportDeviceAsync(Id);
        if (r.Data == null)
        {
            Show(r.Message ?? "Export failed", false);
            return;
        }
        var json = JsonSerializer.Serialize(r.Data, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
        // The file name keeps letters, digits, '-' and '_' and turns every other character into
        // '_', so a device named "Pump 3/A" exports as device-Pump_3_A.json.
        var safe = new string(_device!.Name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        await JS.InvokeVoidAsync("torroriaDownload", "device-" + safe + ".json", "application/json",
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    private async Task Delete()
    {
        // Deleting a device removes its tags, folders and alarm rules, so show the
        // operator the real blast radius first rather than a bare "are you sure".
        var impact = (await Api.GetDeleteImpactAsync(Id)).Data;
        // Without impact data nothing is deleted and no message is shown.
        if (impact == null) return;

        // For 12 tags, 2 folders, 1 rule and no references, the text reads "Removes 12 tag(s), 2
        // folder(s) and 1 alarm rule(s). Logged history is kept."; the reference sentence appears
        // only when references exist.
        var detail = $"Removes {impact.TagCount} tag(s), {impact.GroupCount} folder(s) and {impact.AlarmRuleCount} alarm rule(s). "
                   + (impact.References.Count > 0 ? $"{impact.References.Count} screen/OEE/parameter reference(s) will show 'tag not found'. " : "")
                   + "Logged history is kept.";
        // Deletion needs both the confirm dialog and then a signature; cancelling either one stops
        // it.
        if (!await _confirm!.AskAsync("Delete " + _device!.Name + "?", detail, "Delete device", true, _device!.Name)) return;
        var (ok, esign) = await _sign!.RequestAsync("Delete device " + _device!.Name, "Configuration change", "Sign & save", true);
        if (!ok) return;
        var r = await Api.DeleteDeviceAsync(Id, esign);
        if (!r.Success)
        {
            Show(r.Message ?? "Delete failed", false);
            return;
        }
        // The catalog is invalidated only after the server confirms the delete.
        Catalog.Invalidate();
        _savedJson = Serialize(_draft); // suppress the unsaved-changes prompt on leave
        Nav.NavigateTo("/devices", forceLoad: false);
    }

    /// <summary>
    /// Converts the browsed OPC UA nodes to tags using this device's default scan rate and an empty
    /// string argument, then creates them all in one signed bulk request.
    /// </summary>
    private async Task AddBrowsed(List<BrowseNodeDto> nodes)
    {
        _browseOpen = false;
        var tags = OpcUaBrowser.ToTags(nodes, Id, "", _device!.DefaultScanRateMs);
        var (ok, esign) = await _sign!.RequestAsync($"Add {tags.Count} tag(s)", "Configuration change", "Sign & save");
        if (!ok) return;
        var r = await Api.BulkTagsAsync(new TagBulkRequest { Create = tags }, esign);
        // On failure the API message is followed by at most three per-tag errors as "name:
        // message" joined by " · "; on success only the count is shown.
        Show(r.Success ? $"{tags.Count} tag(s) added" : (r.Message + " " + string.Join(" · ", (r.Data?.Errors.Take(3).Select(e => $"{e.Name}: {e.Message}")) ?? Enumerable.Empty<string>())), r.Success);
        // Invalidation, the tab switch and both reloads run whether or not the bulk request
        // succeeded.
        Catalog.Invalidate();
        _tab = "tags";
        // The table reference can be null if the tags tab has not rendered yet; the summary
        // refresh runs either way.
        if (_tags != null) await _tags.LoadAsync();
        await ReloadSummaryAsync();
    }

    /// <summary>
    /// The template dialog applies the template itself; this only closes it and reloads the tag
    /// table and summary.
    /// </summary>
    private async Task TemplateApplied()
    {
        _templatesOpen = false;
        if (_tags != null) await _tags.LoadAsync();
        await ReloadSummaryAsync();
    }

    /// <summary>
    /// Stops the refresh timer when the page goes away; a tick that is already running may still
    /// complete.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
