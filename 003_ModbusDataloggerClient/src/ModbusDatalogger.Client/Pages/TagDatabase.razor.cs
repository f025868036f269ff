/*
 * Serves the authorized "/tags" page. On the left it shows a tree of devices and their folders,
 * and on the right a TagTable filtered by the current selection; editors can also create, rename
 * and delete folders. OnInitializedAsync reads the user's roles, loads the devices and applies the
 * "?device" query, and OnAfterRenderAsync opens the "?edit" tag once the table component exists. A
 * device's folders are fetched only when it is expanded and are then cached per device. Refresh
 * runs whenever the table reports a change and reloads the devices plus the folders of every
 * expanded device. Each folder change must pass the signature gate, and a delete must first pass a
 * confirmation; the change then reloads that device's folders and invalidates the tag catalog.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

[Authorize]
[Layout(typeof(EngineeringLayout))]
[Route("/tags")]
public class TagDatabase : ComponentBase
{
    /// <summary>
    /// Used here only for Invalidate after a folder save or delete.
    /// </summary>
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole by LoadDevicesAsync, and left empty when the response carries no data.
    /// </summary>
    private List<DeviceSummaryDto> _devices = [];
    /// <summary>
    /// Caches one flat folder list per device id, with nesting expressed by ParentId. Collapsing a
    /// device keeps its entry, which is refreshed only on re-expand, Refresh or a folder change.
    /// </summary>
    private readonly Dictionary<int, List<TagGroupDto>> _groups = new();
    /// <summary>
    /// Device ids currently expanded in the tree; Refresh reloads the folders of exactly these
    /// devices.
    /// </summary>
    private readonly HashSet<int> _expanded = new();
    /// <summary>
    /// Taken from the same response as the device list.
    /// </summary>
    private LicenseUsageDto? _usage;

    // Selection
    private int? _deviceId;
    /// <summary>
    /// Null means either the device itself is selected or nothing is. Select always sets this
    /// together with _selectedGroup.
    /// </summary>
    private int? _groupId;
    private TagGroupDto? _selectedGroup;

    /// <summary>
    /// Both stay false when no authentication state cascades in, which leaves the page read-only.
    /// </summary>
    private bool _canEdit, _isAdmin;
    /// <summary>
    /// Drawn as an alert above the table, and _messageOk chooses the success or error style. Select
    /// clears the message.
    /// </summary>
    private string? _message; private bool _messageOk;

    // Folder edit
    private TagGroupDto? _folderEdit;
    /// <summary>
    /// Bound to the modal input on every keystroke and trimmed only when saved; a blank or
    /// whitespace-only value disables Save.
    /// </summary>
    private string _folderName = "";
    /// <summary>
    /// Filled by the reference capture during rendering, so it is null until TagTable has rendered
    /// once.
    /// </summary>
    private TagTable _table = default!;
    /// <summary>
    /// Both dialogs are captured by reference and driven through their async Ask/Request methods.
    /// </summary>
    private ConfirmDialog _confirm = default!;
    private SignGate _sign = default!;

    // ---- Deep link: ?device=<id> opens that device, ?edit=<tagId> opens that tag.
    [CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthState { get; set; }
    /// <summary>
    /// Read only in OnInitializedAsync, and ignored when no loaded device has this id.
    /// </summary>
    [SupplyParameterFromQuery(Name = "device")] public int? DeviceQuery { get; set; }
    /// <summary>
    /// Opened once, after the first render in which the table reference exists.
    /// </summary>
    [SupplyParameterFromQuery(Name = "edit")] public int? EditQuery { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames across renders.
    /// The recursive folder fragment reuses its own numbers for every level.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tag database | WELVOTIA Engineering")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<div class=\"page-intro\"><p class=\"text-muted\">Tag names are unique project-wide. HMI screens, alarms, reports, OEE and MQTT all refer to tags by name.</p></div>\n\n");

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "tagdb-layout");

        __builder.OpenElement(7, "aside");
        __builder.AddAttribute(8, "class", "tag-tree glass-card");
        __builder.AddAttribute(9, "aria-label", "Devices and folders");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "tree-header");
        __builder.AddMarkupContent(12, "<span>Devices</span>");
        // "+ Folder" needs a device to put the folder in; when a folder is also selected,
        // NewFolder makes the new folder its child.
        if (_canEdit && _deviceId.HasValue)
        {
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "type", "button");
            __builder.AddAttribute(15, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewFolder));
            __builder.AddAttribute(17, "title", "New folder in the selected device/folder");
            __builder.AddContent(18, "+ Folder");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n");

        __builder.OpenElement(20, "ul");
        __builder.AddAttribute(21, "class", "tree");
        __builder.AddAttribute(22, "role", "tree");
        __builder.OpenElement(23, "li");
        __builder.AddAttribute(24, "role", "treeitem");
        __builder.AddAttribute(25, "aria-selected", !_deviceId.HasValue);
        __builder.OpenElement(26, "button");
        __builder.AddAttribute(27, "type", "button");
        __builder.AddAttribute(28, "class", "tree-label " + (!_deviceId.HasValue ? "selected" : ""));
        // Clearing both ids makes TagTable list every device's tags and show the device column.
        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(null, null)));
        __builder.AddContent(30, "All tags");
        __builder.CloseElement();
        __builder.CloseElement();
        foreach (var dev in _devices)
        {
            var expanded = _expanded.Contains(dev.Id);
            // A device row is highlighted only while no folder is chosen, so picking a folder
            // moves the highlight onto that folder.
            var selected = _deviceId == dev.Id && !_groupId.HasValue;
            __builder.OpenElement(31, "li");
            __builder.AddAttribute(32, "role", "treeitem");
            // bool.ToString gives "True"/"False", so it is lowercased to the "true"/"false" ARIA
            // expects.
            __builder.AddAttribute(33, "aria-expanded", expanded.ToString().ToLowerInvariant());
            __builder.AddAttribute(34, "aria-selected", selected);
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "tree-row");
            __builder.OpenElement(37, "button");
            __builder.AddAttribute(38, "type", "button");
            __builder.AddAttribute(39, "class", "tree-toggle");
            // Expanding fetches that device's folders; collapsing makes no request.
            __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDevice(dev.Id)));
            __builder.AddAttribute(41, "aria-label", (expanded ? "Collapse" : "Expand") + " " + dev.Name);
            __builder.AddContent(42, expanded ? "▾" : "▸");
            __builder.CloseElement();
            __builder.AddMarkupContent(43, "\n");
            __builder.OpenElement(44, "button");
            __builder.AddAttribute(45, "type", "button");
            __builder.AddAttribute(46, "class", "tree-label " + (selected ? "selected" : ""));
            __builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(dev.Id, null)));
            __builder.OpenElement(48, "span");
            // The dot's CSS class is "state-" plus the lowercased enum member name.
            __builder.AddAttribute(49, "class", "tree-dot state-" + dev.State.ToString().ToLowerInvariant());
            __builder.AddAttribute(50, "aria-hidden", "true");
            __builder.CloseElement();
            __builder.AddContent(51, dev.Name);
            __builder.AddMarkupContent(52, "\n");
            __builder.OpenElement(53, "span");
            __builder.AddAttribute(54, "class", "tree-count");
            __builder.AddContent(55, dev.TagCount);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            if (expanded)
            {
                __builder.OpenElement(56, "ul");
                __builder.AddAttribute(57, "role", "group");
                // A null parent with depth 1 renders the root folders; deeper levels come from
                // recursion.
                __builder.AddContent(58, RenderGroups(dev.Id, null, 1));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The hint is drawn after the empty list, so the tree header still shows.
        if (_devices.Count == 0)
        {
            __builder.AddMarkupContent(59, "<p class=\"text-muted\" style=\"padding:0.75rem;\">No devices. <a href=\"/devices\">Add one</a>.</p>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\n\n");

        __builder.OpenElement(61, "section");
        __builder.AddAttribute(62, "class", "tag-main");
        // The rename/delete bar needs both a selected folder and edit rights.
        if (_selectedGroup is not null && _canEdit)
        {
            __builder.OpenElement(63, "div");
            __builder.AddAttribute(64, "class", "folder-bar");
            __builder.OpenElement(65, "span");
            __builder.AddMarkupContent(66, "📁 ");
            __builder.OpenElement(67, "strong");
            __builder.AddContent(68, _selectedGroup.Name);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\n");
            __builder.OpenElement(70, "button");
            __builder.AddAttribute(71, "type", "button");
            __builder.AddAttribute(72, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameFolder));
            __builder.AddContent(74, "Rename");
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\n");
            __builder.OpenElement(76, "button");
            __builder.AddAttribute(77, "type", "button");
            __builder.AddAttribute(78, "class", "btn btn-ghost btn-sm");
            __builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteFolder));
            __builder.AddContent(80, "Delete folder");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (_message is not null)
        {
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "alert " + (_messageOk ? "alert-success" : "alert-error"));
            __builder.AddContent(83, _message);
            __builder.CloseElement();
        }
        __builder.OpenComponent<TagTable>(84);
        __builder.AddComponentParameter(85, "DeviceId", _deviceId);
        __builder.AddComponentParameter(86, "GroupId", _groupId);
        __builder.AddComponentParameter(87, "ShowDevice", !_deviceId.HasValue);
        __builder.AddComponentParameter(88, "ShowFolderInTree", true);
        __builder.AddComponentParameter(89, "Devices", _devices);
        __builder.AddComponentParameter(90, "CanEdit", _canEdit);
        __builder.AddComponentParameter(91, "IsAdmin", _isAdmin);
        // Any change reported by the table triggers Refresh, so the tree's tag counts update.
        __builder.AddComponentParameter(92, "OnChanged", EventCallback.Factory.Create(this, Refresh));
        __builder.AddComponentReferenceCapture(93, value => _table = (TagTable)value);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(94, "\n\n");

        __builder.OpenComponent<Modal>(95);
        // The modal is open exactly while _folderEdit is non-null. An Id above zero marks a
        // rename; a null draft compares as not greater than zero and gets "New folder".
        __builder.AddComponentParameter(96, "Show", _folderEdit is not null);
        __builder.AddComponentParameter(97, "Title", _folderEdit?.Id > 0 ? "Rename folder" : "New folder");
        __builder.AddComponentParameter(98, "Width", "420px");
        __builder.AddComponentParameter(99, "OnClose", EventCallback.Factory.Create(this, () => _folderEdit = null));
        __builder.AddAttribute(100, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(101, "<label class=\"form-label\" for=\"folder-name\">Folder name</label>\n");
            body.OpenElement(102, "input");
            body.AddAttribute(103, "id", "folder-name");
            body.AddAttribute(104, "class", "form-control");
            body.AddAttribute(105, "maxlength", "100");
            body.AddAttribute(106, "value", BindConverter.FormatValue(_folderName));
            // Updates on input rather than change, so the Save button's disabled state follows
            // typing.
            body.AddAttribute(107, "oninput", EventCallback.Factory.CreateBinder(this, value => _folderName = value, _folderName));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            // The hint is shown only for a draft with a parent. GroupName returns null when that
            // device's folders are not cached, leaving the quotes empty.
            if (_folderEdit?.ParentId is not null)
            {
                body.OpenElement(108, "div");
                body.AddAttribute(109, "class", "form-hint");
                body.AddMarkupContent(110, "Inside “");
                body.AddContent(111, GroupName(_folderEdit.DeviceId, _folderEdit.ParentId));
                body.AddMarkupContent(112, "”.");
                body.CloseElement();
            }
        }));
        __builder.AddAttribute(113, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(114, "button");
            footer.AddAttribute(115, "type", "button");
            footer.AddAttribute(116, "class", "btn btn-ghost");
            footer.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _folderEdit = null));
            footer.AddContent(118, "Cancel");
            footer.CloseElement();
            footer.AddMarkupContent(119, "\n");
            footer.OpenElement(120, "button");
            footer.AddAttribute(121, "type", "button");
            footer.AddAttribute(122, "class", "btn btn-primary");
            footer.AddAttribute(123, "disabled", string.IsNullOrWhiteSpace(_folderName));
            footer.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveFolder));
            footer.AddContent(125, "Save");
            footer.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(126, "\n\n");

        __builder.OpenComponent<ConfirmDialog>(127);
        __builder.AddComponentReferenceCapture(128, value => _confirm = (ConfirmDialog)value);
        __builder.CloseComponent();
        __builder.AddMarkupContent(129, "\n");
        __builder.OpenComponent<SignGate>(130);
        __builder.AddComponentReferenceCapture(131, value => _sign = (SignGate)value);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Roles are resolved before loading so that the first render already knows whether editing
    /// controls apply.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (AuthState is not null)
        {
            var st = await AuthState;
            _isAdmin = st.User.IsInRole("Admin");
            // Admin implies edit rights; Operator grants editing without admin status.
            _canEdit = _isAdmin || st.User.IsInRole("Operator");
        }
        await LoadDevicesAsync();

        if (DeviceQuery is int dq && _devices.Any(x => x.Id == dq))
        {
            _deviceId = dq;                       // show only this device's tags
            // On a fresh page _expanded is empty, so this always expands the device and loads its
            // folders.
            await ToggleDevice(dq);               // and expand it in the tree
        }
    }

    private bool _openedDeepLink;
    /// <summary>
    /// Runs after every render. The flag makes the edit deep link fire once, and the null check
    /// waits until the reference capture has set _table.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_openedDeepLink && EditQuery is int et && _table is not null)
        {
            _openedDeepLink = true;
            await _table.OpenByIdAsync(et);
            // OnAfterRenderAsync does not re-render by itself, so a render is requested to show
            // the result.
            StateHasChanged();
        }
    }

    private async Task LoadDevicesAsync()
    {
        var r = await Api.GetDevicesAsync();
        // A failed or empty response leaves an empty list and a null usage.
        _devices = r.Data?.Devices ?? [];
        _usage = r.Data?.Usage;
    }

    private async Task Refresh()
    {
        await LoadDevicesAsync();
        // The set is copied first so a toggle during one of the awaits cannot change the
        // collection being enumerated.
        foreach (var d in _expanded.ToList()) await LoadGroupsAsync(d);
    }

    private async Task LoadGroupsAsync(int deviceId)
    {
        var r = await Api.GetTagGroupsAsync(deviceId);
        // A response without data replaces the cache with an empty list, so that device shows no
        // folders.
        _groups[deviceId] = r.Data ?? [];
    }

    private async Task ToggleDevice(int id)
    {
        // Remove returning true means the device was expanded and is now collapsed. Otherwise the
        // device is added and its folders fetched; the cached list is kept either way.
        if (!_expanded.Remove(id)) { _expanded.Add(id); await LoadGroupsAsync(id); }
    }

    /// <summary>
    /// Choosing any node also clears the status message.
    /// </summary>
    private void Select(int? deviceId, TagGroupDto? group)
    {
        _deviceId = deviceId;
        _groupId = group?.Id;
        _selectedGroup = group;
        _message = null;
    }

    /// <summary>
    /// Returns null when the device has no cached list or no folder has that id, which includes a
    /// null groupId.
    /// </summary>
    private string? GroupName(int deviceId, int? groupId) =>
        _groups.TryGetValue(deviceId, out var list) ? list.FirstOrDefault(x => x.Id == groupId)?.Name : null;

    // ---------------- Group tree (folders) ----------------

    private RenderFragment RenderGroups(int deviceId, int? parentId, int depth) => __builder =>
    {
        // Draws nothing until the device's folders are loaded.
        if (!_groups.TryGetValue(deviceId, out var list)) return;
        // Children sort by SortOrder, with Name breaking ties. Each folder's descendants are
        // emitted straight after its own item as sibling items, not in a nested list.
        foreach (var grp in list.Where(x => x.ParentId == parentId).OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
        {
            var selected = _groupId == grp.Id;
            __builder.OpenElement(132, "li");
            __builder.AddAttribute(133, "role", "treeitem");
            __builder.AddAttribute(134, "aria-selected", selected);
            __builder.OpenElement(135, "button");
            __builder.AddAttribute(136, "type", "button");
            __builder.AddAttribute(137, "class", "tree-label " + (selected ? "selected" : ""));
            // The indent is depth × 0.9 + 1.2 rem, so depth 1 gives 2.1rem and depth 2 gives 3rem.
            // Invariant culture keeps "." as the decimal mark, where a comma would break the CSS.
            __builder.AddAttribute(138, "style", "padding-left:" + (depth * 0.9 + 1.2).ToString(CultureInfo.InvariantCulture) + "rem;");
            __builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(deviceId, grp)));
            __builder.AddMarkupContent(140, "📁 ");
            __builder.AddContent(141, grp.Name);
            __builder.AddContent(142, " ");
            __builder.OpenElement(143, "span");
            __builder.AddAttribute(144, "class", "tree-count");
            __builder.AddContent(145, grp.TagCount);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Recursion goes one level deeper for this folder's children, which increases their
            // indent.
            __builder.AddContent(146, RenderGroups(deviceId, grp.Id, depth + 1));
        }
    };

    // ---------------- Folders: create / rename / delete ----------------

    private void NewFolder()
    {
        // A folder cannot be created without a selected device.
        if (_deviceId is not int d) return;
        // The draft keeps the default Id, so the Id > 0 checks treat it as new. It goes under the
        // selected folder, or at device root when none is selected.
        _folderEdit = new TagGroupDto { DeviceId = d, ParentId = _groupId };
        _folderName = "";
    }

    private void RenameFolder()
    {
        if (_selectedGroup is null) return;
        // Works on a copy so the tree and the folder bar keep the old name until the save
        // succeeds. The name is assigned from _folderName at save time.
        _folderEdit = new TagGroupDto { Id = _selectedGroup.Id, DeviceId = _selectedGroup.DeviceId, ParentId = _selectedGroup.ParentId, SortOrder = _selectedGroup.SortOrder };
        _folderName = _selectedGroup.Name;
    }

    private async Task SaveFolder()
    {
        // Reached only from the modal's Save button, which exists only while a draft is open.
        var f = _folderEdit!;
        f.Name = _folderName.Trim();
        // Cancelling the signature returns with the modal still open and nothing sent.
        var signed = await _sign.RequestAsync(f.Id > 0 ? $"Rename folder {f.Name}" : $"Create folder {f.Name}", "Configuration change", "Sign & save");
        if (!signed.Signed) return;
        var r = await Api.SaveTagGroupAsync(f, signed.Esign);
        // On failure the error is stored and the modal stays open, so the user can correct the
        // name and retry.
        if (!r.Success) { _message = r.Message; _messageOk = false; return; }
        _folderEdit = null;
        // The device is expanded, a no-op if already expanded, so the saved folder is visible once
        // its folders reload.
        _expanded.Add(f.DeviceId);
        await LoadGroupsAsync(f.DeviceId);
        // A renamed folder that is still selected is replaced by the server's returned copy, so
        // the folder bar shows the new name.
        if (f.Id > 0 && _selectedGroup?.Id == f.Id) _selectedGroup = r.Data;
        Catalog.Invalidate();
    }

    private async Task DeleteFolder()
    {
        // Reached only from the folder bar, which renders only when a folder is selected.
        var g = _selectedGroup!;
        // Confirmation comes before signing; declining either step sends no request.
        if (!await _confirm.AskAsync($"Delete folder {g.Name}?", "Its tags and sub-folders move up one level; nothing else is deleted.", "Delete folder", danger: true)) return;
        var signed = await _sign.RequestAsync($"Delete folder {g.Name}", "Configuration change", "Sign & save", danger: true);
        if (!signed.Signed) return;
        var r = await Api.DeleteTagGroupAsync(g.Id, signed.Esign);
        // The response's message and outcome are stored whether or not the delete succeeded.
        _message = r.Message; _messageOk = r.Success;
        // The folder list is reloaded and the selection moved even if the delete failed.
        await LoadGroupsAsync(g.DeviceId);
        // Selection moves to the owning device because the deleted folder may no longer exist.
        // Select also clears _message.
        Select(g.DeviceId, null);
        // The catalog is invalidated after every delete request, whatever its outcome.
        Catalog.Invalidate();
    }
}
