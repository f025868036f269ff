/*
 * Shows a modal where the operator browses an OPC UA server's address space one level at a time
 * and picks variables to import as logger tags. Opening the modal (Show going from false to true)
 * clears the old tree and picks, then fetches the root level through ApiClient.BrowseAsync.
 * Expanding a branch fetches its children once and caches them on its Node. Picks are kept in a
 * dictionary keyed by NodeId and handed to the parent through OnAdd. The static SuggestType and
 * ToTags methods then turn the picked nodes into TagDto records without touching component state.
 */
using System.Linq;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Code-behind for the OPC UA address-space browser. The server does the actual walk
/// (it owns the session and the credentials); this component renders the tree it gets
/// back and lets the operator tick variables and import them as logger tags.
/// </summary>
public class OpcUaBrowser : ComponentBase
{
    [Inject]
    private ApiClient Api { get; set; } = null!;

    /// <summary>The OPC UA device to browse.</summary>
    [Parameter, EditorRequired]
    public DeviceDto Device { get; set; } = new();

    /// <summary>Whether the modal is open.</summary>
    [Parameter]
    public bool Show { get; set; }

    /// <summary>Picked variables, ready to be turned into tags.</summary>
    [Parameter]
    public EventCallback<List<BrowseNodeDto>> OnAdd { get; set; }

    /// <summary>Raised when the modal is closed.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Top-level nodes from the root browse. Each Node carries its own cached children, so this
    /// list is the whole tree that RenderNodes walks.
    /// </summary>
    private List<Node> _root = [];
    /// <summary>
    /// Keyed by NodeId, so the same variable reached through two branches counts as one pick. It
    /// drives the checkbox state, the footer count and whether "Add as tags" is enabled.
    /// </summary>
    private readonly Dictionary<string, BrowseNodeDto> _picked = new();
    private bool _loading;
    private string? _error;      // surfaced inside the modal, not as console noise
    /// <summary>
    /// Latch that records an open has already been handled, so parameter updates while the modal
    /// stays open do not browse again.
    /// </summary>
    private bool _wasShown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Show", Show);
        builder.AddComponentParameter(2, "Title", "Browse OPC UA server");
        builder.AddComponentParameter(3, "Width", "760px");
        builder.AddComponentParameter(4, "Static", true);
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(7, "div");
            body.AddAttribute(8, "class", "browse-path font-mono");
            // The endpoint URL is shown only when the device settings are OpcUaSettings; any other
            // settings type leaves this line empty.
            body.AddContent(9, Device.Settings is OpcUaSettings settings ? settings.EndpointUrl : "");
            body.CloseElement();

            if (_error != null)
            {
                body.OpenElement(10, "div");
                body.AddAttribute(11, "class", "alert alert-error");
                body.AddContent(12, _error);
                body.CloseElement();
            }

            // The skeleton appears only during the first load. Once the root has nodes, a loading
            // branch shows its own "Loading…" row instead.
            if (_loading && _root.Count == 0)
            {
                body.AddMarkupContent(13, "<div class=\"skeleton\" style=\"height:6rem;\"></div>");
            }

