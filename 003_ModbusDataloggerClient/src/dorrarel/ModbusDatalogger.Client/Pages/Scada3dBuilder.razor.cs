using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace ModbusDatalogger.Client.Pages;

// 3D model builder: a palette of parametric pieces placed into a 3D scene, each bound to live tags.
public partial class Scada3dBuilder : IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LiveDataService Live { get; set; } = null!;
    [Inject] private TagCatalogService Catalog { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    private List<Scene3dSummary> Scenes = new();
    private Scene3dObjects _doc = new();
    private List<string> Tags = new();
    private System.Collections.Generic.HashSet<string> _tagSet = new(StringComparer.OrdinalIgnoreCase);
    private List<AssetInfo> _models = new();
    private List<HmiScreenSummary> _screens = new();
    private readonly HmiLiveData _live = new();
    private string SceneName = "Plant";
    private readonly List<string> Sel = new();
    private string GizmoMode = "translate";
    private bool _snap = true;
    private double _snapMove = .25, _snapRot = 15;
    private int _arrCount = 3;
    private double _arrDx = 2.5;
    private bool _arrIncrement = true;
    private string _left = "outliner", _insp = "props", _sceneTab = "scene", _sceneTrigger = "open";
    private string _palQuery = "", _outQuery = "";
    private readonly System.Collections.Generic.HashSet<string> _palCollapsed = new();
    private readonly Stack<string> _undo = new(), _redo = new();

    // Restore a stored scene revision. The server wraps the saved json string as {"json":"…"};
    // snapshot the current scene first so the edit is undoable, then it is shown as pending to
    // save — committed like any other change.
    private async Task LoadRevision(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var inner = d.RootElement.TryGetProperty("json", out var p) ? p.GetString() ?? "{}" : json;
            Snapshot();
            _doc = Parse(inner);
            Sel.Clear();
            _dirty = true;
            await ReloadEngine(keepCamera: false);
            Flash("Older version loaded. Save to make it current (Undo reverts).", true);
        }
        catch (Exception ex) { Flash("That version could not be read: " + ex.Message, false); }
    }

    // Ask before throwing away unsaved edits; if the prompt cannot be shown, go ahead.
    private async Task<bool> ConfirmDiscard()
    {
        try { return await JS.InvokeAsync<bool>("confirm", "“" + SceneName + "” has unsaved changes. Discard them?"); }
        catch { return true; }
    }

    // Block leaving the page with unsaved changes unless the user agrees to discard them.
    private async Task OnBeforeNav(LocationChangingContext ctx)
    {
        if (_dirty && !await ConfirmDiscard()) ctx.PreventNavigation();
    }
    private string _nodeQuery = "";
    private string _hlKey = "";

    // Normalise a parsed scene: missing Settings, viewpoints or objects get empty defaults so the
    // builder panels always have something to bind; unreadable json gives an empty scene.
    private static Scene3dObjects Parse(string json)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Scene3dObjects>(json, JsonOpt) ?? new Scene3dObjects();
            s.Settings ??= new Scene3dSettings();
            s.Viewpoints ??= new();
            s.Objects ??= new();
            return s;
        }
        catch { return new Scene3dObjects(); }
    }

    // A small, working factory line so a first-time user has something to look at and poke —
    // every piece is bound to a simulated device the app can provision for them. Replaces the
    // current scene (it is undoable); provisioning the simulator devices brings it to life.
    private async Task LoadDemoScene()
    {
        Snapshot();
        _doc.Objects = new List<Obj3d>
        {
            // ---- Storage & mixing ----
            O("tank", "CAUSTIC 2%", -7.0, -3.5, p => { p.LevelTag = "CausticLevel"; p.Unit = "%"; p.Decimals = 0; }),
            O("tank", "HOT WATER", -4.0, -3.5, p => { p.LevelTag = "HotWaterLevel"; p.Unit = "%"; p.Decimals = 0; }),
            O("tank", "RECOVERED", -1.0, -3.5, p => { p.LevelTag = "RecoveredLevel"; p.Unit = "%"; p.Decimals = 0; }),
            O("mixer", "CIP MIX", 2.8, -3.5, p => { p.RunTag = "SupplyPump"; p.LevelTag = "CausticLevel"; p.Unit = "%"; p.Decimals = 0; }),

            // ---- Wash-up main line + heat ----
            O("pump", "P-201 SUPPLY", -5.5, 0.8, p => { p.RunTag = "SupplyPump"; p.Equip = "P201"; p.Faceplate = "motor"; }),
            O("pipe", "SUPPLY HDR", -2.5, 0.8, p => { p.FlowTag = "SupplyFlow"; p.Length = 3.5; }),
            O("heatx", "HX-201 STEAM", 0.8, 0.8, p => { p.ValueTag = "SupplyTemp"; p.Unit = "degC"; p.Decimals = 1; p.ColorTag = "SupplyTemp"; p.ColorMin = 20; p.ColorMax = 90; p.Ramp = "heat"; }),
            O("ctrlvalve", "CV-201 SUPPLY", 3.6, 0.8, p => p.OpenTag = "SupplyValve"),
            O("pipe", "FILL LINE", 6.0, 0.8, p => { p.FlowTag = "SupplyFlow"; p.Length = 2.5; }),
            O("tank", "FILLER BOWL", 8.6, 0.8, p => { p.LevelTag = "FillerLevel"; p.Unit = "%"; p.Decimals = 0; }),

            // ---- Process plant ----
            O("conveyor", "FILLING LINE", 6.5, 4.2, p => { p.SpeedTag = "SupplyFlow"; p.Max = 24; p.Length = 5; p.Unit = "m3/h"; p.Decimals = 1; }),
            O("pump", "P-202 RETURN", 1.5, 4.2, p => { p.RunTag = "ReturnPump"; p.Equip = "P202"; p.Faceplate = "motor"; }),
            O("butterfly", "BV-209 DRAIN", -1.2, 4.2, p => p.OpenTag = "DrainValve"),
            O("flowmeter", "FT-201", -6.6, 4.2, p => { p.ValueTag = "SupplyFlow"; p.Unit = "m3/h"; p.Decimals = 1; }),
            O("display", "CONDUCTIVITY", -8.8, 4.2, p => { p.ValueTag = "Conductivity"; p.Unit = "mS/cm"; p.Decimals = 1; }),
            O("tempprobe", "TT-201 TEMP", -4.0, 7.5, p => { p.ValueTag = "SupplyTemp"; p.Unit = "°C"; p.Min = 0; p.Max = 100; p.Decimals = 1; }),
            O("vfd", "VFD-P201", -7.0, 7.5, p => { p.RunTag = "SupplyPump"; p.ValueTag = "SupplyFlow"; p.Unit = "Hz"; p.Decimals = 0; }),
            O("boiler", "BLR-01 STEAM", 4.0, 7.5, p => { p.RunTag = "SupplyPump"; p.LevelTag = "HotWaterLevel"; p.TempTag = "SupplyTemp"; p.Unit = "°C"; p.Decimals = 0; }),
            O("coolingtower", "CT-01", 7.5, 7.5, p => { p.RunTag = "ReturnPump"; p.TempTag = "SupplyTemp"; }),

            // ---- Status ----
            O("stacklight", "LINE STATUS", 4.3, 3.2, p => p.WatchAlarms = true),
            O("beacon", "ALARM STROBE", 11.0, 3.2, p => p.WatchAlarms = true)
        };
        _doc.Viewpoints = new List<Viewpoint3d>
        {
            new() { Name = "Overview", Pos = new double[] { 4, 16, 22 }, Target = new double[] { 1, 1, 2 } },
            new() { Name = "Storage", Pos = new double[] { -4, 6, 4 }, Target = new[] { -4, 1.5, -3.5 } },
            new() { Name = "Utilities", Pos = new double[] { 6, 6, 15 }, Target = new[] { 6, 1.5, 7.5 } }
        };
        Sel.Clear();
        _dirty = true;
        if (string.IsNullOrWhiteSpace(SceneName) || SceneName == "Plant") SceneName = "CIP Demo Plant";
        await ReloadEngine(keepCamera: true);
        Flash("Demo plant loaded. Provision the CIP simulator device to animate it, then save.", true);
    }

    // Compact builder for the demo layout above: position, name, and a configure callback for
    // the tag/equipment props.
    private static Obj3d O(string type, string name, double x, double z, Action<Obj3dProps> cfg)
    {
        var o = new Obj3d { Type = type, Name = name, X = x, Z = z };
        cfg(o.Props);
        return o;
    }
    private void ToggleMenu(string menu) { _menu = _menu == menu ? null : menu; _keepMenu = true; }

    // A click on the toolbar closes any open menu, except the click that just opened one
    // (ToggleMenu sets _keepMenu to let it through).
    private void OnToolbarClick()
    {
        if (_keepMenu) { _keepMenu = false; return; }
        _menu = null;
    }

    // Process Builder style objects palette: free-text match across label/equipment type/category,
    // and per-category collapse.
    private bool PalFiltering => !string.IsNullOrWhiteSpace(_palQuery);
    private bool PalMatch(string label, string type, string cat) =>
        !PalFiltering || label.Contains(_palQuery.Trim(), StringComparison.OrdinalIgnoreCase)
            || type.Contains(_palQuery.Trim(), StringComparison.OrdinalIgnoreCase)
            || cat.Contains(_palQuery.Trim(), StringComparison.OrdinalIgnoreCase);
    private void TogglePalCat(string cat) { if (!_palCollapsed.Add(cat)) _palCollapsed.Remove(cat); }

    // Which property groups apply to an object, by its type.
    private static bool Show(Obj3d o, string aspect) => aspect switch
    {
        "level" => o.Type is "tank" or "silo" or "htank" or "mixer" or "reactor" or "scrubber" or "boiler",
        "run" => o.Type is "pump" or "motor" or "mixer" or "blower" or "boiler" or "compressor" or "centrifuge" or "turbine" or "reactor" or "furnace" or "chiller" or "coolingtower" or "generator",
        "open" => o.Type is "valve" or "ctrlvalve" or "checkvalve" or "butterfly" or "damper",
        "flow" => o.Type is "pipe" or "tee" or "reducer" or "separator" or "checkvalve" or "scrubber",
        "speed" => o.Type is "conveyor" or "blower" or "turbine" or "centrifuge",
        "value" => o.Type is "display" or "leveltx" or "heatx" or "model" or "stacklight" or "pressgauge" or "transformer" or "vfd" or "generator" or "tempprobe" or "flowmeter" or "beacon",
        "pressure" => o.Type is "compressor" or "reactor",
        "temp" => o.Type is "reactor" or "boiler" or "furnace" or "chiller" or "coolingtower",
        "minmax" => o.Type is "tank" or "silo" or "htank" or "mixer" or "heatx" or "model" or "conveyor" or "scrubber" or "display" or "reactor" or "leveltx" or "furnace" or "chiller" or "boiler" or "compressor" or "pressgauge" or "tempprobe" or "flowmeter" or "generator" or "transformer" or "vfd",
        "length" => o.Type is "pipe" or "conveyor" or "tee" or "reducer",
        "liquid" => o.Type is "tank" or "mixer" or "reactor" or "scrubber" or "boiler",
        "customtext" => o.Type is "display",
        "particles" => o.Type is "coolingtower" or "boiler",
        _ => false,
    };

    // Status text for the current gizmo mode and its snap.
    private string ModeText => GizmoMode switch
    {
        "rotate" => $"Rotate · {_snapRot}° snap",
        "scale" => "Scale · 0.05 snap",
        _ => _snap ? $"Move · {_snapMove} m snap" : "Move · free",
    };
    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    private static string? Str(ChangeEventArgs e) { var s = e.Value?.ToString()?.Trim(); return string.IsNullOrEmpty(s) ? null : s; }
    private static double? Num(ChangeEventArgs e) => double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
    private void Flash(string msg, bool ok = false) { Alert = msg; AlertOk = ok; StateHasChanged(); _ = Task.Delay(3500).ContinueWith(_ => { if (Alert == msg) Alert = null; return InvokeAsync(StateHasChanged); }); }
    public async ValueTask DisposeAsync()
    {
        Live.OnValues -= OnLive;
        _poll?.Dispose();
        if (Mod is not null) { try { await Mod.InvokeVoidAsync("dispose"); await Mod.DisposeAsync(); } catch { } }
        Ref?.Dispose();
    }
}
