/*
 * Shows the engineering device list at /devices as a hand-built render tree, with search, protocol
 * and state filters, and dialogs to add, clone, import, export, enable or disable and delete
 * devices. OnInitializedAsync reads the user's roles, loads the list through ApiClient and starts
 * a three-second timer that keeps reloading it; Dispose stops that timer. Toggling, cloning,
 * importing and deleting each ask the captured SignGate for a signature and pass it to the API
 * call. They then show the outcome in a status banner, invalidate the tag catalog, and either
 * reload the list or navigate to the device page. Admin or Operator can edit, only Admin can
 * delete or add the simulator demo, and anyone else gets a read-only table.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using System.Text;
using System.Text.Json;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Routed page that requires an authenticated user and renders inside EngineeringLayout; it
/// implements IDisposable so the polling timer can be stopped when the page goes away.
/// </summary>
[Route("/devices")]
[Authorize]
[Layout(typeof(EngineeringLayout))]
public class Devices : ComponentBase, IDisposable
{
    /// <summary>
    /// ApiClient carries every server call on this page; each response is read through its Success,
    /// Data and Message members.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    /// <summary>
    /// Invalidate is called on this catalog after every operation that can add, remove or toggle a
    /// device.
    /// </summary>
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    /// <summary>
    /// Used to open a device's page after it has been created, cloned or imported.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Used only by Export, to hand the JSON file to a browser-side download function.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Stays null until the first LoadAsync finishes, and the table shows a skeleton while it is
    /// null. After the first failed load it becomes an empty DeviceListDto, so the empty state is
    /// shown instead of a skeleton that never goes away.
    /// </summary>
    private DeviceListDto? _list;
    /// <summary>
    /// Drives the Show parameter of AddDeviceWizard. Both "+ Add device" buttons and the ?add=1
    /// deep link set it.
    /// </summary>
    private bool _wizardOpen;
    /// <summary>
    /// Set around API calls to disable the enable switches, the demo button and the dialog action
    /// buttons while a request is in flight.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True for Admin or Operator. It gates import, template library, add, clone, export and the
    /// enable switches.
    /// </summary>
    private bool _canEdit;
    /// <summary>
    /// True only for Admin. It gates per-row Delete and the simulator demo button.
    /// </summary>
    private bool _isAdmin;
    /// <summary>
    /// Text of the status banner; null hides the banner. Show sets it together with _messageOk, and
    /// nothing on this page clears it.
    /// </summary>
    private string? _message;
    private bool _messageOk;
    /// <summary>
    /// Free-text search; empty or whitespace matches every device in Filtered.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Empty string means all protocols; otherwise it holds the value of the chosen protocol
    /// option.
    /// </summary>
    private string _protocolFilter = "";
    /// <summary>
    /// Empty string means any state; otherwise it holds a DeviceRuntimeState name.
    /// </summary>
    private string _stateFilter = "";

    /// <summary>
    /// Device being cloned. Non-null keeps the clone modal open, and the modal's title and DoClone
    /// both read it.
    /// </summary>
    private DeviceSummaryDto? _cloneSource;
    /// <summary>
    /// Request bound to the clone form. OpenClone replaces it with fresh defaults each time the
    /// modal opens.
    /// </summary>
    private CloneDeviceRequest _clone = new();
    /// <summary>
    /// Parsed export waiting for confirmation. Non-null opens the import modal, and Cancel or a
    /// successful import clears it.
    /// </summary>
    private DeviceExportDto? _import;
    private string _importName = "";
    /// <summary>
    /// Tag name template sent with an import; "{Tag}" keeps the exported tag names unchanged.
    /// </summary>
    private string _importTemplate = "{Tag}";
    private bool _libraryOpen;

    /// <summary>
    /// Captured by reference when the page renders; Delete uses it to ask for confirmation.
    /// </summary>
    private ConfirmDialog? _confirm;
    /// <summary>
    /// Captured by reference when the page renders. The handlers that change devices dereference it
    /// with !, which relies on at least one render having happened before any button can be
    /// clicked.
    /// </summary>
    private SignGate? _sign;
    /// <summary>
    /// Reload timer created in OnInitializedAsync and disposed in Dispose.
    /// </summary>
    private Timer? _timer;
    /// <summary>Deep link: /devices?add=1.</summary>
    [SupplyParameterFromQuery(Name = "add")] public int? AddParam { get; set; }

    /// <summary>
    /// Cascaded authentication state. When it is absent, both role flags stay false and the page is
    /// read-only.
    /// </summary>
    [CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, as Blazor's diffing expects. Inside loops
    /// the same numbers repeat for every row, which is the normal pattern for a hand-written render
    /// tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Devices | SENTRIQ Engineering")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<div class=\"page-intro\"><p class=\"text-muted\">Changes apply immediately; there is no separate deploy step.</p></div>");

        // The banner uses role="status", so the message from the last Show call is announced;
        // _messageOk picks the success or error style.
        if (_message != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "alert " + (_messageOk ? "alert-success" : "alert-error"));
            builder.AddAttribute(6, "role", "status");
            builder.AddContent(7, _message);
            builder.CloseElement();
        }

        // ---- Toolbar -------------------------------------------------------

        builder.OpenElement(8, "div");
        // Toolbar holding the search box, two filter selects, a spacer and, for editors, the
        // import, template library and add buttons.
        builder.AddAttribute(9, "class", "tag-toolbar");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "search-box");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "search");
        builder.AddAttribute(14, "class", "form-control");
        builder.AddAttribute(15, "placeholder", "Search devices…");
        builder.AddAttribute(16, "aria-label", "Search devices");
        // Two-way binding by hand: the value is formatted from _search and oninput writes the new
        // text back, so the table filters on every keystroke rather than on blur.
        builder.AddAttribute(17, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(18, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        // Tells the renderer that the binder updates the value attribute, so the browser's live
        // input value is not overwritten with a stale one while the user types.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "select");
        builder.AddAttribute(20, "class", "form-control filter");
        builder.AddAttribute(21, "aria-label", "Protocol");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_protocolFilter));
        // Bound on change rather than on input; the new value is used the next time Filtered is
        // enumerated during a render.
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => _protocolFilter = value, _protocolFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(24, "option");
        // Empty value means no protocol filter, matching the _protocolFilter == "" check in
        // Filtered.
        builder.AddAttribute(25, "value", "");
        builder.AddContent(26, "All protocols");
        builder.CloseElement();
        builder.OpenElement(27, "option");
        // Option values come from DeviceProtocol constants, and Filtered compares them with
        // d.Protocol.ToString(). A protocol only filters correctly if that ToString matches the
        // constant's text.
        builder.AddAttribute(28, "value", DeviceProtocol.ModbusTcp);
        builder.AddContent(29, "Modbus TCP");
        builder.CloseElement();
        builder.OpenElement(30, "option");
        builder.AddAttribute(31, "value", DeviceProtocol.ModbusRtu);
        builder.AddContent(32, "Modbus RTU");
        builder.CloseElement();
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value", DeviceProtocol.OpcUa);
        builder.AddContent(35, "OPC UA");
        builder.CloseElement();
        builder.OpenElement(36, "option");
        builder.AddAttribute(37, "value", DeviceProtocol.SiemensS7);
        builder.AddContent(38, "Siemens S7");
        builder.CloseElement();
        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", DeviceProtocol.EtherNetIp);
        builder.AddContent(41, "EtherNet/IP");
        builder.CloseElement();
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", DeviceProtocol.MqttSubscribe);
        builder.AddContent(44, "MQTT");
        builder.CloseElement();
        builder.OpenElement(45, "option");
        builder.AddAttribute(46, "value", DeviceProtocol.Internal);
        builder.AddContent(47, "Calculated & memory");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "class", "form-control filter");
        builder.AddAttribute(50, "aria-label", "State");
        builder.AddAttribute(51, "value", BindConverter.FormatValue(_stateFilter));
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => _stateFilter = value, _stateFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(53, "option");
        builder.AddAttribute(54, "value", "");
        builder.AddContent(55, "Any state");
        builder.CloseElement();
        // One option per DeviceRuntimeState value, in declaration order. Each option's value and
        // label are the enum value's text, which Filtered compares against d.State.ToString().
        foreach (var state in Enum.GetValues<DeviceRuntimeState>())
        {
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", state);
            builder.AddContent(58, state);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(59, "<div class=\"toolbar-spacer\"></div>");

        // Editing controls appear only for Admin or Operator users.
        if (_canEdit)
        {
            builder.OpenElement(60, "label");
            builder.AddAttribute(61, "class", "btn btn-ghost btn-sm file-btn");
            builder.AddContent(62, "Import device…");
            // The InputFile sits inside a styled label and is hidden with sr-only, so a click on
            // the label opens the file picker. ImportFile handles the chosen file.
            builder.OpenComponent<InputFile>(63);
            builder.AddAttribute(64, "accept", ".json,application/json");
            // Accepts .json or application/json in the picker. The content itself is checked later
            // in ImportFile.
            builder.AddAttribute(65, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportFile));
            builder.AddAttribute(66, "class", "sr-only");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(67, " ");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _libraryOpen = true));
            builder.AddContent(72, "Template library");
            builder.CloseElement();
            builder.AddMarkupContent(73, " ");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "type", "button");
            builder.AddAttribute(76, "class", "btn btn-primary");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _wizardOpen = true));
            builder.AddContent(78, "+ Add device");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Always rendered; its Show parameter controls visibility, and OnClose clears
        // _libraryOpen.
        builder.OpenComponent<TemplateLibrary>(79);
        builder.AddAttribute(80, "Show", _libraryOpen);
        builder.AddAttribute(81, "OnClose", EventCallback.Factory.Create(this, () => _libraryOpen = false));
        builder.CloseComponent();

        // ---- Device list ---------------------------------------------------

        if (_list == null)
        {
            // Placeholder shown until the first LoadAsync completes.
            builder.AddMarkupContent(82, "<div class=\"skeleton\" style=\"height:12rem;\"></div>");
        }
        else if (_list.Devices.Count == 0)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "glass-card empty-state");
            builder.AddMarkupContent(85, "<div class=\"empty-icon\" aria-hidden=\"true\">🔌</div>");
            builder.AddMarkupContent(86, "<h3>No devices yet</h3>");
            builder.AddMarkupContent(87, "<p class=\"text-muted\">Add a Modbus TCP, Modbus RTU or OPC UA device to start logging, or load the built-in simulator to explore.</p>");
            if (_canEdit)
            {
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "flex gap-2");
                builder.AddAttribute(90, "style", "justify-content:center;");
                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "type", "button");
                builder.AddAttribute(93, "class", "btn btn-primary");
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _wizardOpen = true));
                builder.AddContent(95, "+ Add device");
                builder.CloseElement();
                // Nested inside the _canEdit check, so only Admins see the demo button; it is
                // disabled while any request is in flight.
                if (_isAdmin)
                {
                    builder.OpenElement(96, "button");
                    builder.AddAttribute(97, "type", "button");
                    builder.AddAttribute(98, "class", "btn btn-ghost");
                    builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDemo));
                    builder.AddAttribute(100, "disabled", _busy);
                    builder.AddContent(101, "Add simulator demo");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "data-table-wrapper");
            builder.OpenElement(104, "table");
            builder.AddAttribute(105, "class", "data-table device-table");
            builder.AddMarkupContent(106, "<thead><tr><th>State</th><th>Device</th><th>Protocol</th><th>Connection</th>"
                + "<th class=\"num\">Tags</th><th>Scan</th><th>Last poll</th><th>Enabled</th>"
                + "<th><span class=\"sr-only\">Actions</span></th></tr></thead>");
            builder.OpenElement(107, "tbody");
            // Each iteration's lambdas capture that iteration's d, so a row's switch, Clone,
            // Export and Delete act on that row's device.
            foreach (var d in Filtered)
            {
                builder.OpenElement(108, "tr");
                // Disabled devices get the row-disabled class; enabled rows get an empty class.
                builder.AddAttribute(109, "class", d.IsEnabled ? "" : "row-disabled");

                builder.OpenElement(110, "td");
                builder.AddContent(111, DeviceBits.StatusChip(d.State, d.StatusMessage));
                builder.CloseElement();

                builder.OpenElement(112, "td");
                builder.OpenElement(113, "a");
                builder.AddAttribute(114, "href", "/devices/" + d.Id);
                builder.AddAttribute(115, "class", "device-link");
                builder.AddContent(116, d.Name);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(d.Description))
                {
                    builder.OpenElement(117, "div");
                    builder.AddAttribute(118, "class", "cell-sub");
                    builder.AddContent(119, d.Description);
                    builder.CloseElement();
                }
                // The error line appears only when the device has a LastError and its state is
                // Offline. The text is cut to 80 characters, and the full error stays in the title
                // tooltip.
                if (d.LastError != null && d.State is DeviceRuntimeState.Offline or DeviceRuntimeState.Offline)
                {
                    builder.OpenElement(120, "div");
                    builder.AddAttribute(121, "class", "cell-sub cell-error");
                    builder.AddAttribute(122, "title", d.LastError);
                    builder.AddContent(123, Trim(d.LastError, 80));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(124, "td");
                builder.AddContent(125, DeviceBits.ProtocolBadge(d.Protocol));
                builder.CloseElement();

                builder.OpenElement(126, "td");
                builder.AddAttribute(127, "class", "font-mono");
                builder.AddContent(128, d.Endpoint);
                // The chip shows only when more than one device shares the same bus. For example,
                // SharedBusDevices 3 renders "shared bus × 3".
                if (d.SharedBusDevices > 1)
                {
                    builder.OpenElement(129, "span");
                    builder.AddAttribute(130, "class", "bus-chip");
                    builder.AddAttribute(131, "title", "Devices on this bus take turns (multi-drop)");
                    builder.AddContent(132, "shared bus × ");
                    builder.AddContent(133, d.SharedBusDevices);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(134, "td");
                builder.AddAttribute(135, "class", "num");
                builder.AddContent(136, d.EnabledTagCount);
                // Shows "8 / 10" when 8 of 10 tags are enabled, and just "8" when all are enabled.
                builder.AddContent(137, d.EnabledTagCount != d.TagCount ? $" / {d.TagCount}" : "");
                builder.CloseElement();

                builder.OpenElement(138, "td");
                builder.AddContent(139, DeviceBits.FormatInterval(d.DefaultScanRateMs));
                builder.CloseElement();

                builder.OpenElement(140, "td");
                builder.AddContent(141, DeviceBits.Ago(d.LastPollTime));
                // Timing detail shows only after a poll has taken measurable time; a value of 0
                // hides it.
                if (d.LastPollMs > 0)
                {
                    builder.OpenElement(142, "div");
                    builder.AddAttribute(143, "class", "cell-sub");
                    // Times under 10 ms keep one decimal and longer ones are rounded to whole ms.
                    // For example, 4.27 shows "4.3 ms" and 12.6 shows "13 ms".
                    builder.AddContent(144, d.LastPollMs.ToString(d.LastPollMs < 10 ? "0.0" : "0"));
                    builder.AddContent(145, " ms · ");
                    builder.AddContent(146, d.RequestsPerPoll);
                    builder.AddContent(147, " req");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(148, "td");
                builder.OpenElement(149, "label");
                builder.AddAttribute(150, "class", "switch");
                builder.AddAttribute(151, "title", (d.IsEnabled ? "Disable" : "Enable") + " " + d.Name);
                builder.OpenElement(152, "input");
                builder.AddAttribute(153, "type", "checkbox");
                // The checkbox always reflects d.IsEnabled from the last load; ToggleEnabled
                // changes the server state and then reloads.
                builder.AddAttribute(154, "checked", d.IsEnabled);
                // Read-only users see the switch but cannot change it, and it is also locked while
                // a request is running.
                builder.AddAttribute(155, "disabled", !_canEdit || _busy);
                builder.AddAttribute(156, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleEnabled(d)));
                builder.AddAttribute(157, "aria-label", "Enabled: " + d.Name);
                builder.CloseElement();
                builder.AddMarkupContent(158, "<span class=\"slider\"></span>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(159, "td");
                builder.AddAttribute(160, "class", "col-actions");
                // Clone and Export need edit rights, while Delete needs Admin; an Admin, who also
                // has _canEdit, sees all three.
                if (_canEdit)
                {
                    builder.OpenElement(161, "button");
                    builder.AddAttribute(162, "type", "button");
                    builder.AddAttribute(163, "class", "btn btn-ghost btn-sm");
                    builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenClone(d)));
                    builder.AddContent(165, "Clone");
                    builder.CloseElement();
                    builder.AddMarkupContent(166, " ");
                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "type", "button");
                    builder.AddAttribute(169, "class", "btn btn-ghost btn-sm");
                    builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Export(d)));
                    builder.AddContent(171, "Export");
                    builder.CloseElement();
                }
                if (_isAdmin)
                {
                    builder.OpenElement(172, "button");
                    builder.AddAttribute(173, "type", "button");
                    builder.AddAttribute(174, "class", "btn btn-ghost btn-sm text-error");
                    builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(d)));
                    builder.AddAttribute(176, "aria-label", "Delete " + d.Name);
                    builder.AddContent(177, "Delete");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- Dialogs -------------------------------------------------------

        builder.OpenComponent<AddDeviceWizard>(178);
        // The wizard is always in the tree and shown by _wizardOpen. It receives the list's Usage,
        // which is null before the first load.
        builder.AddAttribute(179, "Show", _wizardOpen);
        builder.AddAttribute(180, "Usage", _list?.Usage);
        builder.AddAttribute(181, "OnClose", EventCallback.Factory.Create(this, () => _wizardOpen = false));
        // When the wizard reports a new device id, Created closes the wizard and opens that
        // device's page.
        builder.AddAttribute(182, "OnCreated", EventCallback.Factory.Create<int>(this, Created));
        builder.CloseComponent();

        builder.OpenComponent<Modal>(183);
        // Clone modal is open exactly while _cloneSource is set. Closing or Cancel clears it
        // without sending anything.
        builder.AddAttribute(184, "Show", _cloneSource != null);
        builder.AddAttribute(185, "Title", "Clone " + _cloneSource?.Name);
        builder.AddAttribute(186, "Width", "520px");
        builder.AddAttribute(187, "OnClose", EventCallback.Factory.Create(this, () => _cloneSource = null));
        builder.AddAttribute(188, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(189, "<p class=\"form-hint\" style=\"margin-top:0;\">Copies the settings, folders and tags (and optionally the alarm rules). The password is copied on the server.</p>");
            body.OpenElement(190, "div");
            body.AddAttribute(191, "class", "form-group");
            body.AddMarkupContent(192, "<label class=\"form-label\" for=\"clone-name\">New device name</label>");
            body.OpenElement(193, "input");
            body.AddAttribute(194, "id", "clone-name");
            body.AddAttribute(195, "class", "form-control");
            body.AddAttribute(196, "value", BindConverter.FormatValue(_clone.Name));
            // Name is bound on input, so the example line and the Clone button's disabled state
            // update while typing.
            body.AddAttribute(197, "oninput", EventCallback.Factory.CreateBinder(this, value => _clone.Name = value, _clone.Name));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(198, "div");
            body.AddAttribute(199, "class", "form-group");
            body.AddMarkupContent(200, "<label class=\"form-label\" for=\"clone-tpl\">Tag names</label>");
            body.OpenElement(201, "input");
            body.AddAttribute(202, "id", "clone-tpl");
            body.AddAttribute(203, "class", "form-control font-mono");
            body.AddAttribute(204, "value", BindConverter.FormatValue(_clone.TagNameTemplate));
            body.AddAttribute(205, "oninput", EventCallback.Factory.CreateBinder(this, value => _clone.TagNameTemplate = value, _clone.TagNameTemplate));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.OpenElement(206, "div");
            body.AddAttribute(207, "class", "form-hint");
            body.AddContent(208, "{Device} = new device name, {Tag} = original tag name. Example: ");
            body.OpenElement(209, "span");
            body.AddAttribute(210, "class", "font-mono");
            // Live preview: with name "Pump (copy)" and template "{Device}.{Tag}", it shows "Pump
            // (copy).Temperature".
            body.AddContent(211, CloneExample);
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(212, "label");
            body.AddAttribute(213, "class", "form-check");
            body.OpenElement(214, "input");
            body.AddAttribute(215, "type", "checkbox");
            // Checkbox bound to the boolean through BindConverter, with onchange writing the new
            // value back.
            body.AddAttribute(216, "checked", BindConverter.FormatValue(_clone.CloneAlarmRules));
            body.AddAttribute(217, "onchange", EventCallback.Factory.CreateBinder(this, value => _clone.CloneAlarmRules = value, _clone.CloneAlarmRules));
            body.SetUpdatesAttributeName("checked");
            body.CloseElement();
            body.AddMarkupContent(218, "<span>Clone alarm rules</span>");
            body.CloseElement();

            body.OpenElement(219, "label");
            body.AddAttribute(220, "class", "form-check");
            body.OpenElement(221, "input");
            body.AddAttribute(222, "type", "checkbox");
            body.AddAttribute(223, "checked", BindConverter.FormatValue(_clone.Enable));
            body.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, value => _clone.Enable = value, _clone.Enable));
            body.SetUpdatesAttributeName("checked");
            body.CloseElement();
            body.AddMarkupContent(225, "<span>Enable the copy now</span>");
            body.CloseElement();
        }));
        builder.AddAttribute(226, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(227, "button");
            footer.AddAttribute(228, "type", "button");
            footer.AddAttribute(229, "class", "btn btn-ghost");
            footer.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cloneSource = null));
            footer.AddContent(231, "Cancel");
            footer.CloseElement();
            footer.AddMarkupContent(232, " ");
            footer.OpenElement(233, "button");
            footer.AddAttribute(234, "type", "button");
            footer.AddAttribute(235, "class", "btn btn-primary");
            footer.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoClone));
            // Clone is disabled while busy or when the new name is empty or only whitespace.
            footer.AddAttribute(237, "disabled", _busy || string.IsNullOrWhiteSpace(_clone.Name));
            footer.AddContent(238, "Clone");
            footer.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Modal>(239);
        // Import modal is open exactly while _import is set; ImportFile sets it after a valid file
        // is read.
        builder.AddAttribute(240, "Show", _import != null);
        builder.AddAttribute(241, "Title", "Import device");
        builder.AddAttribute(242, "Width", "520px");
        builder.AddAttribute(243, "OnClose", EventCallback.Factory.Create(this, () => _import = null));
        builder.AddAttribute(244, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(245, "div");
            body.AddAttribute(246, "class", "form-group");
            body.AddMarkupContent(247, "<label class=\"form-label\" for=\"imp-name\">Device name</label>");
            body.OpenElement(248, "input");
            body.AddAttribute(249, "id", "imp-name");
            body.AddAttribute(250, "class", "form-control");
            body.AddAttribute(251, "value", BindConverter.FormatValue(_importName));
            body.AddAttribute(252, "oninput", EventCallback.Factory.CreateBinder(this, value => _importName = value, _importName));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(253, "div");
            body.AddAttribute(254, "class", "form-group");
            body.AddMarkupContent(255, "<label class=\"form-label\" for=\"imp-tpl\">Tag names</label>");
            body.OpenElement(256, "input");
            body.AddAttribute(257, "id", "imp-tpl");
            body.AddAttribute(258, "class", "form-control font-mono");
            body.AddAttribute(259, "value", BindConverter.FormatValue(_importTemplate));
            body.AddAttribute(260, "oninput", EventCallback.Factory.CreateBinder(this, value => _importTemplate = value, _importTemplate));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.AddMarkupContent(261, "<div class=\"form-hint\">Use {Device}.{Tag} if the original tag names already exist here.</div>");
            body.CloseElement();

            body.OpenElement(262, "p");
            body.AddAttribute(263, "class", "text-muted");
            // Counts come from the parsed export; the null-conditional only matters if _import is
            // cleared during a render.
            body.AddContent(264, _import?.Tags.Count);
            body.AddContent(265, " tag(s), ");
            body.AddContent(266, _import?.Groups.Count);
            body.AddContent(267, " folder(s). The device is imported disabled; passwords are not part of exports.");
            body.CloseElement();
        }));
        builder.AddAttribute(268, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(269, "button");
            footer.AddAttribute(270, "type", "button");
            footer.AddAttribute(271, "class", "btn btn-ghost");
            footer.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _import = null));
            footer.AddContent(273, "Cancel");
            footer.CloseElement();
            footer.AddMarkupContent(274, " ");
            footer.OpenElement(275, "button");
            footer.AddAttribute(276, "type", "button");
            footer.AddAttribute(277, "class", "btn btn-primary");
            footer.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoImport));
            // Unlike Clone, Import is not disabled for an empty name; the server response decides.
            footer.AddAttribute(279, "disabled", _busy);
            footer.AddContent(280, "Import");
            footer.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(281);
        // Captures the ConfirmDialog instance into _confirm on render so that Delete can call
        // AskAsync on it.
        builder.AddComponentReferenceCapture(282, component => _confirm = (ConfirmDialog)component);
        builder.CloseComponent();
        builder.OpenComponent<SignGate>(283);
        // Captures the SignGate instance into _sign on render for the signature prompts.
        builder.AddComponentReferenceCapture(284, component => _sign = (SignGate)component);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Roles are read once, at initialization; a role change shows up only after the page is
        // opened again.
        if (AuthState != null)
        {
            var authState = await AuthState;
            _isAdmin = authState.User.IsInRole("Admin");
            // Admin implies edit rights; Operator gets edit rights without Admin-only actions.
            _canEdit = _isAdmin || authState.User.IsInRole("Operator");
        }
        // First load runs before the timer starts, so the initial render has data or an empty
        // list.
        await LoadAsync();
        // The deep link opens the wizard only for users who can edit; for others it is ignored.
        if (AddParam == 1 && _canEdit) _wizardOpen = true;
        // Fires after 3000 ms and then every 3000 ms on a thread-pool thread. Ticks are not
        // awaited by the timer, so a slow LoadAsync can overlap the next tick. StateHasChanged
        // goes through InvokeAsync because the callback runs outside the renderer's context.
        _timer = new Timer(async _ =>
        {
            await LoadAsync();
            await InvokeAsync(StateHasChanged);
        }, null, 3000, 3000);
    }

    private async Task LoadAsync()
    {
        // Fetches the full device list each time; filtering is done on the client in Filtered.
        var resp = await Api.GetDevicesAsync();
        // A successful load replaces the list. A failed load keeps whatever list was shown before,
        // so a temporary error during polling leaves the last good data visible.
        if (resp.Success && resp.Data != null) _list = resp.Data;
        else if (_list == null)
        {
            _list = new DeviceListDto();
            Show(resp.Message ?? "Could not load devices.", false);
        }
    }

    /// <summary>
    /// Sets the banner text and style together; the next render shows it.
    /// </summary>
    private void Show(string message, bool ok) { _message = message; _messageOk = ok; }

    /// <summary>
    /// Strings longer than max are cut to max characters plus an ellipsis. For example, a
    /// 100-character error becomes its first 80 characters followed by "…", while strings of max
    /// length or shorter come back unchanged.
    /// </summary>
    private static string Trim(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// All three filters must match. The search is case-insensitive over name, endpoint and
    /// description, and the two selects compare against the enum's text; empty filters match
    /// everything. Enumeration is lazy and happens during each render.
    /// </summary>
    private IEnumerable<DeviceSummaryDto> Filtered => (_list?.Devices ?? [])
        .Where(d => string.IsNullOrWhiteSpace(_search)
            || d.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || d.Endpoint.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || d.Description.Contains(_search, StringComparison.OrdinalIgnoreCase))
        .Where(d => _protocolFilter == "" || d.Protocol.ToString() == _protocolFilter)
        .Where(d => _stateFilter == "" || d.State.ToString() == _stateFilter);

    // ---- Add -----------------------------------------------------------

    private async Task Created(int id)
    {
        // Closes the wizard before leaving the page, so the flag is clean if the component is
        // reused.
        _wizardOpen = false;
        Nav.NavigateTo($"/devices/{id}");
        await Task.CompletedTask;
    }

    private async Task ToggleEnabled(DeviceSummaryDto d)
    {
        // Prompts for a signature first, with "Disable" or "Enable" chosen from the device's
        // current state. Nothing is sent unless the gate returns ok.
        var (ok, sign) = await _sign!.RequestAsync((d.IsEnabled ? "Disable" : "Enable") + " " + d.Name);
        // On cancel, it forces a render after the prompt and returns without calling the API.
        if (!ok) { StateHasChanged(); return; }
        _busy = true;
        // Sends the opposite of the state from the last load, together with the signature the gate
        // returned.
        var resp = await Api.SetDeviceEnabledAsync(d.Id, !d.IsEnabled, sign);
        _busy = false;
        // Falls back to "Done" or "Failed" when the server gives no message.
        Show(resp.Message ?? (resp.Success ? "Done" : "Failed"), resp.Success);
        Catalog.Invalidate();
        // Reloads so the switch and row style show the server's state after the change.
        await LoadAsync();
    }

    // ---- Clone / export / import --------------------------------------

    private string CloneExample => (_clone.TagNameTemplate ?? "").Replace("{Device}", _clone.Name).Replace("{Tag}", "Temperature");

    /// <summary>
    /// Opens the clone modal for the chosen row, with fresh form values for this source.
    /// </summary>
    private void OpenClone(DeviceSummaryDto d)
    {
        _cloneSource = d;
        // Defaults: name is the source name plus " (copy)", the template prefixes each tag with
        // the device name, and alarm rules are copied. Enable keeps the request's own default.
        _clone = new CloneDeviceRequest { Name = d.Name + " (copy)", TagNameTemplate = "{Device}.{Tag}", CloneAlarmRules = true };
    }

    private async Task DoClone()
    {
        // _cloneSource is non-null here because the Clone button only exists inside the modal that
        // _cloneSource opens.
        var (ok, sign) = await _sign!.RequestAsync("Clone " + _cloneSource!.Name);
        if (!ok) return;
        _busy = true;
        var resp = await Api.CloneDeviceAsync(_cloneSource!.Id, _clone, sign);
        _busy = false;
        // On failure, the modal stays open with the user's input, and the error shows in the
        // banner.
        if (!resp.Success) { Show(resp.Message ?? "Clone failed", false); return; }
        _cloneSource = null;
        Catalog.Invalidate();
        // On success, it goes straight to the new device's page using the id the server returned.
        Nav.NavigateTo($"/devices/{resp.Data!.Id}");
    }

    private async Task Export(DeviceSummaryDto d)
    {
        // Export is fetched on demand per device; a failure or missing data shows a banner message
        // and stops.
        var resp = await Api.ExportDeviceAsync(d.Id);
        if (!resp.Success || resp.Data == null) { Show(resp.Message ?? "Export failed", false); return; }
        // Web defaults give camelCase property names, and indentation keeps the file readable.
        var json = JsonSerializer.Serialize(resp.Data, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
        // Builds a safe file name by turning every character that is not a letter, digit, '-' or
        // '_' into '_'. For example, "Pump #1" becomes "Pump__1", and the file is
        // "device-Pump__1.json".
        var safe = new string(d.Name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        // Passes the file name, MIME type and Base64 of the UTF-8 JSON to the browser function
        // named here.
        await JS.InvokeVoidAsync("torroriaDownload", "device-" + safe + ".json",
            "application/json", Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
    }

    private async Task ImportFile(InputFileChangeEventArgs e)
    {
        try
        {
            // The read is limited to 20 MB. A larger file throws from the stream, and the catch
            // below reports it.
            using var reader = new StreamReader(e.File.OpenReadStream(20 * 1024 * 1024));
            var data = JsonSerializer.Deserialize<DeviceExportDto>(await reader.ReadToEndAsync(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Rejects files that do not parse to an export with a Device, or whose Format is not
            // the expected export marker. Such files leave the modal closed.
            if (data?.Device == null || data.Format != "torroria-device") { Show("That file is not a device export.", false); return; }
            _import = data;
            // The name is prefilled from the export and the template is reset to "{Tag}", so each
            // new file starts from the original names.
            _importName = data.Device.Name;
            _importTemplate = "{Tag}";
        }
        catch (Exception ex) { Show("Could not read the file: " + ex.Message, false); }
    }

    private async Task DoImport()
    {
        // Signature comes first; a cancelled prompt leaves the import modal open with its values.
        var (ok, sign) = await _sign!.RequestAsync("Import device " + _importName);
        if (!ok) return;
        // Forces the imported device to be disabled whatever the file said. The flag is changed on
        // the parsed export object that is sent to the server.
        _import!.Device!.IsEnabled = false; // imported devices wait until reviewed
        _busy = true;
        var resp = await Api.ImportDeviceAsync(new DeviceImportRequest
        {
            Export = _import,
            Name = _importName,
            TagNameTemplate = _importTemplate,
        }, sign);
        _busy = false;
        // On failure, the modal stays open so the name or template can be adjusted and the import
        // retried.
        if (!resp.Success) { Show(resp.Message ?? "Import failed", false); return; }
        _import = null;
        Catalog.Invalidate();
        // On success, it closes the modal, invalidates the catalog and opens the new device's
        // page.
        Nav.NavigateTo($"/devices/{resp.Data!.Id}");
    }

    // ---- Delete --------------------------------------------------------

    private async Task Delete(DeviceSummaryDto d)
    {
        // Asks the server what deleting this device would remove or break, before showing any
        // confirmation.
        var impactResp = await Api.GetDeleteImpactAsync(d.Id);
        var impact = impactResp.Data;
        // A missing impact is treated as the device no longer existing, and nothing is deleted.
        if (impact == null) { Show("Device not found.", false); return; }

        // Builds the dialog body from the impact counts. Its sequence numbers start again at 0
        // because this fragment is a separate render tree.
        RenderFragment content = builder =>
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "style", "margin-top:0;");
            builder.AddContent(2, "This permanently removes ");
            builder.OpenElement(3, "strong");
            builder.AddContent(4, impact.DeviceName);
            builder.CloseElement();
            builder.AddContent(5, " with ");
            builder.OpenElement(6, "strong");
            builder.AddContent(7, impact.TagCount);
            builder.CloseElement();
            builder.AddContent(8, " tag(s), ");
            builder.OpenElement(9, "strong");
            builder.AddContent(10, impact.GroupCount);
            builder.CloseElement();
            builder.AddContent(11, " folder(s) and ");
            builder.OpenElement(12, "strong");
            builder.AddContent(13, impact.AlarmRuleCount);
            builder.CloseElement();
            builder.AddContent(14, " alarm rule(s). Logged history is kept.");
            builder.CloseElement();
            // References are listed only when something else points at the device's tags.
            if (impact.References.Count > 0)
            {
                builder.AddMarkupContent(15, "<p>These will show “tag not found” until rebound:</p>");
                builder.OpenElement(16, "ul");
                builder.AddAttribute(17, "class", "ref-list");
                // Lists at most the first 12 references, each as kind, name and detail.
                foreach (var r in impact.References.Take(12))
                {
                    builder.OpenElement(18, "li");
                    builder.OpenElement(19, "span");
                    builder.AddAttribute(20, "class", "ref-kind");
                    builder.AddContent(21, r.Kind);
                    builder.CloseElement();
                    builder.AddContent(22, " ");
                    builder.OpenElement(23, "strong");
                    builder.AddContent(24, r.Name);
                    builder.CloseElement();
                    builder.AddContent(25, " ");
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "text-muted");
                    builder.AddContent(28, r.Detail);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        };
        // Confirmation comes first, marked as dangerous and with the device name passed as
        // typeToConfirm. Stopping here sends nothing.
        if (!await _confirm!.AskAsync("Delete " + d.Name + "?", content, "Delete device", true, typeToConfirm: d.Name)) return;
        // A second, danger-flagged signature prompt follows the confirmation. Both must succeed
        // before the delete call is sent.
        var (ok, sign) = await _sign!.RequestAsync("Delete device " + d.Name, danger: true);
        if (!ok) return;
        var resp = await Api.DeleteDeviceAsync(d.Id, sign);
        // Delete does not set _busy, so the switches stay usable during the call.
        Show(resp.Message ?? (resp.Success ? "Deleted" : "Delete failed"), resp.Success);
        // Invalidates the catalog and reloads after every delete attempt, successful or not.
        Catalog.Invalidate();
        await LoadAsync();
    }

    // ---- Simulator demo ------------------------------------------------

    private async Task AddDemo()
    {
        // Needs no signature prompt; _busy disables the demo button during the request.
        _busy = true;
        var resp = await Api.ProvisionSimulatorConfigAsync();
        _busy = false;
        // Falls back to a fixed success or failure text when the server gives no message.
        Show(resp.Message ?? (resp.Success ? "Simulator demo added" : "Could not add the demo"), resp.Success);
        Catalog.Invalidate();
        await LoadAsync();
    }

    /// <summary>
    /// Stops the reload timer. Without it, ticks would keep calling the API and StateHasChanged
    /// after the page is left.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
