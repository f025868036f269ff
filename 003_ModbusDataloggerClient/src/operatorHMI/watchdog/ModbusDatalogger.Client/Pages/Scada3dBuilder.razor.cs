/*
 * An editor page that keeps a C# scene document in sync with a JavaScript 3D view imported as a
 * module. The script calls back through the JSInvokable methods for selection, gizmo transforms,
 * node picks and model-load results, and the C# side pushes objects, node highlights, live values,
 * qualities and alarms back through `Mod`. Setup happens once after the first render: import the
 * module, load the scenes, subscribe to live data and start a polling timer. Every later render
 * only re-syncs the node panel. Imported models can carry per-node bindings; their stored node
 * references are resolved against a node list fetched from the script and cached per object.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

public partial class Scada3dBuilder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// "model" is special-cased before the lookup, and an unknown type falls back to its raw id as
    /// the label.
    /// </summary>
    private static string TypeLabel(string t) => t == "model" ? "Imported model"
        : TypeLabels.TryGetValue(t, out var l) ? l : t;

    /// <summary>
    /// Types missing from the category table are grouped under "Other".
    /// </summary>
    private static string TypeCategory(string t) => t == "model" ? "Imported models"
        : TypeCats.TryGetValue(t, out var c) ? c : "Other";

    /// <summary>Type icons: `w-` plus the type id, with a few exceptions.</summary>
    private static string IconFor(string type) => type switch
    {
        "blower" => "w-fan",
        "display" => "w-value",
        "model" => "cube",
        _ => "w-" + type,
    };

    /// <summary>
    /// The last id in `Sel` drives the inspector; this is null when nothing is selected or that id
    /// is no longer in the document.
    /// </summary>
    private Obj3d? Primary => Sel.Count == 0 ? null : _doc.Objects.FirstOrDefault(o => o.Id == Sel[^1]);
    /// <summary>
    /// A fresh scope over the shared live-value store is built on every access.
    /// </summary>
    private IExprScope Scope => new HmiScope(_live);

    /// <summary>Names of every scene and screen, for navigation targets.</summary>
    private IEnumerable<string> TargetNames => Scenes.Select(s => s.Name)
        .Concat(_screens.Select(s => s.Name)).Distinct();

    // --- per-node behaviour --------------------------------------------------------------------

    /// <summary>Bound nodes keyed by path. A node can carry several bindings (spin a fan AND swap
    /// colour of its mesh), hence a list per path.</summary>
    private Dictionary<string, List<NodeBinding3d>> BoundMap(Obj3d o)
    {
        // A binding whose reference does not resolve is left out, including every binding while
        // `_nodes` is still null. Two references that resolve to the same node share one list.
        var map = new Dictionary<string, List<NodeBinding3d>>();
        foreach (var b in o.Props.NodeBindings ?? new())
        {
            var n = ResolveNode(b.Node);
            if (n == null) continue;
            if (!map.TryGetValue(n.Path, out var list)) map[n.Path] = list = new();
            list.Add(b);
        }
        return map;
    }

    [JSInvokable]
    public void OnSelection3d(string[] ids)
    {
        // Ids sent by the script that are no longer in the document are dropped, and order is
        // kept, so the last surviving id becomes `Primary`.
        Sel.Clear();
        Sel.AddRange(ids.Where(id => _doc.Objects.Any(o => o.Id == id)));
        StateHasChanged();
    }

    [JSInvokable]
    public void OnSelect3d(string id) => OnSelection3d(string.IsNullOrEmpty(id) ? Array.Empty<string>() : new[] { id });

    [JSInvokable]
    public void OnGizmoStart3d() => Snapshot();

    [JSInvokable]
    public void OnTransforms3d(string json)
    {
        try
        {
            // Entries for unknown ids are skipped. `_dirty` is still set even if no entry matched,
            // and any parse failure discards the whole batch.
            foreach (var t in JsonSerializer.Deserialize<List<Xf>>(json, JsonOpt) ?? new())
            {
                var o = _doc.Objects.FirstOrDefault(v => v.Id == t.Id);
                if (o == null) continue;
                o.X = t.X; o.Y = t.Y; o.Z = t.Z;
                o.RotY = t.RotY;
                o.Sx = t.Sx; o.Sy = t.Sy; o.Sz = t.Sz;
            }
            _dirty = true;
            StateHasChanged();
        }
        catch { /* a malformed transform batch is ignored */ }
    }

    [JSInvokable]
    public void OnTransform3d(string id, double x, double y, double z, double rotY, double sx, double sy, double sz) =>
        OnTransforms3d(JsonSerializer.Serialize(new[] { new Xf(id, x, y, z, rotY, sx, sy, sz) }, JsonOpt));

    [JSInvokable]
    public void OnNodePick3d(string id, string path)
    {
        // A pick counts only when the primary selection is the model that was clicked. The
        // rerender happens only while the nodes tab is open.
        if (Primary is not { Type: "model" } o || o.Id != id || string.IsNullOrEmpty(path)) return;
        _pick = (id, path);
        if (_insp == "nodes") StateHasChanged();
    }

    [JSInvokable]
    public void OnModelLoaded3d(string id, bool ok)
    {
        var o = _doc.Objects.FirstOrDefault(x => x.Id == id);
        if (o == null) return;
        if (!ok)
        {
            // Marking this id as loaded with a null list and an error stops `SyncNodePanelAsync`
            // from retrying a model that failed.
            _nodesFor = id;
            _nodes = null;
            _nodesError = "The model could not be loaded. Check the asset in the Properties tab.";
        }
        else if (_nodesFor != id || _nodesAsset != o.Props.AssetId)
            _nodesFor = null;
        StateHasChanged();
    }

    private string? PickedNode(Obj3d o) => _pick is { } p && p.Item1 == o.Id ? p.Item2 : null;

    private void PickNode(Obj3d o, string path) => _pick = (o.Id, path);

    private async Task SyncNodePanelAsync()
    {
        if (Mod == null) return;
        var o = Primary is { Type: "model" } p && _insp == "nodes" ? p : null;
        // The key joins the object id and the picked path with a newline and is empty when there
        // is nothing to highlight. The script is called only when the key changes, not on every
        // render.
        var key = o != null && PickedNode(o) is { } picked ? o.Id + "\n" + picked : string.Empty;
        if (key != _hlKey)
        {
            _hlKey = key;
            try
            {
                await Mod.InvokeVoidAsync("highlightNode", o?.Id ?? string.Empty,
                    o != null ? PickedNode(o) ?? string.Empty : string.Empty);
            }
            catch { /* highlighting is cosmetic */ }
        }
        // The fetch is skipped when there is no model selected, no asset, a list already cached
        // for this id, or a fetch already running.
        if (o == null || o.Props.AssetId == null || _nodesFor == o.Id || _nodesLoading) return;
        _nodesLoading = true;
        try
        {
            var nodes = await Mod.InvokeAsync<List<ModelNode>>("getModelNodes", o.Id);
            // A null result returns before caching; `finally` still clears the loading flag, so a
            // later render tries again.
            if (nodes == null) return;
            _nodes = nodes;
            _nodesFor = o.Id;
            _nodesAsset = o.Props.AssetId;
            _nodesError = null;
        }
        catch (Exception ex)
        {
            _nodes = null;
            _nodesFor = o.Id;
            _nodesError = "The node list could not be read: " + ex.Message;
        }
        finally
        {
            _nodesLoading = false;
        }
        StateHasChanged();
    }

    private IEnumerable<ModelNode> NodeMatches()
    {
        var q = _nodeQuery.Trim();
        // An empty or blank query matches every node.
        return (_nodes ?? new()).Where(n => q.Length == 0 || n.Path.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With no name, the last path segment is used; a path without '/' gives -1 + 1 = 0, so the
    /// whole path is used.
    /// </summary>
    private static string NodeLabel(ModelNode n) => n.Name.Length > 0 ? n.Name
        : n.Path.Substring(n.Path.LastIndexOf('/') + 1);

    /// <summary>Finds the node a stored reference points to by matching path segments from the end.</summary>
    private ModelNode? ResolveNode(string reference)
    {
        if (_nodes == null || string.IsNullOrWhiteSpace(reference)) return null;
        // Only the reference is normalised with `NodeSeg`, while candidate paths are just
        // lowercased. For example, "Pump 1/Fan.Blade" becomes ["pump_1","fanblade"], which matches
        // the tail of "Root/Pump_1/FanBlade".
        var segs = reference.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NodeSeg).ToArray();
        if (segs.Length == 0) return null;
        ModelNode? best = null;
        foreach (var n in _nodes)
        {
            // Lowercased segments are cached on the node so later lookups skip the split.
            var cand = n.Segs ??= n.Path.ToLowerInvariant().Split('/');
            if (cand.Length < segs.Length) continue;
            var ok = true;
            for (var i = 1; i <= segs.Length && ok; i++)
                ok = cand[^i] == segs[^i];
            if (!ok) continue;
            // An equal-length match returns at once; a longer path ending in the same segments is
            // kept only if no exact match follows.
            if (cand.Length == segs.Length) return n;       // the reference's own node — exact match
            best ??= n;                                      // otherwise the first suffix match
        }
        return best;
    }

    /// <summary>
    /// Whitespace becomes '_', then brackets, dots, colons and slashes are removed. "Motor [A]"
    /// becomes "Motor_[A]", then "Motor_A", then "motor_a".
    /// </summary>
    private static string NodeSeg(string s) =>
        Regex.Replace(Regex.Replace(s.Trim(), @"\s", "_"), @"[\[\]\.:/]", string.Empty).ToLowerInvariant();

    private async Task AddNodeBinding(Obj3d o, string path)
    {
        Snapshot();
        // Node metadata is used when the path is in the loaded list. Otherwise the tag falls back
        // to the object's first tag or empty, and the behaviour is guessed from the raw path.
        var n = _nodes?.FirstOrDefault(x => x.Path == path);
        (o.Props.NodeBindings ??= new()).Add(new NodeBinding3d
        {
            Node = path,
            Tag = n?.Tag ?? o.Tags().FirstOrDefault() ?? string.Empty,
            Behavior = NormBehavior(n?.Behavior) ?? GuessBehavior(n == null ? path : NodeLabel(n)),
            Params = FromExtras(n?.Params),
        });
        // The new binding's node becomes the picked node, so the inspector focuses on it.
        _pick = (o.Id, path);
        await PushUpdate(o);
    }

    private async Task RemoveNodeBinding(Obj3d o, NodeBinding3d b)
    {
        Snapshot();
        o.Props.NodeBindings?.Remove(b);
        // An emptied list is reset to null, matching an object that never had bindings.
        if (o.Props.NodeBindings is { Count: 0 }) o.Props.NodeBindings = null;
        await PushUpdate(o);
    }

    /// <summary>
    /// Creates `Params` on first use so callers can write into it directly.
    /// </summary>
    private static NodeBindingParams P(NodeBinding3d b) => b.Params ??= new();

    /// <summary>
    /// Matching ignores case and surrounding spaces and returns the canonical spelling; anything
    /// else is null, so callers fall back to a guess.
    /// </summary>
    private static string? NormBehavior(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "spin" => "spin", "colorstate" => "colorState",
        "visible" => "visible", "translate" => "translate",
        _ => null,
    };

    /// <summary>Short user-facing names for the behaviours.</summary>
    private static string BehaviorShort(string? s) => NormBehavior(s) switch
    {
        "colorState" => "colour", "visible" => "show",
        "translate" => "move", _ => "spin",
    };

    /// <summary>Pick a behaviour for a node from its name — parts are often named after what
    /// moves (`FAN`, `BLADE`, `DOOR`, `PISTON`); anything else defaults to a colour change.</summary>
    private static string GuessBehavior(string name)
    {
        var w = name.ToLowerInvariant();
        // Matches are substrings and the spin list is checked first, so a name matching both lists
        // spins.
        if (Regex.IsMatch(w, "fan|impeller|rotor|blade|propeller|shaft|wheel|agitator|spindle|drum"))
            return "spin";
        if (Regex.IsMatch(w, "door|gate|piston|stem|slide|lift|ram|cylinder|carriage"))
            return "translate";
        return "colorState";
    }

    private static NodeBindingParams? FromExtras(Dictionary<string, JsonElement>? x)
    {
        // Null or empty extras give no params at all.
        if (x == null || x.Count == 0) return null;
        Dictionary<string, string>? states = null;
        // States are read only from a JSON object; non-string values are dropped.
        if (x.TryGetValue("states", out var s) && s.ValueKind == JsonValueKind.Object)
            states = s.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(p => p.Name, p => p.Value.GetString()!);
        var p = new NodeBindingParams
        {
            Axis = x.S("axis"), Speed = x.D("speed"), Min = x.D("min"), Max = x.D("max"),
            Distance = x.D("distance"), On = x.S("on"), Off = x.S("off"), Ramp = x.S("ramp"),
            Glow = x.B("glow"), Invert = x.B("invert"),
            States = states is { Count: > 0 } ? states : null,
        };
        // When the serialized params come out as "{}", null is stored instead of an empty object.
        return JsonSerializer.Serialize(p, JsonOpt) == "{}" ? null : p;
    }

    /// <summary>
    /// The result looks like "1=red, 2=green", which `ParseStates` reads back.
    /// </summary>
    private static string StatesText(NodeBindingParams? p) => p?.States is { Count: > 0 } d
        ? string.Join(", ", d.Select(kv => kv.Key + "=" + kv.Value)) : string.Empty;

    private static Dictionary<string, string>? ParseStates(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var d = new Dictionary<string, string>();
        // ',' and ';' both separate pairs, and '=' or ':' splits each pair once.
        foreach (var pair in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = pair.Split(new[] { '=', ':' }, 2, StringSplitOptions.TrimEntries);
            // Keys must parse as integers and are rewritten in invariant form, so " 01 = red"
            // stores key "1". Later duplicates overwrite earlier ones, and pairs with empty values
            // are skipped.
            if (kv.Length == 2 && int.TryParse(kv[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var key) && kv[1].Length > 0)
                d[key.ToString(CultureInfo.InvariantCulture)] = kv[1];
        }
        return d.Count > 0 ? d : null;
    }

    protected override async Task OnInitializedAsync()
    {
        // Each load fails on its own, so an unreachable service does not block the rest.
        try
        {
            var tags = await Catalog.GetAsync();
            Tags = tags.Select(t => t.Name).OrderBy(x => x).ToList();
            // Tag lookups through this set ignore case, unlike the sorted list.
            _tagSet = Tags.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch { /* unreachable catalog — text fields still accept typed tags */ }
        try
        {
            var r = await Api.GetHmiScreensAsync();
            _screens = r.Data ?? new();
        }
        catch { /* screen names are optional */ }
        await LoadModels();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs only on the first render; later renders just sync the node panel.
        if (!firstRender) { await SyncNodePanelAsync(); return; }
        Ref = DotNetObjectReference.Create(this);
        Mod = await JS.InvokeAsync<IJSObjectReference>("import", "./js/scada3d.js?v=3.1.0");
        await Mod.InvokeAsync<bool>("init", "scada3d-canvas", "editor", Ref);
        await Mod.InvokeVoidAsync("setGizmoMode", GizmoMode);
        await PushSnap();

        var r = await Api.GetScenes3dAsync();
        if (r.Success && r.Data != null) Scenes = r.Data;
        // The first scene in the list is opened when any exist.
        if (Scenes.Count > 0) await LoadScene(Scenes[0].Id);

        Live.OnValues += OnLive;
        Live.EnsureStarted();
        // The store is seeded with the current points before the first push.
        _live.Apply(Live.Points.ToList());
        // The first push comes after 500 ms, then one every 1500 ms, marshalled through
        // `InvokeAsync` onto the renderer's context.
        _poll = new Timer(async _ => await InvokeAsync(PushLive), null, 500, 1500);
        StateHasChanged();
    }

    /// <summary>
    /// Live events are applied through `InvokeAsync` so the store is only changed on the
    /// component's context.
    /// </summary>
    private void OnLive(IReadOnlyList<LiveDataPoint> pts) => InvokeAsync(() => _live.Apply(pts));

    private async Task PushLive()
    {
        if (Mod == null) return;
        try
        {
            // Values and qualities go out before the alarm request, so a failed alarm fetch does
            // not hold them back.
            await Mod.InvokeVoidAsync("setValues", _live.Values);
            await Mod.InvokeVoidAsync("setQualities", _live.Qualities);
            // The runtime recolours any object whose tag has a live alarm.
            var ar = await Api.GetActiveAlarmsAsync();
            if (ar.Success && ar.Data != null)
                await Mod.InvokeVoidAsync("setAlarms", ar.Data
                    .Where(a => !string.IsNullOrEmpty(a.Tag))
                    .Select(a => new
                    {
                        tag = a.Tag,
                        priority = a.Priority switch { "Critical" => 1, "High" => 2, "Medium" => 3, _ => 4 },
                        state = a.State == "Acked",
                    }).ToArray());
        }
        catch { /* an occasional missed frame is invisible */ }
    }

    private async Task LoadModels()
    {
        try
        {
            var r = await Api.GetAssetsAsync("model");
            _models = r.Data ?? new();
        }
        catch { /* model assets optional — the group just stays empty */ }
    }

    private async Task AddNew(string type)
    {
        Snapshot();
        // The count of that type plus one is used, so a third fan is named "<LABEL> 3".
        var n = _doc.Objects.Count(x => x.Type == type) + 1;
        // New objects fill a grid five columns wide: a count of 7 gives X = 2*2.5-5 = 0 and Z =
        // 1*3.0-2 = 1.
        var o = new Obj3d
        {
            Type = type, Name = $"{TypeLabel(type).ToUpperInvariant()} {n}",
            X = _doc.Objects.Count % 5 * 2.5 - 5, Z = _doc.Objects.Count / 5 * 3.0 - 2,
        };
        await AddObjects(new[] { o });
    }

    private async Task AddModel(int assetId, string name)
    {
        Snapshot();
        var o = new Obj3d
        {
            Type = "model", Name = name.ToUpperInvariant(),
            X = _doc.Objects.Count % 5 * 2.5 - 5, Z = _doc.Objects.Count / 5 * 3.0 - 2,
        };
        o.Props.AssetId = assetId;
        o.Props.AutoScale = true;
        await AddObjects(new[] { o });
    }

    /// <summary>After an upload the library re-reads, so the new asset is already in `_models`
    /// — match by id.</summary>
    private async Task OnModelUploaded(int? id)
    {
        await LoadModels();
        // The model is placed only when an id came back and that id is in the reloaded library.
        if (id is { } i && _models?.FirstOrDefault(m => m.Id == i) is { } m) await AddModel(i, m.Name);
    }

    /// <summary>Adds objects to the document and the 3D view, then selects them.</summary>
    private async Task AddObjects(IEnumerable<Obj3d> objs)
    {
        var list = objs.ToList();
        _doc.Objects.AddRange(list);
        // Before the module loads, objects go only into the document, but the selection is still
        // set.
        if (Mod != null)
        {
            // Each add is awaited in turn, so the script knows every object before it is asked to
            // select them.
            foreach (var o in list) await Mod.InvokeVoidAsync("addObject", o);
            await Mod.InvokeVoidAsync("select", list.Select(o => o.Id).ToArray());
        }
        Sel.Clear(); Sel.AddRange(list.Select(o => o.Id));
        _dirty = true;
    }
}