            body.OpenElement(14, "div");
            body.AddAttribute(15, "class", "browse-tree");
            body.AddAttribute(16, "role", "tree");
            body.AddAttribute(17, "aria-label", "OPC UA address space");
            body.AddContent(18, RenderNodes(_root, 0));
            body.CloseElement();
        }));
        builder.AddComponentParameter(19, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(20, "span");
            footer.AddAttribute(21, "class", "text-muted");
            footer.AddAttribute(22, "style", "margin-right:auto;");
            footer.AddContent(23, _picked.Count);
            footer.AddContent(24, " variable(s) selected");
            footer.CloseElement();
            footer.AddMarkupContent(25, "\n        ");

            footer.OpenElement(26, "button");
            footer.AddAttribute(27, "type", "button");
            footer.AddAttribute(28, "class", "btn btn-ghost");
            footer.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            footer.AddContent(30, "Cancel");
            footer.CloseElement();
            footer.AddMarkupContent(31, "\n        ");

            footer.OpenElement(32, "button");
            footer.AddAttribute(33, "type", "button");
            footer.AddAttribute(34, "class", "btn btn-primary");
            // Blazor leaves out the disabled attribute when the value is false, so the button is
            // enabled as soon as one variable is picked.
            footer.AddAttribute(35, "disabled", _picked.Count == 0);
            footer.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            footer.AddContent(37, "Add as tags");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Only the transition from hidden to shown loads. Later parameter sets while the modal is
        // open keep the current tree and picks.
        if (Show && !_wasShown)
        {
            _wasShown = true;
            _picked.Clear();
            _root = [];

            // The component instance survives re-opens (it is never destroyed); without
            // this reset the *second* Browse shows the first session's tree and picks,
            // re-importing the same variables.
            _loading = true;
            // ComponentBase renders at this await, so the skeleton is visible during the fetch. On
            // failure _root stays empty and the error recorded by BrowseAsync is shown instead.
            var loaded = await BrowseAsync(null);
            _loading = false;
            if (loaded != null)
            {
                _root = loaded;
            }
        }
        else if (!Show)
        {
            _wasShown = false;
        }
    }

    /// <summary>
    /// Asks the server to browse one level; <c>null</c> means the configured root.
    /// Returns <c>null</c> (and records the error) on failure.
    /// </summary>
    private async Task<List<Node>?> BrowseAsync(string? nodeId)
    {
        var response = await Api.BrowseAsync(new BrowseRequest { Device = Device, NodeId = nodeId });
        if (!response.Success)
        {
            _error = response.Message ?? "Browse failed";
            return null;
        }
        // Clearing on success lets a later successful expand hide the message left by an earlier
        // failed browse.
        _error = null;
        // A null Data is treated as an empty level. Every node starts with Children null, which
        // means its children have not been fetched yet.
        return (response.Data ?? []).Select(n => new Node { Info = n }).ToList();
    }

    /// <summary>Lazily expands a branch the first time it's shown.</summary>
    private async Task ToggleExpand(Node n)
    {
        // Leaves are ignored here, because this method is also wired to the click on a
        // non-variable node's name.
        if (!n.Info.HasChildren)
        {
            return;
        }
        n.Expanded = !n.Expanded;
        // Children are fetched only on the first expand; collapsing and re-expanding reuses them.
        // A failed fetch stores an empty list, so that branch stays empty until the next open
        // rebuilds the tree.
        if (n.Expanded && n.Children == null)
        {
            // The event handler renders at the await, so the "Loading…" row under this node is
            // visible while the fetch runs.
            n.Loading = true;
            n.Children = await BrowseAsync(n.Info.NodeId) ?? [];
            n.Loading = false;
        }
    }

    /// <summary>Builds the tree; <paramref name="depth"/> drives the indentation.</summary>
    private RenderFragment RenderNodes(List<Node> nodes, int depth) => builder =>
    {
        foreach (var node in nodes)
        {
            // Only nodes whose class is "Variable" get a checkbox. Every other class renders as a
            // folder-style label that expands the node when clicked.
            var isVar = node.Info.NodeClass == "Variable";
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "browse-node");
            builder.AddAttribute(40, "role", "treeitem");
            // A null value makes Blazor omit aria-expanded on nodes that have no children.
            builder.AddAttribute(41, "aria-expanded", node.Info.HasChildren ? node.Expanded.ToString().ToLowerInvariant() : null);
            // For example, depth 2 gives "padding-left:2.2rem;". Invariant formatting keeps the
            // '.' decimal separator in any culture.
            builder.AddAttribute(42, "style", FormattableString.Invariant($"padding-left:{depth * 1.1}rem;"));

            if (node.Info.HasChildren)
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "type", "button");
                builder.AddAttribute(45, "class", "tree-toggle");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(node)));
                builder.AddAttribute(47, "aria-label", (node.Expanded ? "Collapse" : "Expand") + " " + node.Info.DisplayName);
                builder.AddContent(48, node.Expanded ? "▾" : "▸");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(49, "<span class=\"tree-toggle-spacer\"></span>");
            }

            if (isVar)
            {
                builder.OpenElement(50, "label");
                builder.AddAttribute(51, "class", "form-check browse-var");
                builder.OpenElement(52, "input");
                builder.AddAttribute(53, "type", "checkbox");
                // The checked state is recomputed from _picked on every render rather than stored
                // on the node.
                builder.AddAttribute(54, "checked", _picked.ContainsKey(node.Info.NodeId));
                builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => TogglePick(node.Info)));
                builder.CloseElement();
                builder.AddMarkupContent(56, " ");
                builder.OpenElement(57, "span");
                builder.AddContent(58, node.Info.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(59, " ");
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", "text-muted");
                builder.AddContent(62, node.Info.DataType);
                builder.AddContent(63, node.Info.Writable ? " · writable" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "browse-obj");
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(node)));
                builder.AddMarkupContent(67, "📁 ");
                builder.AddContent(68, node.Info.DisplayName);
                builder.CloseElement();
            }

            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "browse-id font-mono");
            builder.AddContent(71, node.Info.NodeId);
            builder.CloseElement();
            builder.CloseElement();

            if (node.Loading)
            {
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "text-muted");
                builder.AddAttribute(74, "style", FormattableString.Invariant($"padding-left:{(depth + 1) * 1.1}rem;"));
                builder.AddMarkupContent(75, "Loading…");
                builder.CloseElement();
            }
            // Each expanded level renders as a nested fragment one step deeper. Collapsed children
            // stay cached but are not rendered.
            if (node.Expanded && node.Children != null)
            {
                builder.AddContent(76, RenderNodes(node.Children, depth + 1));
            }
        }
    };

    private void TogglePick(BrowseNodeDto n)
    {
        // Remove returns false when the node was not picked, so a single call both picks and
        // unpicks.
        if (!_picked.Remove(n.NodeId))
        {
            _picked[n.NodeId] = n;
        }
    }

    private async Task Add()
    {
        // The parent receives a new list, so clearing the picks afterwards does not change it. Add
        // itself does not close the modal.
        await OnAdd.InvokeAsync(_picked.Values.ToList());
        _picked.Clear();
    }

    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Suggests a logger type for an OPC UA built-in type name. Anything not listed
    /// falls back to Double.
    /// </summary>
    public static TagDataType SuggestType(string builtIn) => builtIn switch
    {
        "Boolean" => TagDataType.Bool,
        "SByte" or "Int16" => TagDataType.Int16,
        "Byte" or "UInt16" => TagDataType.UInt16,
        "Int32" => TagDataType.Int32,
        "UInt32" => TagDataType.UInt32,
        "Int64" => TagDataType.Int64,
        "UInt64" => TagDataType.UInt64,
        "Float" => TagDataType.Float32,
        "String" or "LocalizedText" or "DateTime" => TagDataType.String,
        _ => TagDataType.Float64,
    };

    /// <summary>
    /// Longest tag name produced; names are also stripped of commas and control
    /// characters before they are truncated.
    /// </summary>
    private const int MaxTagNameLength = 100;

    /// <summary>
    /// Pure conversion of picked nodes into tags. String variables log on change,
    /// everything else logs cyclically at the given scan rate.
    /// </summary>
    public static List<TagDto> ToTags(IEnumerable<BrowseNodeDto> nodes, int deviceId, string prefix, int scanRateMs)
    {
        // Produces one tag per node, in input order. Every tag is read-only, uses scanRateMs as
        // its interval and has a 600 s max interval, whatever its log mode.
        return nodes.Select(n =>
        {
            // Names without a case fall back to Float64; for example "Double" maps to Float64 and
            // "Byte" maps to UInt16.
            var type = SuggestType(n.DataType);
            // For example, prefix "PLC_" with "Flow, Rate" gives "PLC_Flow Rate", and an empty
            // prefix with "_Tank" gives "Tank". Trim runs before TrimStart so that leading spaces
            // cannot shield underscores, and truncation happens only after cleaning.
            var name = new string((prefix + n.DisplayName)
                .Where(c => !char.IsControl(c) && c != ',').ToArray()).Trim().TrimStart('_');
            // String tags get a length of 64; every other type gets a length of 0.
            return new TagDto
            {
                Name = name.Length > MaxTagNameLength ? name[..MaxTagNameLength] : name,
                DeviceId = deviceId,
                NodeId = n.NodeId,
                DataType = type,
                Length = type == TagDataType.String ? 64 : 0,
                LogMode = type == TagDataType.String ? LogMode.OnChange : LogMode.Periodic,
                LogIntervalMs = scanRateMs,
                LogMaxIntervalSec = 600,
                Access = TagAccess.ReadOnly,
            };
        }).ToList();
    }

    /// <summary>One browsed node plus its lazily fetched children (null = not fetched yet).</summary>
    private sealed class Node
    {
        public BrowseNodeDto Info { get; init; } = new();
        public bool Expanded { get; set; }
        public bool Loading { get; set; }
        /// <summary>
        /// Null and empty mean different things here: null triggers a fetch on expand, while an
        /// empty list means the level was fetched, or failed, and is not fetched again.
        /// </summary>
        public List<Node>? Children { get; set; }
    }
}
