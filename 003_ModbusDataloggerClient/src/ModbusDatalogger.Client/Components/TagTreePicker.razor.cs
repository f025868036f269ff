/*
 * Shows a tag catalog as a folder tree that the user can filter and tick, writing each tick
 * straight into the parent's Selected set. OnParametersSet rebuilds a Folder tree from Tags only
 * when a new list instance arrives. It records each tag in the All list of every folder on its
 * path and in the Items list of its deepest folder. ApplySearch turns the query into a set of
 * matching names that Visible consults, and BuildRenderTree with the recursive RenderFolder draws
 * folders and tag rows against a shared row budget. Every selection handler mutates Selected in
 * place and then raises SelectedChanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

// Tags grouped by their folder path, as a collapsible tree with a per-folder
// three-state checkbox.
//
// Rows render in DOM order, one per visible row, no virtualisation; MaxRows
// caps how many tag rows a single render produces.
public class TagTreePicker : ComponentBase
{
    // Total ceiling on rendered tag rows.
    private const int MaxRows = 400;

    /// <summary>
    /// The reference identity of this list, not its contents, decides whether the tree is rebuilt,
    /// so a caller that edits the same list in place gets no new folders.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<TagCatalogItem> Tags { get; set; } = System.Array.Empty<TagCatalogItem>();
    /// <summary>
    /// This component mutates the set rather than replacing it, so the parent learns of changes
    /// only through SelectedChanged. The set's comparer decides how Contains and Remove match
    /// names; the default here ignores case.
    /// </summary>
    [Parameter, EditorRequired] public HashSet<string> Selected { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    [Parameter] public EventCallback SelectedChanged { get; set; }

    /// <summary>
    /// Replaced wholesale on rebuild; its Children are the device-level folders, the only ones the
    /// tree body starts from.
    /// </summary>
    private Folder _root = new();
    /// <summary>
    /// The last Tags instance the tree was built from, compared by reference.
    /// </summary>
    private IReadOnlyList<TagCatalogItem>? _builtFrom;
    /// <summary>
    /// Keys of expanded folders, such as "Boiler/Pumps"; a rebuild does not clear it, so a folder
    /// that was open stays open if the same path reappears.
    /// </summary>
    private readonly HashSet<string> _open = new(System.StringComparer.OrdinalIgnoreCase);
    private string _query = "";
    /// <summary>
    /// Null means no filter; otherwise it holds the names of matching tags, so Visible tests
    /// membership by name.
    /// </summary>
    private HashSet<string>? _matches;
    /// <summary>
    /// Counts tag rows drawn in the current render; _truncated records that the MaxRows cap cut
    /// some rows off.
    /// </summary>
    private int _rows;
    private bool _truncated;

    /// <summary>
    /// Drives the "Select N matching" label and disables that button at zero.
    /// </summary>
    private int VisibleCount => _matches?.Count ?? Tags.Count;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can pair frames between
        // renders; the loops reuse the same numbers on purpose.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tag-tree");

        // Search box, bulk buttons and the selection count.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tag-tree-bar");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "search");
        builder.AddAttribute(6, "class", "form-control form-control-sm");
        builder.AddAttribute(7, "placeholder", "Search " + Tags.Count.ToString("N0") + " tags by name, description or unit");
        builder.AddAttribute(8, "aria-label", "Search tags");
        builder.AddAttribute(9, "value", _query);
        // Fires on every keystroke, so the match set is recomputed for each character typed.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectVisible));
        builder.AddAttribute(16, "disabled", VisibleCount == 0);
        // With a query the label shows the match count, for example "Select 7 matching".
        builder.AddContent(17, string.IsNullOrWhiteSpace(_query) ? "Select all" : $"Select {VisibleCount} matching");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAll));
        builder.AddAttribute(23, "disabled", Selected.Count == 0);
        builder.AddContent(24, "Clear");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "tag-tree-count");
        builder.AddAttribute(28, "aria-live", "polite");
        builder.AddContent(29, Selected.Count.ToString("N0"));
        builder.AddContent(30, " selected");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n\n    ");

        // The tree itself.
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "tag-tree-body");
        builder.AddAttribute(34, "role", "tree");
        builder.AddAttribute(35, "aria-label", "Tags by device and group");
        builder.AddAttribute(36, "aria-multiselectable", "true");
        // Three cases: an empty catalog, a filter with no match, or the tree.
        if (Tags.Count == 0)
        {
            builder.AddMarkupContent(37, "<div class=\"text-muted tag-tree-empty\">No tags.</div>");
        }
        else if (VisibleCount == 0)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "text-muted tag-tree-empty");
            builder.AddMarkupContent(40, "No tag matches “");
            builder.AddContent(41, _query);
            builder.AddMarkupContent(42, "”.");
            builder.CloseElement();
        }
        else
        {
            // Each RenderFolder fragment runs inline into this builder, so _rows and _truncated
            // are already final when the check just below runs.
            foreach (var device in _root.Children.Values) builder.AddContent(43, RenderFolder(device, 0));
            if (_truncated)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "text-muted tag-tree-empty");
                builder.AddContent(46, "Showing the first ");
                builder.AddContent(47, MaxRows);
                builder.AddContent(48, " matches. Refine the search to see the rest.");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Chips for the first dozen selected tags; a click removes one.
        if (Selected.Count > 0)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "tag-tree-selected");
            // Sorted ignoring case so chips keep a stable order; only the first 12 show, with a
            // "+N more" count after them.
            foreach (var name in Selected.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).Take(12))
            {
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "tag-chip selected");
                // Toggle removes the name here, since every chip's name is in Selected.
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(name)));
                builder.AddAttribute(54, "title", "Remove " + name);
                builder.AddContent(55, name);
                builder.AddContent(56, " ");
                builder.AddMarkupContent(57, "<span class=\"remove\">×</span>");
                builder.CloseElement();
            }
            if (Selected.Count > 12)
            {
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "text-muted");
                builder.AddAttribute(60, "style", "font-size:0.78rem;");
                builder.AddContent(61, "+");
                builder.AddContent(62, Selected.Count - 12);
                builder.AddContent(63, " more");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The same list instance as last time means the tree is current. Changes to Selected never
        // need a rebuild, because check state is read during rendering.
        if (ReferenceEquals(_builtFrom, Tags)) return;
        _builtFrom = Tags;
        _root = new Folder();
        foreach (var tag in Tags)
        {
            // Every tag goes into the root's All list before the walk descends.
            var folder = _root;
            folder.All.Add(tag);
            var folderPath = string.IsNullOrWhiteSpace(tag.Path)
                // A catalog that predates Path tells us nothing else, so the
                // device becomes a single folder rather than every tag sitting
                // at the root.
                ? (string.IsNullOrEmpty(tag.DeviceName) ? "Tags" : tag.DeviceName)
                : tag.Path;
            // Trimming and dropping empty entries turn " Boiler//Pumps " into the segments Boiler
            // and Pumps.
            var segments = folderPath.Split('/', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            var path = "";
            foreach (var segment in segments)
            {
                // The key is the path so far: segments Boiler then Pumps give keys "Boiler" then
                // "Boiler/Pumps", so same-named folders under different parents stay apart in
                // _open.
                path = path.Length == 0 ? segment : path + "/" + segment;
                // Children are keyed by segment ignoring case, so "pumps" and "Pumps" under one
                // parent share a folder, named by whichever tag came first.
                if (!folder.Children.TryGetValue(segment, out var child)) folder.Children[segment] = child = new Folder { Name = segment, Key = path };
                folder = child;
                folder.All.Add(tag);
            }
            // The tag is listed as an item only on its deepest folder.
            folder.Items.Add(tag);
        }
        // Walk visits each folder once, so every Items list ends up sorted by name ignoring case;
        // folders themselves are already ordered by their SortedDictionary.
        foreach (var folder in Walk(_root)) folder.Items.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
        // A small catalog renders fully open so the picker is not blank on
        // first paint; a big device stays collapsed.
        if (Tags.Count <= 60) foreach (var folder in Walk(_root)) _open.Add(folder.Key);
        // Re-runs the current query against the new catalog so _matches does not describe the old
        // list.
        ApplySearch();
    }

    /// <summary>
    /// Depth-first pre-order: a folder first, then each child subtree in key order.
    /// </summary>
    private static IEnumerable<Folder> Walk(Folder f)
    {
        yield return f;
        foreach (var child in f.Children.Values)
            foreach (var descendant in Walk(child)) yield return descendant;
    }

    private void OnSearch(ChangeEventArgs e)
    {
        // A null event value becomes an empty query, which removes the filter.
        _query = e.Value?.ToString() ?? "";
        ApplySearch();
    }

    private void ApplySearch()
    {
        // The query is split on spaces, and each word must appear, ignoring case, in at least one
        // of name, description, unit or path. So "pump temp" matches a tag named "Pump_Temp", or a
        // tag named "Temp" under a "Boiler/Pumps" path.
        var words = _query.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        _matches = words.Length == 0
            ? null
            : Tags.Where(t => words.All(w =>
                t.Name.Contains(w, System.StringComparison.OrdinalIgnoreCase) ||
                t.Description.Contains(w, System.StringComparison.OrdinalIgnoreCase) ||
                t.Unit.Contains(w, System.StringComparison.OrdinalIgnoreCase) ||
                t.Path.Contains(w, System.StringComparison.OrdinalIgnoreCase))).Select(t => t.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
    }

    // A tag is shown when there is no filter, or it matches.
    private bool Visible(TagCatalogItem t) => _matches is null || _matches.Contains(t.Name);

    private RenderFragment RenderFolder(Folder f, int depth) => builder =>
    {
        // Counts and check state consider only visible tags, so under a filter the checkbox and
        // the "selected / total" figure reflect just the matches; a folder with no visible tag is
        // skipped entirely.
        var visible = f.All.Where(Visible).ToList();
        if (visible.Count == 0) return;
        // While a filter is active every folder is forced open and its twisty disabled, so
        // collapse state never hides a match.
        var open = _matches is not null || _open.Contains(f.Key);
        var selectedHere = visible.Count(t => Selected.Contains(t.Name));
        // For example, 3 of 5 visible tags selected gives "mixed"; the string serves as both the
        // aria-checked value and a CSS class.
        var state = selectedHere == 0 ? "false" : selectedHere == visible.Count ? "true" : "mixed";
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "tag-tree-row folder");
        // Invariant culture keeps a decimal point in the CSS length; depth 2 gives "2.2rem".
        builder.AddAttribute(66, "style", "padding-left:" + (depth * 1.1).ToString(CultureInfo.InvariantCulture) + "rem");
        builder.AddAttribute(67, "role", "treeitem");
        builder.AddAttribute(68, "aria-expanded", open ? "true" : "false");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "tree-twisty");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOpen(f)));
        builder.AddAttribute(73, "aria-label", (open ? "Collapse" : "Expand") + " " + f.Name);
        builder.AddAttribute(74, "disabled", _matches is not null);
        builder.AddContent(75, open ? "▾" : "▸");
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n            ");
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "type", "button");
        builder.AddAttribute(79, "role", "checkbox");
        builder.AddAttribute(80, "aria-checked", state);
        builder.AddAttribute(81, "class", "tri-check " + state);
        // The visible list and state are captured at render time, so a click acts on exactly the
        // tags the folder showed.
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFolder(visible, state)));
        builder.AddAttribute(83, "aria-label", "Select every tag in " + f.Name);
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n            ");
        builder.OpenElement(85, "span");
        builder.AddAttribute(86, "class", "folder-name");
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOpen(f)));
        builder.AddContent(88, f.Name);
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n            ");
        builder.OpenElement(90, "span");
        builder.AddAttribute(91, "class", "text-muted folder-count");
        builder.AddContent(92, selectedHere);
        builder.AddContent(93, " / ");
        builder.AddContent(94, visible.Count);
        builder.CloseElement();
        builder.CloseElement();
        if (open)
        {
            // Child folders draw before this folder's own tags, and each recursion shares the same
            // row budget.
            foreach (var child in f.Children.Values) builder.AddContent(95, RenderFolder(child, depth + 1));
            foreach (var tag in f.Items.Where(Visible))
            {
                // Only tag rows count toward MaxRows. Once the cap is reached this fragment stops,
                // and any later folder stops at the same check on its first tag, though folder
                // rows themselves still draw.
                if (_rows >= MaxRows) { _truncated = true; return; }
                _rows++;
                builder.OpenElement(96, "label");
                builder.AddAttribute(97, "class", "tag-tree-row tag");
                // Tag rows sit one level deeper than their folder plus 1.3rem; at depth 0 that
                // gives 2.4rem.
                builder.AddAttribute(98, "style", "padding-left:" + (((depth + 1) * 1.1) + 1.3).ToString(CultureInfo.InvariantCulture) + "rem");
                builder.AddAttribute(99, "role", "treeitem");
                builder.OpenElement(100, "input");
                builder.AddAttribute(101, "type", "checkbox");
                builder.AddAttribute(102, "checked", Selected.Contains(tag.Name));
                // Toggle flips membership by name, so the checkbox's own checked value is not
                // read.
                builder.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(tag.Name)));
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n                    ");
                builder.OpenElement(105, "span");
                builder.AddAttribute(106, "class", "tag-name");
                builder.AddContent(107, tag.Name);
                builder.CloseElement();
                // The separator dot prefixes the unit only when a unit is present.
                if (!string.IsNullOrEmpty(tag.Description) || !string.IsNullOrEmpty(tag.Unit))
                {
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "class", "text-muted tag-desc");
                    builder.AddContent(110, tag.Description);
                    builder.AddContent(111, string.IsNullOrEmpty(tag.Unit) ? string.Empty : " · " + tag.Unit);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
    };

    /// <summary>
    /// Returning true keeps every re-render; the reset makes the cap apply per render rather than
    /// accumulate across renders.
    /// </summary>
    protected override bool ShouldRender()
    {
        // The row count restarts for every render.
        _rows = 0;
        _truncated = false;
        return true;
    }

    private void ToggleOpen(Folder f)
    {
        // Remove returns false when the key was absent, and the key is then added, so each call
        // flips the folder open or closed.
        if (!_open.Remove(f.Key)) _open.Add(f.Key);
    }

    private async Task Toggle(string name)
    {
        // The same flip as ToggleOpen, applied to the parent's set before the parent is notified.
        if (!Selected.Remove(name)) Selected.Add(name);
        await SelectedChanged.InvokeAsync();
    }

    // A checked folder unchecks; an unchecked or mixed one selects everything
    // under it, so one click either way ends with a definite state.
    private async Task ToggleFolder(System.Collections.Generic.List<TagCatalogItem> tags, string state)
    {
        // State is the string RenderFolder computed, so only "true" deselects and both "false" and
        // "mixed" select.
        if (state == "true") foreach (var t in tags) Selected.Remove(t.Name);
        else foreach (var t in tags) Selected.Add(t.Name);
        await SelectedChanged.InvokeAsync();
    }

    private async Task SelectVisible()
    {
        // Adds every visible tag, including those past the row cap that were not drawn; with no
        // filter that is the whole catalog.
        foreach (var t in Tags.Where(Visible)) Selected.Add(t.Name);
        await SelectedChanged.InvokeAsync();
    }

    private async Task ClearAll()
    {
        // Empties the parent's set in place rather than assigning a new one.
        Selected.Clear();
        await SelectedChanged.InvokeAsync();
    }

    // A node under a device folder. Items sits on the node that is the tag's
    // own path (usually a leaf); All carries every tag beneath it, used for the
    // folder's check state and for counting.
    private sealed class Folder
    {
        /// <summary>
        /// Name is the single path segment shown in the row; Key is the full slash-joined path
        /// stored in _open.
        /// </summary>
        public string Name = "";
        public string Key = "";
        /// <summary>
        /// Keys are sorted ignoring case, which fixes the order folders render in.
        /// </summary>
        public SortedDictionary<string, Folder> Children = new(System.StringComparer.OrdinalIgnoreCase);
        public System.Collections.Generic.List<TagCatalogItem> Items = new();
        public System.Collections.Generic.List<TagCatalogItem> All = new();
    }
}
