using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// The HMI screen designer (Studio → HMI Screens). Admin/Operator.
/// </summary>
public partial class HmiBuilder : ComponentBase, IAsyncDisposable
{
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] HistoricalTrendCache HistTrends { get; set; } = default!;
    [Inject] LiveDataService Live { get; set; } = default!;
    [Inject] TagCatalogService Catalog { get; set; } = default!;
    [Inject] ApiClient Api { get; set; } = default!;

    List<HmiScreenSummary> Screens = new();
    readonly HashSet<HmiWidget> Sel = new();                   // multi-selection
    IReadOnlyList<TagCatalogItem> _catalog = Array.Empty<TagCatalogItem>();
    List<string> _tagNames = new();
    HashSet<string> _tagSet = new(StringComparer.OrdinalIgnoreCase);

    double Zoom = 0.70;       // design-surface zoom (design stays at true size)
    bool _fitPending = true;  // one-shot: fit to the view once the server has measured it
    bool _snap = true, _showGrid = true, _guides = true;
    string _left = "components";   // left tool-panel tab: Components | Layers | Screens
    string _insp = "props";        // right inspector tab: Props | Events | Animations | Layout
    string _screenTab = "props";   // search tab content: Props | Calcs | History
    string _screenTrigger = "open";// selected event section in the screen inspector
    string _dir = "se";            // current resize-handle drag direction

    // Drag bookkeeping: every selected widget's origin at drag start (for dx/dy),
    // plus alignment guides painted while moving.
    Dictionary<HmiWidget, (double X, double Y)> _origPos = new();
    readonly List<double> _guideX = new(), _guideY = new();

    // Undo / redo — whole-screen geometric snapshots, pushed before discrete edits
    // (widget changed/removed) and before a drag/resize (Draggable.Start).
    readonly Stack<string> _undo = new(), _redo = new();

    // Which designer layers/widgets are hidden. Working aid only — cleared on reload.
    readonly HashSet<string> _hiddenIds = new(), _hiddenLayers = new();

    // Left-panel search, filtering the component palette by label, type and category.
    string _palQuery = "", _tagQuery = "";
    readonly HashSet<string> _palCollapsed = new();  // palette categories the user collapsed
    bool PalFiltering => !string.IsNullOrWhiteSpace(_palQuery);
    bool PalMatch(string label, string type, string cat)
    {
        if (!PalFiltering) return true;
        var q = _palQuery.Trim();
        return label.Contains(q, StringComparison.OrdinalIgnoreCase)
            || type.Contains(q, StringComparison.OrdinalIgnoreCase)
            || cat.Contains(q, StringComparison.OrdinalIgnoreCase);
    }
    void TogglePalCat(string cat)
    {
        if (!_palCollapsed.Add(cat)) _palCollapsed.Remove(cat);
    }

    // Live values for the on-canvas previews (clocks etc.), driven by the hub.
    readonly HmiLiveData _live = new();

    // Every saved screen/symbol holds its live designer document (undo history,
    // unsaved edits) in an in-memory cache, so switching between screens in the
    // left panel no longer discards work or re-fetches from the server.
    readonly Dictionary<int, HmiScreen> _docCache = new();
    readonly HashSet<int> _docLoading = new();

    string _findText = "";

    // The palette. A screen design and a symbol design are the same objects on one
    // canvas, so the same catalogue is offered in both.
    readonly (string Type, string Label, string Icon, string Cat)[] WidgetTypes =
    {
        ("value", "Value", "w-value", "Basic"),
        ("label", "Label", "w-label", "Basic"),
        ("text", "Text", "w-text", "Basic"),
        ("statetext", "State text", "w-label", "Basic"),
        ("lamp", "Lamp", "w-lamp", "Basic"),
        ("clock", "Clock", "clock", "Basic"),
        ("shape", "Shape", "w-shape", "Basic"),
        ("image", "Image", "w-image", "Basic"),
        ("analogbar", "Analog indicator", "w-analogbar", "Indicators"),
        ("bar", "Bar graph", "w-bar", "Indicators"),
        ("gauge", "Gauge", "gauge", "Indicators"),
        ("chart", "Trend chart", "w-chart", "Indicators"),
        ("trend", "Sparkline", "trend", "Indicators"),
        ("alarmlist", "Alarm list", "w-alarmlist", "Alarms & navigation"),
        ("alarmbanner", "Alarm banner", "bell", "Alarms & navigation"),
        ("navbutton", "Nav button", "play-screen", "Alarms & navigation"),
        ("embed", "Embed symbol", "w-embed", "Alarms & navigation"),
        ("button", "Button", "w-button", "Control"),
        ("setpoint", "Setpoint", "w-setpoint", "Control"),
        // Equipment symbols — live objects, the standard operator vocabulary.
        ("motor", "Motor", "w-motor", "Equipment"),
        ("pump", "Pump", "w-pump", "Equipment"),
        ("fan", "Fan", "w-fan", "Equipment"),
        ("mixer", "Mixer", "w-mixer", "Equipment"),
        ("compressor", "Compressor", "w-compressor", "Equipment"),
        ("conveyor", "Conveyor", "w-conveyor", "Equipment"),
        // Vessels & equipment interior — fills move with the tag's range.
        ("tank", "Tank", "w-tank", "Vessels"),
        ("vessel", "Vessel", "w-vessel", "Vessels"),
        ("silo", "Silo", "w-silo", "Vessels"),
        ("heatexchanger", "Heat exchanger", "w-heatx", "Vessels"),
        // Valves & F&B equipment.
        ("valve", "Valve", "w-valve", "Valves"),
        ("gatevalve", "Gate valve", "w-gatevalve", "Valves"),
        ("controlvalve", "Control valve", "w-ctrlvalve", "Valves"),
        ("motorvalve", "Motor valve", "w-mov", "Valves"),
        // Pipes — endpoints dragged with the selected pipe (P&ID workflow).
        ("pipe", "Pipe", "w-pipe", "Piping"),
        ("flowpipe", "Flow pipe", "w-flowpipe", "Piping"),
        ("instrument", "Instrument", "w-instrument", "Instruments")
    };

    /// <summary>Appearance == alarm band</summary>
    static bool IsAlarmColor(string? c) => !string.IsNullOrWhiteSpace(c) && AlarmColors.Contains(c.Trim());

    string RetagName = "", RetagFind = "", RetagReplace = "";

    List<Problem> _problems = new();

    void CheckAction(List<Problem> list, HmiWidget w, HmiAction a, HashSet<string> names)
    {
        switch (a.Type)
        {
            case "navigate":
            case "popup":
                if (string.IsNullOrWhiteSpace(a.Target)) { list.Add(new Problem("error", w, $"“{a.Type}” action has no target.")); return; }
                if (!TargetOk(a.Target, names)) { list.Add(new Problem("error", w, $"Action target “{a.Target}” does not exist.")); return; }
                break;
            case "write":
            case "toggle":
                if (string.IsNullOrWhiteSpace(a.Target)) { list.Add(new Problem("error", w, "Write action has no tag.")); break; }
                {
                    var t = _catalog.FirstOrDefault(c => string.Equals(c.Name, a.Target, StringComparison.OrdinalIgnoreCase));
                    if (a.Target.IndexOf('$') < 0 && _catalog.Count > 0 && t is null)
                        list.Add(new Problem("error", w, $"Write action: unknown tag “{a.Target}”."));
                    else if (t is not null && !t.Writable)
                        list.Add(new Problem("warn", w, $"Write action: “{a.Target}” is read-only."));
                    // a Value is an expression, evaluated when the action runs
                    if (a.Type == "write")
                    {
                        var expr = Expr.Validate(a.Value ?? "");
                        if (expr is not null) list.Add(new Problem("error", w, $"Write value: {expr}"));
                    }
                }
                break;
            case "setvar":
                if (string.IsNullOrWhiteSpace(a.Target)) list.Add(new Problem("error", w, "Set-variable action has no name."));
                break;
            case "script":
                if (string.IsNullOrWhiteSpace(a.Script)) list.Add(new Problem("warn", w, "Script action is empty."));
                break;
        }
    }

    // ---- selection ----
    /// <summary>Open a problem straight in the inspector and select its widget.</summary>
    void SelectProblem(HmiWidget? w)
    {
        if (w is null) { Deselect(); _screenTab = "props"; return; }
        Sel.Clear(); Sel.Add(w); Selected = w;
        _hiddenIds.Remove(w.Id);
    }

    /// <summary>Open a found widget on its screen and select it.</summary>
    async Task OpenFind(FindHit hit)
    {
        if (Current?.Id != hit.ScreenId)
        {
            if (_dirtyCache && !await ConfirmDiscard()) return;
            _pendingSelectId = hit.WidgetId;
            await SelectScreen(hit.ScreenId);
        }
        else
        {
            var w = Current.Widgets.FirstOrDefault(w => w.Id == hit.WidgetId);
            if (w is not null) { Sel.Clear(); Sel.Add(w); Selected = w; }
        }
    }
    void ZoomIn()    => Zoom = Math.Min(2.0, Math.Round(Zoom + 0.1, 2));
    void ZoomOut()   => Zoom = Math.Max(0.1, Math.Round(Zoom - 0.1, 2));
    void ZoomReset() => Zoom = 1.0;

    /// <summary>Zoom that shows the whole screen, capped at a practical maximum.</summary>
    async Task FitZoom()
    {
        if (_jsMod is null || Current is null) return;
        try
        {
            var size = await _jsMod.InvokeAsync<double[]>("canvasSize", _rootRef);
            var h = size[0] - 96;          // leave room for chrome + rulers
            var v = size[1] - 116;
            if (h <= 0 || v <= 0) return;
            var fit = Math.Min(h / Math.Max(1, Current.Width), v / Math.Max(1, Current.Height));
            Zoom = Math.Clamp(Math.Floor(fit * 100) / 100, 0.1, Current.Kind == "symbol" ? 2.0 : 1.0);
        }
        catch { }
    }

    string ZoomPct => $"{(int)Math.Round(Zoom * 100)}%";

    // ---------------- undo / redo ----------------

    /// <summary>
    /// Record the current layout for undo. Called before every discrete edit, and
    /// at the <em>start</em> of a drag/resize too. Snapshot() on DragEnd would
    /// compare the screen to itself after the server applied the move.
    /// </summary>
    void Snapshot()
    {
        if (Current is null) return;
        var snap = JsonSerializer.Serialize(Current, Jopt);
        if (_undo.Count > 0 && _undo.Peek() == snap) return;   // unchanged
        _undo.Push(snap);
        if (_undo.Count > 150)                                 // cap history
        {
            var keep = _undo.Reverse().Skip(_undo.Count - 150).ToList();
            _undo.Clear();
            foreach (var s in keep) _undo.Push(s);
        }
        _redo.Clear();                                         // a new edit ends the redo branch
    }

    /// <summary>
    /// Focus on a text/number field begins one undoable “typing session” — one
    /// snapshot for the whole keystroke run, not one per character (which would
    /// step back a letter at a time).
    /// </summary>
    void InspectorFocus() => Snapshot();

    void Undo()
    {
        if (Current is null || _undo.Count == 0) return;
        var cur = JsonSerializer.Serialize(Current, Jopt);
        _redo.Push(cur);
        var prev = _undo.Pop();
        if (prev == cur && _undo.Count > 0) prev = _undo.Pop();   // skip a no-op snapshot
        Restore(prev);
    }

    void Redo()
    {
        if (Current is null || _redo.Count == 0) return;
        _undo.Push(JsonSerializer.Serialize(Current, Jopt));
        Restore(_redo.Pop());
    }

    void Restore(string json)
    {
        var ids = Sel.Select(w => w.Id).ToHashSet();
        Current = JsonSerializer.Deserialize<HmiScreen>(json, Jopt) ?? Current;
        Sel.Clear();
        foreach (var w in Current.Widgets.Where(w => ids.Contains(w.Id))) Sel.Add(w);
        Selected = Sel.FirstOrDefault();       // keep the inspector in step with the canvas
    }

    void ResetHistory() { _undo.Clear(); _redo.Clear(); }

    // ---- dirty (unsaved) tracking ----

    /// <summary>Deep copy of a design document (for the cache and recently-saved baselines).</summary>
    static T Clone<T>(T obj) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj, Jopt), Jopt)!;


    void MarkClean()
    {
        _savedJson = Current is null ? null : JsonSerializer.Serialize(Current, Jopt);
        _lastJson = _savedJson;
        _dirtyCache = false;
    }

    /// <summary>
    /// The screen stays in the browser while you click between parents and children,
    /// so "reset on navigate" does not work — instead diff against a baseline.
    /// </summary>
    bool ComputeDirty()
    {
        if (Current is null) return false;
        // While a drag is in flight the JS interop serializes each step; the screen is
        // serialized only once the drag ends, and the cached flag is served in between.
        if (_mode is not null) return _dirtyCache || _dragMoved;
        _lastJson = JsonSerializer.Serialize(Current, Jopt);
        return _dirtyCache = _savedJson is null || _lastJson != _savedJson;
    }

    async Task Save()
    {
        if (Current is null) return;
        int errors = Problems().Count(p => p.Severity == "error");
        Saving = true; Alert = null;
        try
        {
            var r = await Api.SaveHmiScreenAsync(Current);
            if (r.Success && r.Data is not null)
            {
                // Keep the selection across the replace — otherwise saving would
                // close the widget options you had just opened.
                var keepSel = Sel.Select(w => w.Id).ToHashSet();
                Current = r.Data;
                Current.Params ??= new List<HmiParam>();

                // The saved document becomes the cached working copy for this
                // screen — switching away and back must not lose pending edits.
                _docCache[Current.Id] = Clone(Current);
                Sel.Clear();
                foreach (var w in Current.Widgets.Where(w => keepSel.Contains(w.Id))) Sel.Add(w);
                Selected = Sel.FirstOrDefault();
                MarkClean();
                var list = await Api.GetHmiScreensAsync();
                if (list.Success && list.Data is not null) Screens = list.Data;
                Show($"Saved.{(errors > 0 ? $" {errors} problem{(errors == 1 ? "" : "s")} still to fix (see the status bar)." : "")}", errors == 0);
            }
            else Show(r.Message ?? "Save failed.", false);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Saving = false; }
    }

    async Task DeleteScreen()
    {
        _confirmDelete = false;
        if (Current is null || Current.Id == 0) return;
        try
        {
            var name = Current.Name;
            await Api.DeleteHmiScreenAsync(Current.Id);
            _docCache.Remove(Current.Id);
            Current = null; Deselect(); _savedJson = null; _dirtyCache = false;
            await HandleScreenSelection(null);
            if (Current is null) await NewScreenAsync("screen"); // never leave the designer with nothing open
            Show($"Deleted “{name}”.", true);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
    }

    /// <summary>
    /// Load a clicked history revision into the editor. It arrives as the current
    /// screen but unsaved, so Undo reverts the load like any other edit, and its
    /// embedded id is replaced by the open screen's — the revision must save onto
    /// this document, not create a copy of itself.
    /// </summary>
    void LoadRevision(string json)
    {
        if (Current is null) return;
        try
        {
            var doc = JsonSerializer.Deserialize<HmiScreen>(json, WebOpt);
            if (doc is null) return;
            Snapshot();
            doc.Id = Current.Id;
            doc.Params ??= new List<HmiParam>();
            Current = doc;
            Deselect();
            Show("Older version loaded. Save to make it current (Undo reverts).", true);
        }
        catch (Exception ex) { Show("That version could not be read: " + ex.Message, false); }
    }

    /// <summary>Open the saved screen in the standard runtime page (Save first — it renders saved definitions).</summary>
    void OpenInRuntime()
    {
        if (Current is null || Current.Id == 0) { Show("Save the screen first.", false); return; }
        Nav.NavigateTo(Current.Kind == "screen" ? $"/hmi?screen={Current.Id}" : "/hmi");
    }

    static string Str(ChangeEventArgs e) => e.Value?.ToString() ?? "";


    void FindKey(KeyboardEventArgs e) { if (e.Key == "Enter") _ = Find(); }

    // ---- screen params ----
    void SetParamDefault(HmiParam p, ChangeEventArgs e) { Snapshot(); p.Default = Str(e); }

    void AddScreenParam()
    {
        if (Current is null) return;
        Snapshot();
        Current.Params.Add(new HmiParam { Name = Current.Params.Count == 0 ? "equip" : $"p{Current.Params.Count + 1}" });
    }

    // ---- image assets ----
    void SetImage(HmiWidget w, int? id) { Snapshot(); w.Src = id.HasValue ? $"asset:{id}" : ""; }

    static List<HmiAction> ClickActions(HmiWidget w) =>
        EventList(w.Events, "click", list => w.Events = list);

    // One-shot close for the palette and alignment menus: on desktop the menu
    // hides on pointerleave, but on a tablet there is no hover — without this
    // the menu would sit open over the canvas after every pick.
    void ToggleMenu(string menu) { _menu = _menu == menu ? null : menu; _keepMenu = true; }
    void OnToolbarClick() { if (_keepMenu) _keepMenu = false; else _menu = null; }

    IEnumerable<string> ScreenNames => Screens.Select(s => s.Name);
    string TypeLabel(string type) => WidgetTypes.FirstOrDefault(t => t.Type == type).Label ?? type;
    string IconOf(string type) => WidgetTypes.FirstOrDefault(t => t.Type == type).Icon ?? "w-value";

    static string KindIcon(string kind) => kind switch { "popup" => "popup", "symbol" => "symbol", _ => "screen" };
    static string KindLabel(string kind) => kind switch { "popup" => "Popup", "symbol" => "Symbol", _ => "Screen" };

    /// <summary>What a widget is called in the layer list: its name, else its label/tag/command.</summary>
    static string WidgetName(HmiWidget w)
        => !string.IsNullOrWhiteSpace(w.Name) ? w.Name
         : !string.IsNullOrWhiteSpace(w.Label) ? w.Label
         : !string.IsNullOrWhiteSpace(w.Tag) ? w.Tag
         : !string.IsNullOrWhiteSpace(w.Target) ? w.Target
         : w.Type + " #" + w.Id;

    string SelectionText => Sel.Count switch
    {
        0 => "No selection",
        1 when Selected is not null => $"1 selected · {Num(Selected.X)}, {Num(Selected.Y)} · {Num(Selected.W)}×{Num(Selected.H)}",
        _ => $"{Sel.Count} selected"
    };

    // ---- rendering ----
    string ArtboardStyle => Current is null ? "" :
        $"width:{Current.Width}px;height:{Current.Height}px;" +
        $"{(string.IsNullOrEmpty(Current.Background) ? "" : "background:" + Current.Background + ";")}" +
        GridCss +
        $"transform:scale({Num(Zoom)});--inv-zoom:{Num(1.0 / Zoom)};";

    string GridCss
    {
        get
        {
            if (Current is null || !_showGrid) return "";
            int g = Math.Max(2, Current.GridSize);
            return $"background-image:linear-gradient(rgba(148,163,184,0.08) 1px,transparent 1px),linear-gradient(90deg,rgba(148,163,184,0.08) 1px,transparent 1px);" +
                   $"background-size:{g}px {g}px;";
        }
    }

    static string Num(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    static string Px(double v) => Num(v) + "px";

    // ---- helpers ----
    void Show(string msg, bool ok = true)
    {
        Alert = msg; AlertOk = ok;
        if (!ok) return;                                   // errors stay until dismissed
        Task.Delay(4000).ContinueWith(_ =>                 // confirmations clear themselves
        {
            if (Alert != msg) return Task.CompletedTask;   // something newer has replaced it
            Alert = null;
            return InvokeAsync(StateHasChanged);
        });
    }

    public async ValueTask DisposeAsync()
    {
        Live.OnValues -= OnLiveValues;
        try
        {
            if (_cursorTracker is not null) { await _cursorTracker.InvokeVoidAsync("dispose"); await _cursorTracker.DisposeAsync(); }
            if (_jsMod is not null) await _jsMod.DisposeAsync();
        }
        catch { }
    }
}
