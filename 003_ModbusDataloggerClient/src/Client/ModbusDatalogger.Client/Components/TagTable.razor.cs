/*
 * Shows a server-paged, filterable grid of tags and lets editors change them in several ways:
 * inline cell edits kept as local drafts, a full single-tag editor, bulk field changes, folder
 * moves, deletes and CSV import. Every query change is written into _query and goes through
 * LoadAsync, which replaces _page and trims the selection to the rows now shown. Every committing
 * action first asks the SignGate for a signature, then calls the API, and on success invalidates
 * the tag catalog, reloads and fires OnChanged. Live values come through an event subscription
 * made in OnInitialized and removed in Dispose, and they re-render only when a visible row
 * changed. The markup is built by hand in BuildRenderTree, with each part in its own region so
 * that each helper numbers its frames from zero.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// The tag grid. Queries are server-side — with many thousand tags the page never asks for
/// more than <see cref="TagQuery.PageSize"/> rows.
///
/// Editing is inline with an explicit Save bar: rows edited in the grid stay local until the
/// user commits, and the whole commit is one bulk request followed by one reload.
/// Live values come from the shared SignalR feed and are matched to rows by name.
/// </summary>
public class TagTable : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only as the textarea placeholder. It never goes into _csv, so Check stays disabled
    /// until real text is typed or loaded.
    /// </summary>
    private const string CsvPlaceholder = "Tag Name,Address,Data Type,Eng Units\nTT101,40001,Int16,°C";
    /// <summary>
    /// The framework sets the injected services before OnInitialized runs; null! only silences the
    /// nullable warning.
    /// </summary>
    [Inject] private LiveDataService Live { get; set; } = null!;
    [Inject] private TagCatalogService Catalog { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>Restrict to one device. Null shows every device.</summary>
    [Parameter] public int? DeviceId { get; set; }

    /// <summary>Restrict to one tag group.</summary>
    [Parameter] public int? GroupId { get; set; }

    /// <summary>True where a folder tree already shows the folders; the 📁 folder badge under
    /// names is then left out.</summary>
    [Parameter] public bool ShowFolderInTree { get; set; }

    /// <summary>False for Viewers: the Edit action only opens a read-only editor.</summary>
    [Parameter] public bool CanEdit { get; set; }

    /// <summary>Deleting several tags is Admin work, whatever Edit Tags lets an operator do.</summary>
    [Parameter] public bool IsAdmin { get; set; }

    /// <summary>
    /// When false, the Device header and the Device cell of every row are both left out, so the
    /// columns stay aligned.
    /// </summary>
    [Parameter] public bool ShowDevice { get; set; } = true;
    /// <summary>
    /// Rows use it to look up protocol, address style and scan rate. When it holds exactly one
    /// entry, that device is also the default target for new tags.
    /// </summary>
    [Parameter] public List<DeviceSummaryDto> Devices { get; set; } = [];

    /// <summary>fired after a save or delete, so the device list can update its tag counts.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// The one mutable query object. Filters, sort and page are changed in place and LoadAsync
    /// sends it as it is, so every handler that narrows the result also resets Page to 1.
    /// </summary>
    private readonly TagQuery _query = new() { PageSize = 100, Sort = "name" };
    /// <summary>
    /// Ids of checked rows. Rows are only added from the current page, and LoadAsync drops any id
    /// the new page lacks, so the set only covers rows currently shown.
    /// </summary>
    private readonly HashSet<int> _selected = [];
    /// <summary>
    /// Unsaved inline drafts keyed by tag id. Each value is a clone, so the row in _page stays as
    /// the server sent it until a save reloads it.
    /// </summary>
    private readonly Dictionary<int, TagDto> _pending = [];
    /// <summary>
    /// Folder lists cached per device id. LoadGroupsAsync fills it and GroupsOf reads it; an entry
    /// is overwritten on every load and never removed.
    /// </summary>
    private readonly Dictionary<int, List<TagGroupDto>> _groups = [];
    /// <summary>
    /// Null until the first load finishes; the grid shows a skeleton row until then.
    /// </summary>
    private TagPageDto? _page;
    /// <summary>
    /// The tag open in TagEditor, always a clone of a row. Setting it to null closes the editor.
    /// </summary>
    private TagDto? _editing;
    private string? _editorError;
    /// <summary>
    /// True while an API call is in flight. It disables Save changes, Check, Import, Apply and
    /// Move, and it is passed to the editor as Busy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Status text shown above the grid. Only Show sets it, so a message stays until the next one
    /// replaces it.
    /// </summary>
    private string? _message;
    private bool _messageOk;
    /// <summary>
    /// Both references are captured from components rendered at the end of BuildRenderTree. They
    /// are null before the first render, so only event handlers, which run after it, use them.
    /// </summary>
    private ConfirmDialog _confirm = null!;
    private SignGate _sign = null!;
    /// <summary>
    /// Starts at (-1, -1) so the first OnParametersSetAsync always sees a change, even when both
    /// parameters are null, and the first load happens.
    /// </summary>
    private (int? Device, int? Group) _lastFilter = (-1, -1);
    /// <summary>
    /// Token for the pending search delay; a new one replaces it on every keystroke.
    /// </summary>
    private CancellationTokenSource? _searchDebounce;
    private bool _importOpen;
    /// <summary>
    /// Fallback device for import rows that have no Device column. The dialog only offers it when
    /// DeviceId is null.
    /// </summary>
    private int? _importDevice;
    private string _csv = "";
    /// <summary>
    /// Result of the last Check or Import. Null hides the result panel and keeps Import disabled.
    /// </summary>
    private TagBulkResult? _importResult;
    private bool _bulkOpen;
    private bool _moveOpen;
    /// <summary>
    /// The _b fields back the bulk editor. Each bool is the tick that says whether its field is
    /// applied; the other fields hold the values.
    /// </summary>
    private LogMode _bLogMode = LogMode.OnChange;
    private bool _bLog, _bScan, _bUnit, _bDecimals, _bDash;
    /// <summary>
    /// _moveTo 0 stands for the device root, not a folder id.
    /// </summary>
    private int _bLogInterval = 1000, _moveTo;
    private string _bUnitText = "";
    private int _bDecimalsValue = 2;
    private double _bDeadband;
    private bool _bDashValue = true;
    /// <summary>
    /// Null means the tag falls back to the device's default scan rate.
    /// </summary>
    private int? _bScanRate;
    /// <summary>
    /// Set by SetDefaultDevice. It counts only when neither DeviceId nor a single-entry Devices
    /// list decides the target.
    /// </summary>
    private int? _selectedDeviceForNew;

    /// <summary>Point the "Add tag" button at one device (Explorer does this from the selected device).</summary>
    public void SetDefaultDevice(int? deviceId) => _selectedDeviceForNew = deviceId;

    /// <summary>
    /// Chooses the device for a new tag: the DeviceId parameter first, then the only device if
    /// Devices has exactly one, then the value from SetDefaultDevice. With DeviceId null, two
    /// devices and no default, the result is null and Add tag is disabled.
    /// </summary>
    private int? TargetDeviceId => DeviceId ?? (Devices.Count == 1 ? Devices[0].Id : _selectedDeviceForNew);

    /// <summary>
    /// Rounds up and never goes below 1. Total 250 with PageSize 100 gives 3 pages; Total 0 gives
    /// 1, so the pager and the GoTo clamp keep a valid range on an empty result.
    /// </summary>
    private int PageCount => _page is null ? 1 : Math.Max(1, (int)Math.Ceiling(_page.Total / (double)_page.PageSize));
    /// <summary>
    /// False for a missing or empty page, because the lifted comparison with null yields false, so
    /// the header checkbox starts unchecked.
    /// </summary>
    private bool AllSelected => _page?.Items.Count > 0 && _page.Items.All(t => _selected.Contains(t.Id));

    /// <summary>The devices the selected rows belong to — moving to a folder needs exactly one.</summary>
    private List<int> SelectedDeviceIds =>
        _page?.Items.Where(t => _selected.Contains(t.Id)).Select(t => t.DeviceId).Distinct().ToList() ?? [];

    /// <summary>
    /// Runs on every parent re-render, not only when DeviceId or GroupId change. It compares the
    /// pair against _lastFilter and skips the reload when nothing changed. A new pair resets to
    /// page 1 and clears the selection before loading.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var key = (DeviceId, GroupId);
        if (key == _lastFilter) return;
        _lastFilter = key;
        _query.DeviceId = DeviceId;
        _query.GroupId = GroupId;
        _query.Page = 1;
        _selected.Clear();
        await LoadAsync();
    }

    protected override void OnInitialized()
    {
        // The handler is removed again in Dispose, so each component instance holds exactly one
        // subscription.
        Live.OnValues += HandleLive;
        Live.EnsureStarted();
    }

    /// <summary>
    /// Public so a parent can force a refresh. A failed response still yields an empty page rather
    /// than null and shows its message. The selection is trimmed to ids on the new page, and
    /// StateHasChanged is called explicitly because callers outside an event handler would not
    /// trigger a render.
    /// </summary>
    public async Task LoadAsync()
    {
        var response = await Api.QueryTagsAsync(_query);
        _page = response.Data ?? new TagPageDto();
        if (!response.Success && response.Message is not null) Show(response.Message, ok: false);
        _selected.IntersectWith(_page.Items.Select(t => t.Id));
        StateHasChanged();
    }

    /// <summary>
    /// Live values arrive for every tag on every device. Only a change on the visible page
    /// needs a re-render.
    /// </summary>
    private void HandleLive(IReadOnlyList<LiveDataPoint> changed)
    {
        // Before the first load there are no rows that could change.
        if (_page is null) return;
        // A set of the visible ids makes each incoming point a constant-time lookup. A batch that
        // touches only tags on other pages causes no render.
        var visible = _page.Items.Select(t => t.Id).ToHashSet();
        // InvokeAsync runs the render on the component's dispatcher whichever context raised the
        // event. The returned task is not awaited.
        if (changed.Any(p => visible.Contains(p.TagId))) InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Looks live values up by tag name, while HandleLive decides on re-rendering by tag id.
    /// Returns null when the feed has nothing for that name, and the cell then shows N/A.
    /// </summary>
    private LiveDataPoint? LiveOf(string name) => Live.TryGet(name, out var p) ? p : null;

    /// <summary>
    /// Linear search of Devices. Returns null when the tag's device is not in the list, and callers
    /// then fall back to defaults.
    /// </summary>
    private DeviceSummaryDto? DeviceOf(int id) => Devices.FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Returns an empty list for a device whose folders have not been loaded yet.
    /// </summary>
    private List<TagGroupDto> GroupsOf(int deviceId) => _groups.TryGetValue(deviceId, out var g) ? g : [];

    private async Task LoadGroupsAsync(int deviceId)
    {
        // Fetches on every call, even when cached. A failed call stores an empty list for that
        // device.
        var response = await Api.GetTagGroupsAsync(deviceId);
        _groups[deviceId] = response.Data ?? [];
        StateHasChanged();
    }

    private string AddressOf(TagDto t)
    {
        // Uses the device's protocol and address style. If the device is unknown, the protocol
        // falls back to the tag's own and then to ModbusTcp, and the style falls back to Modicon.
        var device = DeviceOf(t.DeviceId);
        return TagRules.FormatAddress(t, device?.Protocol ?? t.Protocol ?? DeviceProtocol.ModbusTcp,
            device?.AddressStyle ?? AddressStyle.Modicon);
    }

    /// <summary>
    /// Example: OnChange with LogDeadband 0.12345 in Percent mode gives "Δ 0.123%", and a zero
    /// deadband gives "on change". Periodic shows the formatted interval; every other mode shows
    /// N/A.
    /// </summary>
    private static string LogText(TagDto t) => t.LogMode switch
    {
        LogMode.Periodic => "every " + DeviceBits.FormatInterval(t.LogIntervalMs),
        LogMode.OnChange => t.LogDeadband > 0
            ? $"Δ {t.LogDeadband:0.###}{(t.LogDeadbandMode == DeadbandMode.Percent ? "%" : "")}"
            : "on change",
        _ => "N/A",
    };

    // rendering
    // ---------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each part sits inside its own region, so the helpers can number their frames from 0
        // without clashing. The fixed region numbers keep the diff stable when optional parts such
        // as the bulk bar or save bar appear and disappear.
        Region(builder, 0, RenderToolbar);
        // The bulk bar appears only for editors with at least one checked row.
        if (_selected.Count > 0 && CanEdit) Region(builder, 1, RenderBulkBar);
        if (_message is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert " + (_messageOk ? "alert-success" : "alert-error"));
            builder.AddAttribute(4, "role", "status");
            builder.AddContent(5, _message);
            builder.CloseElement();
        }
        Region(builder, 6, RenderGrid);
        Region(builder, 7, RenderPager);
        // The save bar exists only while there are drafts, and the editor only while _editing is
        // set.
        if (_pending.Count > 0) Region(builder, 8, RenderSaveBar);
        if (_editing is not null) Region(builder, 9, RenderEditor);
        // The three modals are always in the tree; their Show parameter decides whether they are
        // visible.
        Region(builder, 10, RenderImportDialog);
        Region(builder, 11, RenderBulkDialog);
        Region(builder, 12, RenderMoveDialog);

        // ConfirmDialog and SignGate are rendered on every pass so their references are captured
        // on the first render. The delete, save and import flows call into them later.
        builder.OpenComponent<ConfirmDialog>(13);
        builder.AddComponentReferenceCapture(14, r => _confirm = (ConfirmDialog)r);
        builder.CloseComponent();
        builder.OpenComponent<SignGate>(15);
        builder.AddComponentReferenceCapture(16, r => _sign = (SignGate)r);
        builder.CloseComponent();
    }

    private static void Region(RenderTreeBuilder builder, int sequence, Action<RenderTreeBuilder> content)
    {
        // A region gives the content's sequence numbers their own scope, so two helpers can both
        // start at 0.
        builder.OpenRegion(sequence);
        content(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Two overloads let both plain lambdas and async handlers become click callbacks bound to this
    /// component, which then re-renders after the handler completes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick,
        string text, bool disabled = false, string? title = null)
    {
        // Each button gets its own region, so callers can place several buttons with the same
        // inner numbers. The disabled and title attributes are only emitted when they are set.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", onClick);
        if (disabled) builder.AddAttribute(4, "disabled", true);
        if (title is not null) builder.AddAttribute(5, "title", title);
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddOption(RenderTreeBuilder builder, int sequence, object value, string text)
    {
        // Wrapped in a region for the same reason as AddButton, so options can be emitted in a
        // loop with one sequence number.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A "change this field" tick in the bulk editor.</summary>
    private void AddTick(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setter)
    {
        // CreateBinder together with SetUpdatesAttributeName("checked") makes a two-way binding:
        // the browser's new checked state goes to setter, and the diff knows the client already
        // changed that attribute.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", value);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        // The search input is not two-way bound. Each input event stores the text in _query and
        // hands it to SearchChanged, which waits before reloading.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tag-toolbar");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "search-box");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "search");
        builder.AddAttribute(6, "class", "form-control");
        builder.AddAttribute(7, "placeholder", "Search name, description, unit, node id…");
        builder.AddAttribute(8, "aria-label", "Search tags");
        builder.AddAttribute(9, "value", _query.Search);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");

        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "form-control filter");
        builder.AddAttribute(14, "aria-label", "Filter by logging");
        // The empty value means no logging filter; any other value is parsed back into a LogMode
        // by LogFilterChanged.
        builder.AddAttribute(15, "value", _query.LogMode?.ToString() ?? "");
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, LogFilterChanged));
        AddOption(builder, 17, "", "All logging");
        AddOption(builder, 18, LogMode.OnChange, "Logging on change");
        AddOption(builder, 19, LogMode.Periodic, "Logging periodic");
        AddOption(builder, 20, LogMode.Disabled, "Not logged");
        builder.CloseElement();
        builder.AddMarkupContent(21, " ");

        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "class", "form-control filter");
        builder.AddAttribute(24, "aria-label", "Filter by state");
        // "True" and "False" match bool.ToString, so the current state filter is reselected after
        // each render.
        builder.AddAttribute(25, "value", _query.Enabled?.ToString() ?? "");
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, EnabledFilterChanged));
        AddOption(builder, 27, "", "Enabled + disabled");
        AddOption(builder, 28, "True", "Enabled only");
        AddOption(builder, 29, "False", "Disabled only");
        builder.CloseElement();
        builder.AddMarkupContent(30, " <div class=\"toolbar-spacer\"></div>");

        if (CanEdit)
        {
            // Disabled, with a title that explains why, when TargetDeviceId cannot tell which
            // device a new tag belongs to.
            AddButton(builder, 31, "btn btn-primary btn-sm", Click(NewTag), "+ Add tag",
                disabled: TargetDeviceId is null,
                title: TargetDeviceId is null ? "Select a device first" : "Add a tag");
            builder.AddMarkupContent(32, " ");
            AddButton(builder, 33, "btn btn-ghost btn-sm", Click(() => _importOpen = true), "Import CSV");
        }

        builder.OpenElement(34, "a");
        builder.AddAttribute(35, "class", "btn btn-ghost btn-sm");
        // The export link follows the device restriction only; search, logging and state filters
        // are not passed to it.
        builder.AddAttribute(36, "href", ApiClient.TagsCsvUrl(DeviceId));
        builder.AddAttribute(37, "download");
        builder.AddContent(38, "Export CSV");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBulkBar(RenderTreeBuilder builder)
    {
        // Any editor may delete a single tag; two or more require IsAdmin. Example: three rows
        // selected by a non-admin leave Delete disabled with an explanatory title.
        var deleteNeedsAdmin = _selected.Count > 1 && !IsAdmin;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bulk-bar");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Bulk actions");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, _selected.Count);
        builder.AddContent(6, " selected");
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        // Enable and Disable go through BulkSet, so they are signed and sent as full tag updates
        // through the bulk endpoint.
        AddButton(builder, 8, "btn btn-ghost btn-sm", Click(() => BulkSet(t => t.IsEnabled = true, "Enable tags")), "Enable");
        builder.AddMarkupContent(9, " ");
        AddButton(builder, 10, "btn btn-ghost btn-sm", Click(() => BulkSet(t => t.IsEnabled = false, "Disable tags")), "Disable");
        builder.AddMarkupContent(11, " ");
        AddButton(builder, 12, "btn btn-ghost btn-sm", Click(OpenBulkEdit), "Edit fields…");
        // Folders belong to a device, so moving is offered only when all checked rows share one
        // device; a mixed selection hides the button.
        if (SelectedDeviceIds.Count == 1)
            AddButton(builder, 13, "btn btn-ghost btn-sm", Click(OpenMove), "Move to folder…");
        AddButton(builder, 14, "btn btn-danger btn-sm", Click(DeleteSelected), "Delete",
            disabled: deleteNeedsAdmin,
            title: deleteNeedsAdmin ? "Deleting several tags requires an Admin" : "");
        builder.AddMarkupContent(15, " ");
        // Clearing the selection also removes the bulk bar on the next render.
        AddButton(builder, 16, "btn btn-ghost btn-sm", Click(() => _selected.Clear()), "Clear selection");
        builder.CloseElement();
    }

    private void HeaderCell(RenderTreeBuilder builder, int sequence, string label, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        // The sort button is built as a fragment so its active state is read from _query each time
        // the header renders.
        builder.AddContent(1, SortHeader(label, key));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "data-table-wrapper tag-grid-wrapper");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "data-table tag-grid");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        // The select-all column only exists for editors, matching the per-row checkbox column in
        // RenderRow.
        if (CanEdit)
        {
            builder.OpenElement(6, "th");
            builder.AddAttribute(7, "class", "col-check");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "checkbox");
            builder.AddAttribute(10, "aria-label", "Select all on this page");
            builder.AddAttribute(11, "checked", AllSelected);
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
            builder.CloseElement();
            builder.CloseElement();
        }
        HeaderCell(builder, 13, "Name", "name");
        if (ShowDevice) HeaderCell(builder, 14, "Device", "device");
        HeaderCell(builder, 15, "Address", "address");
        HeaderCell(builder, 16, "Type", "datatype");
        // Scaling, Live value, Alarms and Actions have no server sort key, so they are written as
        // static headers.
        builder.AddMarkupContent(17, "<th class=\"col-scaling\">Scaling</th>");
        HeaderCell(builder, 18, "Unit", "unit");
        builder.AddMarkupContent(19, "<th class=\"num\">Live value</th>");
        HeaderCell(builder, 20, "Logging", "logmode");
        builder.AddMarkupContent(21, "<th title=\"Alarm rules\">Alarms</th>");
        builder.AddMarkupContent(22, "<th><span class=\"sr-only\">Actions</span></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "tbody");
        if (_page is null)
        {
            // Shown until the first response arrives. A colspan of 12 spans the widest possible
            // set of columns.
            builder.AddMarkupContent(24, "<tr><td colspan=\"12\"><div class=\"skeleton\" style=\"height:2rem;\"></div></td></tr>");
        }
        else if (_page.Items.Count == 0)
        {
            // Tells a filter that hides everything apart from a truly empty set. Search "xyz"
            // gives "No tags match the filter"; with no filters, an editor with a target device is
            // asked to add or import. Device and group restrictions do not count as filters here.
            var filtered = !string.IsNullOrWhiteSpace(_query.Search) || _query.LogMode is not null || _query.Enabled is not null;
            var text = filtered
                ? "No tags match the filter."
                : CanEdit && TargetDeviceId is not null ? "No tags yet. Add one or import a CSV." : "No tags.";
            builder.OpenElement(25, "tr");
            builder.OpenElement(26, "td");
            builder.AddAttribute(27, "colspan", "12");
            builder.AddAttribute(28, "class", "empty-cell");
            builder.AddContent(29, text);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var t in _page.Items)
            {
                // Every row opens a region with the same number, so RenderRow's numbers restart
                // for each row. Rows are matched by position because no key is set.
                builder.OpenRegion(30);
                RenderRow(builder, t);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, TagDto t)
    {
        // row is the pending draft when one exists, so edited inputs show the unsaved value while
        // read-only cells still show the loaded tag.
        var row = Row(t);
        var live = LiveOf(t.Name);

        builder.OpenElement(0, "tr");
        // The three optional classes are joined with spaces; any part that does not apply just
        // leaves an extra space.
        builder.AddAttribute(1, "class", (t.IsEnabled ? "" : "row-disabled") + " " +
            (_selected.Contains(t.Id) ? "row-selected" : "") + " " +
            (_pending.ContainsKey(t.Id) ? "row-dirty" : ""));

        if (CanEdit)
        {
            builder.OpenElement(2, "td");
            builder.AddAttribute(3, "class", "col-check");
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "type", "checkbox");
            builder.AddAttribute(6, "aria-label", "Select " + t.Name);
            builder.AddAttribute(7, "checked", _selected.Contains(t.Id));
            // Each row's closure captures its own t.Id, so every checkbox toggles only its own
            // row.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(t.Id)));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(9, "td");
        if (CanEdit)
        {
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "class", "cell-input cell-name font-mono");
            builder.AddAttribute(12, "value", row.Name);
            builder.AddAttribute(13, "aria-label", "Name of " + t.Name);
            // The new name is trimmed, and a null value keeps the current name. The change goes
            // into the row's draft, not to the server.
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Edit(t, x => x.Name = e.Value?.ToString()?.Trim() ?? x.Name)));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "font-mono");
            builder.AddContent(17, t.Name);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(t.Description))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "cell-sub");
            builder.AddContent(20, t.Description);
            builder.CloseElement();
        }
        // The folder path under the name is left out when ShowFolderInTree says a tree already
        // shows it.
        if (!string.IsNullOrEmpty(t.GroupPath) && !ShowFolderInTree)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cell-sub");
            builder.AddMarkupContent(23, "📁 ");
            builder.AddContent(24, t.GroupPath);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (ShowDevice)
        {
            builder.OpenElement(25, "td");
            builder.AddContent(26, t.DeviceName);
            builder.CloseElement();
        }

        builder.OpenElement(27, "td");
        builder.AddAttribute(28, "class", "font-mono clickable");
        // The address cell, the type cell and the Edit button all open the full editor for this
        // row.
        builder.AddAttribute(29, "onclick", Click(() => OpenEditor(t)));
        builder.AddAttribute(30, "title", "Open the tag editor");
        builder.AddContent(31, AddressOf(t));
        builder.CloseElement();
        builder.AddMarkupContent(32, " ");

        builder.OpenElement(33, "td");
        builder.AddAttribute(34, "class", "clickable");
        builder.AddAttribute(35, "onclick", Click(() => OpenEditor(t)));
        builder.AddContent(36, t.DataType);
        // Example: a String tag with Length 20 shows "String[20]". A type that TagRules counts as
        // more than one word, with a byte order other than ABCD, also shows that order.
        builder.AddContent(37, t.DataType == TagDataType.String ? $"[{t.Length}]" : "");
        builder.AddContent(38, TagRules.WordCount(t.DataType, 0) > 1 && t.ByteOrder != ByteOrder.ABCD ? $" {t.ByteOrder}" : "");
        builder.CloseElement();
        builder.AddMarkupContent(39, " ");

        builder.OpenElement(40, "td");
        builder.AddAttribute(41, "class", "cell-sub-inline col-scaling");
        builder.AddContent(42, Scaling.Describe(t));
        builder.CloseElement();
        builder.AddMarkupContent(43, " ");

        builder.OpenElement(44, "td");
        if (CanEdit)
        {
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "class", "cell-input");
            builder.AddAttribute(47, "style", "width:5.5rem;");
            builder.AddAttribute(48, "value", row.Unit);
            builder.AddAttribute(49, "aria-label", "Unit of " + t.Name);
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Edit(t, x => x.Unit = e.Value?.ToString() ?? string.Empty)));
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(51, t.Unit);
        }
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");

        builder.OpenElement(53, "td");
        builder.AddAttribute(54, "class", "num");
        if (live is not null)
        {
            // Text supplied by the feed takes priority. Otherwise Bool tags format as a whole
            // number with "0", and other tags use N with the tag's decimals clamped to 0..10.
            // Example: Decimals 2 renders 1234.567 as 1,234.57 under an en-US culture.
            var text = live.Text ?? live.Value.ToString(t.DataType == TagDataType.Bool ? "0" : "N" + Math.Clamp(t.Decimals, 0, 10));
            builder.OpenElement(55, "span");
            // The quality string in lower case picks a CSS class. A quality that is not good also
            // gets a visible flag after the value.
            builder.AddAttribute(56, "class", "live-val q-" + live.Quality.ToLowerInvariant());
            // The tooltip shows the quality and the sample time converted to local time.
            builder.AddAttribute(57, "title", live.Quality + " · " + live.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
            builder.AddContent(58, text);
            if (!live.IsGood)
            {
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "q-flag");
                builder.AddContent(61, live.Quality);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(62, "<span class=\"text-muted\">N/A</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(63, " ");

        builder.OpenElement(64, "td");
        builder.AddContent(65, LogText(t));
        builder.CloseElement();
        builder.AddMarkupContent(66, " ");

        builder.OpenElement(67, "td");
        // A tag with no alarm rules gets an empty cell instead of 0.
        builder.AddContent(68, t.AlarmCount > 0 ? t.AlarmCount.ToString() : "");
        builder.CloseElement();
        builder.AddMarkupContent(69, " ");

        builder.OpenElement(70, "td");
        builder.AddAttribute(71, "class", "col-actions");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(75, "onclick", Click(() => OpenEditor(t)));
        builder.AddAttribute(76, "aria-label", "Edit " + t.Name);
        // Viewers see View; the editor then opens read-only because CanEdit is also passed as
        // ReadOnly.
        builder.AddContent(77, CanEdit ? "Edit" : "View");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder builder)
    {
        if (_page is null) return;
        // Total > PageSize is the same test as PageCount > 1. A single page only shows the tag
        // count.
        if (_page.Total > _page.PageSize)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pagination");
            // Prev is disabled on page 1 and Next on the last page; GoTo clamps the target as
            // well.
            AddButton(builder, 2, "btn btn-ghost btn-sm", Click(() => GoTo(_query.Page - 1)), "‹ Prev", disabled: _query.Page <= 1);
            builder.AddMarkupContent(3, " ");
            builder.OpenElement(4, "span");
            builder.AddContent(5, "Page ");
            builder.AddContent(6, _query.Page);
            builder.AddContent(7, " of ");
            builder.AddContent(8, PageCount);
            builder.AddContent(9, " · ");
            // N0 adds group separators, for example 12,345 tags.
            builder.AddContent(10, _page.Total.ToString("N0"));
            builder.AddContent(11, " tags");
            builder.CloseElement();
            builder.AddMarkupContent(12, " ");
            AddButton(builder, 13, "btn btn-ghost btn-sm", Click(() => GoTo(_query.Page + 1)), "Next ›", disabled: _query.Page >= PageCount);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "grid-footnote");
            builder.AddContent(16, _page.Total.ToString("N0"));
            builder.AddContent(17, " tag(s)");
            builder.CloseElement();
        }
    }

    private void RenderSaveBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "save-bar");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Unsaved changes");
        builder.OpenElement(4, "span");
        builder.OpenElement(5, "strong");
        builder.AddContent(6, _pending.Count);
        builder.CloseElement();
        builder.AddContent(7, " unsaved change(s)");
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        AddButton(builder, 9, "btn btn-ghost btn-sm", Click(Discard), "Discard");
        builder.AddMarkupContent(10, " ");
        // Save changes is disabled while a call is running, so one batch cannot be started twice
        // from this button.
        AddButton(builder, 11, "btn btn-primary btn-sm", Click(SavePending), "Save changes", disabled: _busy);
        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        // Only called while _editing is set, which BuildRenderTree checks first.
        var tag = _editing!;
        var device = DeviceOf(tag.DeviceId);
        builder.OpenComponent<TagEditor>(0);
        builder.AddComponentParameter(1, "Tag", tag);
        // An unknown device falls back to ModbusTcp, Modicon style and a 1000 ms scan rate.
        builder.AddComponentParameter(2, "Protocol", device?.Protocol ?? DeviceProtocol.ModbusTcp);
        builder.AddComponentParameter(3, "Style", device?.AddressStyle ?? AddressStyle.Modicon);
        builder.AddComponentParameter(4, "DeviceName", device?.Name ?? "");
        builder.AddComponentParameter(5, "DeviceScanRateMs", device?.DefaultScanRateMs ?? 1000);
        builder.AddComponentParameter(6, "Groups", GroupsOf(tag.DeviceId));
        // The device list goes to the editor only when the grid is not restricted to one device; a
        // restricted grid passes an empty list.
        builder.AddComponentParameter(7, "Devices", DeviceId is null ? Devices : new List<DeviceSummaryDto>());
        builder.AddComponentParameter(8, "Live", LiveOf(tag.Name));
        builder.AddComponentParameter(9, "ReadOnly", !CanEdit);
        builder.AddComponentParameter(10, "Busy", _busy);
        builder.AddComponentParameter(11, "Error", _editorError);
        builder.AddComponentParameter(12, "OnSave", EventCallback.Factory.Create<TagDto>(this, SaveEditor));
        builder.AddComponentParameter(13, "OnClose", EventCallback.Factory.Create(this, CloseEditor));
        // When the editor reports a different device, that device's folders are loaded into
        // _groups, and the next render passes them as Groups.
        builder.AddComponentParameter(14, "OnDeviceChanged", EventCallback.Factory.Create<int>(this, LoadGroupsAsync));
        builder.CloseComponent();
    }

    private void RenderImportDialog(RenderTreeBuilder builder)
    {
        // ChildContent and Footer are method groups cast to RenderFragment, so each render reads
        // the current import state again.
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Show", _importOpen);
        builder.AddComponentParameter(2, "Title", "Import tags from CSV");
        builder.AddComponentParameter(3, "Width", "760px");
        builder.AddComponentParameter(4, "Static", true);
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, CloseImport));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderImportBody);
        builder.AddComponentParameter(7, "Footer", (RenderFragment)RenderImportFooter);
        builder.CloseComponent();
    }

    private void RenderImportBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "form-hint");
        builder.AddAttribute(2, "style", "margin-top:0;");
        builder.AddMarkupContent(3, "Kepware-style columns: <span class=\"font-mono\">Tag Name, Device, Group, Address, Data Type, " +
            "Byte Order, Client Access, Scan Rate, Scaling, Raw/Scaled Low/High, Gain, Offset, Eng Units, Decimals, Log Mode, " +
            "Description…</span> Existing tags (matched by name) change only in the columns present. Start from ");
        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "href", ApiClient.TagsCsvUrl(DeviceId));
        builder.AddAttribute(6, "download");
        builder.AddContent(7, "an export");
        builder.CloseElement();
        builder.AddMarkupContent(8, ".");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "form-row");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "form-group");
        builder.AddMarkupContent(13, "<label class=\"form-label\" for=\"csv-file\">CSV file</label> ");
        builder.OpenComponent<InputFile>(14);
        builder.AddComponentParameter(15, "id", "csv-file");
        builder.AddComponentParameter(16, "class", "form-control");
        builder.AddComponentParameter(17, "accept", ".csv,text/csv");
        builder.AddComponentParameter(18, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadCsvFile));
        builder.CloseComponent();
        builder.CloseElement();
        // The fallback device select appears only on an unrestricted grid. A restricted grid sends
        // DeviceId as the default device instead.
        if (DeviceId is null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "form-group");
            builder.AddMarkupContent(21, "<label class=\"form-label\" for=\"csv-dev\">Device for rows without a Device column</label> ");
            builder.OpenElement(22, "select");
            builder.AddAttribute(23, "id", "csv-dev");
            builder.AddAttribute(24, "class", "form-control");
            builder.AddAttribute(25, "value", _importDevice?.ToString() ?? "");
            // The empty option fails to parse and becomes null, which means every row must name
            // its own device.
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => _importDevice = int.TryParse(e.Value?.ToString(), out var id) ? id : null));
            AddOption(builder, 27, "", "(require a Device column)");
            foreach (var device in Devices)
                AddOption(builder, 28, device.Id, device.Name);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "form-group");
        builder.AddMarkupContent(31, "<label class=\"form-label\" for=\"csv-text\">…or paste CSV</label> ");
        builder.OpenElement(32, "textarea");
        builder.AddAttribute(33, "id", "csv-text");
        builder.AddAttribute(34, "class", "form-control font-mono");
        builder.AddAttribute(35, "rows", "7");
        builder.AddAttribute(36, "placeholder", CsvPlaceholder);
        builder.AddAttribute(37, "value", _csv);
        // Bound on input, not on change, so Check enables as soon as text is typed.
        builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _csv = v, _csv));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_importResult is not null)
        {
            // Clean means no errors. Applied then tells a finished import apart from a dry-run
            // preview.
            var clean = _importResult.Errors.Count == 0;
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "alert " + (clean ? "alert-success" : "alert-error"));
            if (clean)
            {
                builder.OpenElement(41, "span");
                builder.AddContent(42, _importResult.Applied ? "Imported" : "Ready to import");
                builder.AddContent(43, ": ");
                builder.AddContent(44, _importResult.Created);
                builder.AddContent(45, " new, ");
                builder.AddContent(46, _importResult.Updated);
                builder.AddContent(47, " updated, ");
                builder.AddContent(48, _importResult.Unchanged);
                builder.AddContent(49, " unchanged.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(50, "span");
                builder.AddContent(51, _importResult.Errors.Count);
                builder.AddContent(52, " problem(s). Nothing was imported:");
                builder.CloseElement();
                builder.AddMarkupContent(53, " ");
                builder.OpenElement(54, "ul");
                builder.AddAttribute(55, "class", "plain-list import-errors");
                // At most 50 errors are listed, while the count above gives the full number. An
                // Index of 0 means the error has no line, as with a file read failure.
                foreach (var error in _importResult.Errors.Take(50))
                {
                    builder.OpenElement(56, "li");
                    builder.AddContent(57, error.Index > 0 ? $"Line {error.Index}: " : "");
                    builder.OpenElement(58, "strong");
                    builder.AddContent(59, error.Name);
                    builder.CloseElement();
                    builder.AddContent(60, " ");
                    builder.AddContent(61, error.Message);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Warnings are listed in both the clean and the failed case.
            foreach (var warning in _importResult.Warnings)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "form-hint");
                builder.AddContent(64, warning);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    private void RenderImportFooter(RenderTreeBuilder builder)
    {
        AddButton(builder, 0, "btn btn-ghost", Click(CloseImport), "Close");
        builder.AddMarkupContent(1, " ");
        // Check is a dry run; it needs only non-blank text and no signature.
        AddButton(builder, 2, "btn btn-ghost", Click(() => RunImport(true)), "Check",
            disabled: _busy || string.IsNullOrWhiteSpace(_csv));
        builder.AddMarkupContent(3, " ");
        // Import unlocks only after a Check that found no errors and did not apply. After a real
        // import, Applied stays true and the button stays disabled until Check runs again.
        AddButton(builder, 4, "btn btn-primary", Click(() => RunImport(false)), "Import",
            disabled: _busy || string.IsNullOrWhiteSpace(_csv) || _importResult is null
                || _importResult.Errors.Count > 0 || _importResult.Applied);
    }

    private void RenderBulkDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Show", _bulkOpen);
        // The title counts the current selection, which is the set Apply will change.
        builder.AddComponentParameter(2, "Title", $"Edit {_selected.Count} tag(s)");
        builder.AddComponentParameter(3, "Width", "560px");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => _bulkOpen = false));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderBulkBody);
        builder.AddComponentParameter(6, "Footer", (RenderFragment)RenderBulkFooter);
        builder.CloseComponent();
    }

    private void RenderBulkBody(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p class=\"form-hint\" style=\"margin-top:0;\">Only the fields you tick are changed.</p> ");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "bulk-field");
        // Each field pairs a tick with an input that stays disabled until the tick is set;
        // ApplyBulkEdit writes only ticked fields.
        AddTick(builder, 3, "Logging", _bLog, v => _bLog = v);
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "class", "form-control");
        builder.AddAttribute(7, "disabled", !_bLog);
        builder.AddAttribute(8, "aria-label", "Logging mode");
        builder.AddAttribute(9, "value", _bLogMode.ToString());
        // The typed binder turns the selected option's value back into a LogMode.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder<LogMode>(this, v => _bLogMode = v, _bLogMode));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 11, LogMode.OnChange, "On change");
        AddOption(builder, 12, LogMode.Periodic, "Periodic");
        AddOption(builder, 13, LogMode.Disabled, "Disabled");
        builder.CloseElement();
        builder.CloseElement();

        // The interval input appears only for Periodic logging and the deadband only for OnChange,
        // matching what ApplyBulkEdit writes for each mode.
        if (_bLog && _bLogMode == LogMode.Periodic)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "bulk-field");
            builder.AddMarkupContent(16, "<span>Log every</span>");
            builder.OpenComponent<DurationInput>(17);
            builder.AddComponentParameter(18, "Value", (int?)_bLogInterval);
            // Clearing the interval falls back to 1000 ms instead of storing null.
            builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? v) => _bLogInterval = v ?? 1000));
            builder.AddComponentParameter(20, "AriaLabel", "Log interval");
            builder.CloseComponent();
            builder.CloseElement();
        }
        if (_bLog && _bLogMode == LogMode.OnChange)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "bulk-field");
            builder.AddMarkupContent(23, "<span>Deadband (eng. units)</span>");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "number");
            builder.AddAttribute(26, "step", "any");
            builder.AddAttribute(27, "min", "0");
            builder.AddAttribute(28, "class", "form-control");
            // Formatted and parsed with the invariant culture, the form a number input uses, so a
            // decimal point works under any browser culture.
            builder.AddAttribute(29, "value", BindConverter.FormatValue(_bDeadband, CultureInfo.InvariantCulture));
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => _bDeadband = v, _bDeadband, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "bulk-field");
        AddTick(builder, 33, "Scan rate", _bScan, v => _bScan = v);
        builder.AddMarkupContent(34, " ");
        builder.OpenComponent<DurationInput>(35);
        // AllowEmpty lets the user choose null, which the placeholder calls the device default.
        builder.AddComponentParameter(36, "Value", _bScanRate);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? v) => _bScanRate = v));
        builder.AddComponentParameter(38, "AllowEmpty", true);
        builder.AddComponentParameter(39, "Disabled", !_bScan);
        builder.AddComponentParameter(40, "Placeholder", "device default");
        builder.AddComponentParameter(41, "AriaLabel", "Scan rate");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(42, " ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "bulk-field");
        AddTick(builder, 45, "Unit", _bUnit, v => _bUnit = v);
        builder.AddMarkupContent(46, " ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "class", "form-control");
        builder.AddAttribute(49, "disabled", !_bUnit);
        builder.AddAttribute(50, "aria-label", "Unit");
        builder.AddAttribute(51, "value", _bUnitText);
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _bUnitText = v, _bUnitText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, " ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "bulk-field");
        AddTick(builder, 56, "Decimals", _bDecimals, v => _bDecimals = v);
        builder.AddMarkupContent(57, " ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "type", "number");
        builder.AddAttribute(60, "min", "0");
        builder.AddAttribute(61, "max", "10");
        builder.AddAttribute(62, "class", "form-control");
        builder.AddAttribute(63, "disabled", !_bDecimals);
        builder.AddAttribute(64, "aria-label", "Decimals");
        // The 0..10 range matches the clamp used when showing live values.
        builder.AddAttribute(65, "value", BindConverter.FormatValue(_bDecimalsValue, CultureInfo.InvariantCulture));
        builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _bDecimalsValue = v, _bDecimalsValue, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, " ");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "bulk-field");
        AddTick(builder, 70, "Dashboard tile", _bDash, v => _bDash = v);
        builder.AddMarkupContent(71, " ");
        builder.OpenElement(72, "select");
        builder.AddAttribute(73, "class", "form-control");
        builder.AddAttribute(74, "disabled", !_bDash);
        builder.AddAttribute(75, "aria-label", "Show on dashboard");
        // A bool formats as "true" or "false", which matches the option values below, so the
        // current choice stays selected.
        builder.AddAttribute(76, "value", BindConverter.FormatValue(_bDashValue));
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _bDashValue = v, _bDashValue));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 78, "true", "Show");
        AddOption(builder, 79, "false", "Hide");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBulkFooter(RenderTreeBuilder builder)
    {
        AddButton(builder, 0, "btn btn-ghost", Click(() => _bulkOpen = false), "Cancel");
        builder.AddMarkupContent(1, " ");
        AddButton(builder, 2, "btn btn-primary", Click(ApplyBulkEdit), "Apply",
            disabled: _busy || !_bLog && !_bScan && !_bUnit && !_bDecimals && !_bDash);
    }

    private void RenderMoveDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Show", _moveOpen);
        builder.AddComponentParameter(2, "Title", $"Move {_selected.Count} tag(s)");
        builder.AddComponentParameter(3, "Width", "440px");
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => _moveOpen = false));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderMoveBody);
        builder.AddComponentParameter(6, "Footer", (RenderFragment)RenderMoveFooter);
        builder.CloseComponent();
    }

    private void RenderMoveBody(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<label class=\"form-label\" for=\"move-to\">Folder</label> ");
        builder.OpenElement(1, "select");
        builder.AddAttribute(2, "id", "move-to");
        builder.AddAttribute(3, "class", "form-control");
        builder.AddAttribute(4, "value", BindConverter.FormatValue(_moveTo));
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _moveTo = v, _moveTo));
        builder.SetUpdatesAttributeName("value");
        // The root option has the value 0, which ApplyMove turns into no group.
        AddOption(builder, 6, "0", "(device root)");
        // Lists the folders of the single device behind the selection; OpenMove loads them before
        // the dialog opens.
        foreach (var group in GroupsOf(SelectedDeviceIds.FirstOrDefault()))
            AddOption(builder, 7, group.Id, group.Name);
        builder.CloseElement();
    }

    private void RenderMoveFooter(RenderTreeBuilder builder)
    {
        AddButton(builder, 0, "btn btn-ghost", Click(() => _moveOpen = false), "Cancel");
        builder.AddMarkupContent(1, " ");
        AddButton(builder, 2, "btn btn-primary", Click(ApplyMove), "Move", disabled: _busy);
    }

    // sorting, search, filtering, paging
    // ----------------------------------

    private RenderFragment SortHeader(string label, string key) => builder =>
    {
        // A case-insensitive match against the current sort key marks the active column and sets
        // both aria-sort and the arrow.
        var active = string.Equals(_query.Sort, key, StringComparison.OrdinalIgnoreCase);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "th-sort " + (active ? "active" : ""));
        builder.AddAttribute(3, "onclick", Click(() => SortBy(key)));
        builder.AddAttribute(4, "aria-sort", active ? (_query.Descending ? "descending" : "ascending") : "none");
        builder.AddContent(5, label);
        builder.AddContent(6, " ");
        builder.AddContent(7, active ? (_query.Descending ? "▼" : "▲") : "");
        builder.CloseElement();
    };

    private async Task SortBy(string key)
    {
        // Clicking the active column flips its direction; another column starts ascending.
        // Example: name ascending, click Name for descending, then click Unit for unit ascending.
        if (string.Equals(_query.Sort, key, StringComparison.OrdinalIgnoreCase))
            _query.Descending = !_query.Descending;
        else { _query.Sort = key; _query.Descending = false; }
        // A new order starts on page 1.
        _query.Page = 1;
        await LoadAsync();
    }

    private async Task SearchChanged(ChangeEventArgs e)
    {
        // The text is stored at once so the input keeps its value through re-renders, but the
        // reload is delayed.
        _query.Search = e.Value?.ToString();
        // Cancelling the previous token drops a search that is still waiting. Typing three
        // characters quickly causes one load, not three.
        _searchDebounce?.Cancel();
        var cts = _searchDebounce = new CancellationTokenSource();
        // Task.Delay throws TaskCanceledException when cancelled; returning here drops the
        // outdated search without reloading.
        try { await Task.Delay(300, cts.Token); } catch (TaskCanceledException) { return; }
        _query.Page = 1;
        await LoadAsync();
    }

    private async Task LogFilterChanged(ChangeEventArgs e)
    {
        // Anything that does not parse, including the empty option, clears the logging filter.
        _query.LogMode = Enum.TryParse<LogMode>(e.Value?.ToString(), out var m) ? m : null;
        _query.Page = 1;
        await LoadAsync();
    }

    private async Task EnabledFilterChanged(ChangeEventArgs e)
    {
        // bool.TryParse ignores case and rejects the empty option, which becomes null for both
        // states.
        _query.Enabled = bool.TryParse(e.Value?.ToString(), out var b) ? b : null;
        _query.Page = 1;
        await LoadAsync();
    }

    private async Task GoTo(int page)
    {
        // Clamped to 1..PageCount, so an out-of-range request loads the nearest valid page.
        _query.Page = Math.Clamp(page, 1, PageCount);
        await LoadAsync();
    }

    // selection
    // ---------

    private void Toggle(int id) { if (!_selected.Add(id)) _selected.Remove(id); }

    private void ToggleAll()
    {
        // With no page loaded there is nothing to toggle.
        if (_page is null) return;
        // If every row on the page is checked, all are unchecked; otherwise every row is checked.
        // Only ids of this page are touched.
        if (AllSelected) foreach (var t in _page.Items) _selected.Remove(t.Id);
        else foreach (var t in _page.Items) _selected.Add(t.Id);
    }

    private void Show(string message, bool ok = true) { _message = message; _messageOk = ok; }

    // inline edits and the save bar
    // -----------------------------

    /// <summary>The all-fields editor cannot express enable/disable or a whole column,
    /// so these go through the bulk endpoint. Signed first — it changes what is logged.</summary>
    private async Task BulkSet(Action<TagDto> change, string title)
    {
        // SelectedTags returns clones that include pending drafts, so change mutates copies. A
        // declined signature leaves the grid and the drafts untouched.
        var tags = SelectedTags();
        tags.ForEach(change);
        var (ok, sign) = await _sign.RequestAsync(title, "Configuration change", "Sign & save");
        // A declined or cancelled signature ends the action without a request.
        if (!ok) return;
        await RunBulk(new TagBulkRequest { Update = tags }, sign);
    }

    /// <summary>
    /// Returns the pending draft if there is one, else the loaded tag. The display, the editor and
    /// the bulk actions all read through it, so unsaved edits carry over.
    /// </summary>
    private TagDto Row(TagDto t) => _pending.TryGetValue(t.Id, out var p) ? p : t;

    /// <summary>Copy the row before editing so the grid can be back to untouched without a reload.</summary>
    private void Edit(TagDto t, Action<TagDto> change)
    {
        // The first edit clones the loaded tag; later edits keep changing the same draft, so edits
        // to several cells of one row become one pending update.
        var draft = _pending.TryGetValue(t.Id, out var d) ? d : t.Clone();
        change(draft);
        _pending[t.Id] = draft;
    }

    /// <summary>
    /// Drops every draft; the grid falls back to the loaded rows without a reload.
    /// </summary>
    private void Discard() => _pending.Clear();

    private async Task SavePending()
    {
        var (ok, sign) = await _sign.RequestAsync($"Save {_pending.Count} tag change(s)", "Configuration change", "Sign & save");
        if (!ok) return;
        // Every draft goes out in one request. clearPending makes RunBulk clear drafts only on
        // success, so a failed save keeps them for another try.
        await RunBulk(new TagBulkRequest { Update = [.. _pending.Values] }, sign, clearPending: true);
    }

    // bulk actions
    // ------------

    private async Task RunBulk(TagBulkRequest req, ESign sign, bool clearPending = false)
    {
        // _busy covers only the API call, so the buttons become enabled again before the reload
        // starts.
        _busy = true;
        var response = await Api.BulkTagsAsync(req, sign);
        _busy = false;
        if (response.Success)
        {
            if (clearPending) _pending.Clear();
            Show(response.Message ?? "Saved");
            // The catalog is invalidated before reloading, so anything that reads it fetches the
            // changed tag set.
            Catalog.Invalidate();
            await LoadAsync();
            // OnChanged fires after the reload, so a parent that re-renders sees the new page.
            await OnChanged.InvokeAsync();
        }
        else
        {
            // At most five per-tag errors are appended, joined with " · ". Trim removes the
            // trailing space when there are none. Example: a null message with no data gives just
            // "Save failed".
            var first = response.Data?.Errors.Take(5).Select(e => $"{e.Name}: {e.Message}");
            Show(((response.Message ?? "Save failed") + " " + string.Join(" · ", first ?? Array.Empty<string>())).Trim(), ok: false);
        }
    }

    private List<TagDto> SelectedTags() =>
        _page?.Items.Where(t => _selected.Contains(t.Id)).Select(t => Row(t).Clone()).ToList() ?? [];

    private async Task DeleteSelected()
    {
        // Names come from the visible page, which is where every selected id comes from.
        var names = _page?.Items.Where(t => _selected.Contains(t.Id)).Select(t => t.Name).ToList() ?? [];
        // Nothing selected means nothing to confirm.
        if (names.Count == 0) return;
        // _page is known to be set here because names was not empty. The alarm rules of the
        // selection are summed so the warning can say how many are removed too.
        var alarms = _page!.Items.Where(t => _selected.Contains(t.Id)).Sum(t => t.AlarmCount);
        // Example: eleven selected names show the first eight, then "and 3 more". Deleting more
        // than one tag also requires typing DELETE.
        if (!await _confirm.AskAsync($"Delete {names.Count} tag(s)?",
                $"{string.Join(", ", names.Take(8))}{(names.Count > 8 ? $" and {names.Count - 8} more" : "")} " +
                $"will stop being acquired.{(alarms > 0 ? $" {alarms} alarm rule(s) bound to them are removed too." : "")} " +
                "Logged history is kept. Screens that use these names will show 'tag not found'.",
                "Delete", danger: true, typeToConfirm: names.Count > 1 ? "DELETE" : null)) return;
        // A second, signed step follows the confirmation, also styled as dangerous.
        var (ok, sign) = await _sign.RequestAsync($"Delete {names.Count} tag(s)", "Configuration change", "Sign & save", danger: true);
        if (!ok) return;
        // The ids are copied before the selection is cleared, so the request keeps them while the
        // bulk bar disappears.
        var ids = _selected.ToList();
        _selected.Clear();
        await RunBulk(new TagBulkRequest { Delete = ids }, sign);
    }

    /// <summary>
    /// Every tick is reset but the previous values are kept, so a new bulk edit starts with nothing
    /// applied.
    /// </summary>
    private void OpenBulkEdit() { _bLog = _bScan = _bUnit = _bDecimals = _bDash = false; _bulkOpen = true; }

    /// <summary>One change set applied to every selected tag. Only the ticked fields change,
    /// and string tags are never logged.</summary>
    private async Task ApplyBulkEdit()
    {
        // The dialog closes first, then BulkSet asks for the signature.
        _bulkOpen = false;
        await BulkSet(t =>
        {
            if (_bLog)
            {
                // String tags get Disabled whatever mode is chosen. Interval and deadband are
                // written only for their own mode, and an OnChange deadband is always set to
                // Absolute, matching the dialog's eng. units label.
                t.LogMode = t.DataType == TagDataType.String ? LogMode.Disabled : _bLogMode;
                if (_bLogMode == LogMode.Periodic) t.LogIntervalMs = _bLogInterval;
                if (_bLogMode == LogMode.OnChange) { t.LogDeadband = _bDeadband; t.LogDeadbandMode = DeadbandMode.Absolute; }
            }
            // A null _bScanRate puts the tag back on the device default.
            if (_bScan) t.ScanRateMs = _bScanRate;
            // The unit is trimmed before it is applied.
            if (_bUnit) t.Unit = _bUnitText.Trim();
            if (_bDecimals) t.Decimals = _bDecimalsValue;
            if (_bDash) t.ShowOnDashboard = _bDashValue;
        }, $"Edit {_selected.Count} tag(s)");
    }

    private async Task OpenMove()
    {
        // The Move button only appears when the selection has exactly one device, so this is that
        // device.
        var devId = SelectedDeviceIds.FirstOrDefault();
        // Folders load before the dialog opens so its list is filled, and the target resets to the
        // device root.
        await LoadGroupsAsync(devId);
        _moveTo = 0;
        _moveOpen = true;
    }

    /// <summary>Folder 0 is the device root, sent as no group.</summary>
    private async Task ApplyMove()
    {
        _moveOpen = false;
        // Example: _moveTo 7 sets GroupId 7 on every selected tag; _moveTo 0 sets it to null.
        await BulkSet(t => t.GroupId = _moveTo == 0 ? null : _moveTo, $"Move {_selected.Count} tag(s)");
    }

    // editing one tag
    // ---------------

    private async Task NewTag()
    {
        // The pattern match returns early when no target device is known.
        if (TargetDeviceId is not int deviceId) return;
        var dev = DeviceOf(deviceId);
        // Groups load first so the editor opens with the device's folder list.
        await LoadGroupsAsync(deviceId);
        _editorError = null;
        // Id is left unset, and SaveEditor treats 0 as a create. GroupId takes the grid's group
        // filter, so the new tag lands in the folder being viewed. Protocols with symbolic
        // addresses default to Float64; all others default to Int16.
        _editing = new TagDto
        {
            DeviceId = deviceId,
            GroupId = GroupId,
            DataType = dev is not null && TagRules.UsesSymbolicAddress(dev.Protocol) ? TagDataType.Float64 : TagDataType.Int16,
            LogMode = LogMode.OnChange,
            LogIntervalMs = dev?.DefaultScanRateMs ?? 1000,
            LogMaxIntervalSec = 600,
            Address = NextFreeAddress(),
        };
    }

    /// <summary>One past the highest holding-register address on the page, so new rows start free.</summary>
    private int NextFreeAddress()
    {
        // Only holding registers on the current page count. Example: one at 10 with one word and
        // one at 20 that TagRules counts as 2 words give 22; with none on the page the result is
        // 0.
        var used = _page?.Items.Where(t => t.RegisterType == RegisterType.HoldingRegister).ToList();
        return used is { Count: > 0 }
            ? used.Max(t => t.Address + TagRules.WordCount(t.DataType, t.Length))
            : 0;
    }

    private async Task OpenEditor(TagDto t)
    {
        // Groups load first so the editor has its folder list. Cloning Row(t) carries unsaved
        // inline edits into the editor and leaves the grid unchanged if the editor is closed.
        await LoadGroupsAsync(t.DeviceId);
        _editorError = null;
        _editing = Row(t).Clone();
    }

    /// <summary>
    /// Opens a tag by id, whether or not it is on the current grid page.
    /// </summary>
    public async Task OpenByIdAsync(int id)
    {
        // Fetches from the server because the tag may not be on the loaded page. Nothing opens if
        // the response has no data.
        var response = await Api.GetTagAsync(id);
        if (response.Data is not null) await OpenEditor(response.Data);
    }

    private void CloseEditor() { _editing = null; _editorError = null; }

    private async Task SaveEditor(TagDto t)
    {
        // An Id of 0 marks a new tag; it picks the wording both for the signature title and for
        // the result message.
        var (ok, sign) = await _sign.RequestAsync(t.Id == 0 ? $"Create tag {t.Name}" : $"Save tag {t.Name}",
            "Configuration change", "Sign & save");
        if (!ok) return;
        _busy = true;
        var response = await Api.SaveTagAsync(t, sign);
        _busy = false;

        // On failure the editor stays open with the error and the drafts are left as they are.
        if (!response.Success)
        {
            _editorError = response.Message ?? "Save failed";
            return;
        }
        // The saved tag's inline draft is now stale, so it is dropped; the reload then shows the
        // stored values.
        _pending.Remove(t.Id);
        _editing = null;
        // Any warnings from the save are appended to the success message.
        Show((t.Id == 0 ? "Created" : "Saved") + $" '{t.Name}'." +
            (response.Data?.Warnings.Count > 0 ? " " + string.Join(" ", response.Data.Warnings) : ""));
        Catalog.Invalidate();
        await LoadAsync();
        await OnChanged.InvokeAsync();
    }

    // csv
    // ---

    private async Task LoadCsvFile(InputFileChangeEventArgs e)
    {
        try
        {
            // The read stream is capped at 5 MiB (5,242,880 bytes), and a larger file throws into
            // the catch. Loading a file clears the previous result, so Import needs a fresh Check.
            using var reader = new StreamReader(e.File.OpenReadStream(5 * 1024 * 1024));
            _csv = await reader.ReadToEndAsync();
            _importResult = null;
        }
        catch (Exception ex)
        {
            // A read failure is shown as an import result with no line index, which also keeps
            // Import disabled.
            _importResult = new TagBulkResult { Errors = { new() { Message = "Could not read the file: " + ex.Message } } };
        }
    }

    private async Task RunImport(bool dryRun)
    {
        // Dry runs send no signature; a real import must be signed first.
        ESign? sign = null;
        if (!dryRun)
        {
            var (ok, s) = await _sign.RequestAsync("Import tags", "Configuration change", "Sign & save");
            if (!ok) return;
            sign = s;
        }

        _busy = true;
        // DeviceId, when set, takes priority over the fallback device chosen in the dialog.
        var response = await Api.ImportTagsCsvAsync(new CsvImportRequest
        {
            Csv = _csv,
            DryRun = dryRun,
            DefaultDeviceId = DeviceId ?? _importDevice,
        }, sign);
        _busy = false;

        // A response without data becomes a one-error result, so the panel shows the message and
        // Import stays disabled.
        _importResult = response.Data ?? new TagBulkResult { Errors = { new() { Message = response.Message ?? "Import failed" } } };

        // The view refreshes only after an import that actually applied; a Check changes nothing
        // on the server.
        if (!dryRun && _importResult.Applied)
        {
            Catalog.Invalidate();
            await LoadAsync();
            await OnChanged.InvokeAsync();
        }
    }

    /// <summary>
    /// Closing forgets the text and the result, so the dialog opens empty next time.
    /// </summary>
    private void CloseImport() { _importOpen = false; _importResult = null; _csv = ""; }

    public void Dispose()
    {
        // Unsubscribing stops the shared feed from calling into a disposed component. Cancelling
        // the pending search delay means no reload runs afterwards.
        Live.OnValues -= HandleLive;
        _searchDebounce?.Cancel();
    }
}
