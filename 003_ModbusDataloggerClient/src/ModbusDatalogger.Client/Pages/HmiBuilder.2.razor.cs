/*
 * Implements the editing side of the HMI builder page: startup, opening, creating and duplicating
 * screens, and adding and arranging widgets. On init it loads the tag catalog, subscribes to live
 * values, seeds the preview with current points and alarms, then opens the screen from the query
 * string or starts a blank one. After the first render it imports the JS module, and a pending
 * zoom fit runs once both the module and a screen exist. Editing methods call Snapshot() before
 * they change Current. Selection is kept in Sel, with Selected as the primary widget. Swapping
 * screens while there are unsaved changes goes through ConfirmDiscard.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

public partial class HmiBuilder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Bound from the "screen" query parameter; null when it is absent, and passed as-is to
    /// HandleScreenSelection.
    /// </summary>
    [SupplyParameterFromQuery(Name = "screen")] public int? StartId { get; set; }

    // ── Lifecycle ──
    protected override async Task OnInitializedAsync()
    {
        await LoadTags();
        // Subscribe first, then start, then apply the current Points snapshot, so values arriving
        // after subscription come through the event and earlier ones come from the snapshot.
        Live.OnValues += OnLiveValues;
        Live.EnsureStarted();
        _live.Apply(Live.Points.ToList());
        try
        {
            var alarms = await Api.GetActiveAlarmsAsync();
            // A null Data leaves the alarm set untouched.
            if (alarms.Data != null) _live.SetAlarms(alarms.Data);
        }
        catch { /* preview just won't tint alarms */ }
        await HandleScreenSelection(StartId);
        // If no screen was opened, Current is still null and a blank "screen" document is started.
        if (Current == null) NewScreen("screen");
    }

    private async Task InitJsAsync()
    {
        try
        {
            // If this fails, _jsMod stays null: ConfirmDiscard then treats leaving as allowed, and
            // OnAfterRenderAsync never fits the zoom.
            _jsMod = await JS.InvokeAsync<IJSObjectReference>("import", "./js/hmi-builder.js?v=1.7.0");
            _cursorTracker = await _jsMod.InvokeAsync<IJSObjectReference>("trackCursor", _rootRef);
            await _jsMod.InvokeVoidAsync("enableDrag", _rootRef);
        }
        catch { /* module optional */ }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await InitJsAsync();
        if (_fitPending && _jsMod != null && Current != null)
        {
            // The flag is cleared before the await, so a render triggered during FitZoom cannot
            // start a second fit.
            _fitPending = false;
            await FitZoom();
            StateHasChanged();
        }
    }

    protected override bool ShouldRender()
    {
        // Setting _skipNextRender suppresses exactly one render, then the flag resets itself.
        if (!_skipNextRender) return true;
        _skipNextRender = false;
        return false;
    }

    // Live values arrive in separate bursts. Apply them at once but
    // coalesce the repaint into one render per half second.
    private void OnLiveValues(IReadOnlyList<LiveDataPoint> pts) => InvokeAsync(() =>
    {
        // Values are always stored, even when no repaint follows, so the next render shows the
        // latest data. For example, bursts at 0, 100 and 300 ms queue one render at about 500 ms
        // that shows all three.
        _live.Apply(pts);
        // No repaint is queued while the live preview is off, while one is already pending, or
        // while _mode is set.
        if (!_liveOn || _liveRenderQueued || _mode != null) return;
        _liveRenderQueued = true;
        _ = InvokeAsync(async () =>
        {
            await Task.Delay(500);
            _liveRenderQueued = false;
            StateHasChanged();
        });
    });

    private async Task LoadTags()
    {
        try
        {
            _catalog = await Catalog.GetAsync();
            // Names are sorted for pickers; _tagSet gives case-insensitive lookups. On failure
            // both keep their previous values.
            _tagNames = [.. _catalog.Select(t => t.Name).OrderBy(n => n)];
            _tagSet = _tagNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch { /* tags optional */ }
    }

    private async Task SelectScreen(int id)
    {
        var r = await Api.GetHmiScreenAsync(id);
        // A failed or empty response leaves the current screen and selection unchanged.
        if (!r.Success || r.Data == null) return;
        Current = r.Data;
        Current.Params ??= [];
        // Keeps a Clone of the loaded document in _docCache under its id.
        _docCache[id] = Clone(r.Data);
        Selected = null;
        Sel.Clear();
        ResetHistory();
        MarkClean();
        _fitPending = true;
        _hiddenIds.Clear();
        _hiddenLayers.Clear();
        _screenTrigger = "open";
        // _pendingSelectId is consumed once: it is cleared whether or not a widget with that id
        // exists.
        if (_pendingSelectId != null)
        {
            var w = Current.Widgets.FirstOrDefault(x => x.Id == _pendingSelectId);
            _pendingSelectId = null;
            if (w != null) { Sel.Add(w); Selected = w; }
        }
    }

    // Sidebar picker: guard the current screen's unsaved work before swapping.
    private async Task SwitchTo(int id)
    {
        // Reselecting the open screen is a no-op, so no discard prompt appears.
        if (Current?.Id == id) return;
        if (_dirtyCache && !await ConfirmDiscard()) return;
        await SelectScreen(id);
    }

    private async Task<bool> ConfirmDiscard()
    {
        // With no JS module the discard counts as confirmed, and any JS error also returns true,
        // so a failing prompt never blocks leaving.
        try { return _jsMod == null || await _jsMod.InvokeAsync<bool>("confirmLeave", $"“{Current?.Name}” has unsaved changes. Discard them?"); }
        catch { return true; }
    }

    private async Task OnBeforeNav(LocationChangingContext ctx)
    {
        // Cancels router navigation only when there are unsaved changes and the user declines.
        if (_dirtyCache && !await ConfirmDiscard()) ctx.PreventNavigation();
    }

    /// <summary>
    /// Starts NewScreenAsync without awaiting it.
    /// </summary>
    private void NewScreen(string kind) => _ = NewScreenAsync(kind);

    private async Task NewScreenAsync(string kind)
    {
        if (_dirtyCache && !await ConfirmDiscard()) return;
        // Numbering counts existing screens of the same kind: with two popups saved, the new one
        // is "Popup 3".
        var n = Screens!.Count(s => s.Kind == kind) + 1;
        // Any kind other than "popup" or "symbol" produces a regular "screen".
        Current = kind switch
        {
            "popup" => new HmiScreen { Kind = "popup", Name = $"Popup {n}", Width = 640, Height = 400, Background = "#1C1D20", ShowInNav = false },
            "symbol" => new HmiScreen { Kind = "symbol", Name = $"Symbol {n}", Width = 160, Height = 160, Background = "", ShowInNav = false, GridSize = 5, Params = [new HmiParam { Name = "equip", Default = "P101", Description = "Equipment tag prefix" }] },
            _ => new HmiScreen { Kind = "screen", Name = $"Screen {n}", Background = "#18191B" }
        };
        Selected = null;
        Sel.Clear();
        ResetHistory();
        MarkClean();
        _fitPending = true;
        // A new document has no saved baseline.
        _savedJson = null;
        _left = "components";
        // The caller does not await this method, so the render has to be requested explicitly once
        // the new screen is in place.
        StateHasChanged();
    }

    private void DuplicateRetag()
    {
        if (Current == null) return;
        // Retagging is a text replacement over the whole serialized screen, so it also changes
        // names, labels and any other string containing the find text, not only tag fields. For
        // example, find "P101" with replace "P102" turns "P101.Speed" into "P102.Speed". Both
        // strings are JSON-encoded so that quotes and escaped characters match their serialized
        // form.
        var json = JsonSerializer.Serialize(Current, Jopt);
        if (!string.IsNullOrEmpty(RetagFind))
        {
            var q = JsonEncodedText.Encode(RetagFind).ToString();
            var to = JsonEncodedText.Encode(RetagReplace).ToString();
            json = json.Replace(q, to);
        }
        var d = JsonSerializer.Deserialize<HmiScreen>(json, Jopt)!;
        // Id 0 marks an unsaved document, and the copy never takes over the home flag.
        d.Id = 0;
        d.IsHome = false;
        d.Name = string.IsNullOrWhiteSpace(RetagName) ? "Copy of " + Current.Name : RetagName.Trim();
        NewIds(d.Widgets);
        Current = d;
        Selected = null;
        Sel.Clear();
        ResetHistory();
        _savedJson = null;
        ShowRetag = false;
        Show($"Created “{d.Name}” with retagged widgets. Review, then save.");
    }

    private void DuplicateScreen()
    {
        if (Current == null) return;
        // Same as DuplicateRetag but with no text replacement.
        var d = Clone(Current);
        d.Id = 0;
        d.IsHome = false;
        d.Name = "Copy of " + Current.Name;
        NewIds(d.Widgets);
        Current = d;
        Selected = null;
        Sel.Clear();
        ResetHistory();
        _savedJson = null;
        Show("Duplicated. Save to keep it.");
    }

    // Fresh ids for the whole subtree, remapping group links so cloned
    // groups stay coherent without colliding with current objects.
    private static void NewIds(List<HmiWidget> widgets)
    {
        // The map lives for one call, so widgets that shared a group still share one new group id.
        // For example, A and B in "g1" and C in "g2" get two fresh ids, and an empty GroupId stays
        // empty.
        var map = new Dictionary<string, string>();
        foreach (var w in widgets)
        {
            w.Id = NewId();
            if (!string.IsNullOrEmpty(w.GroupId))
            {
                if (!map.TryGetValue(w.GroupId, out var g)) map[w.GroupId] = g = NewId();
                w.GroupId = g;
            }
        }
    }

    /// <summary>
    /// Eight lowercase hex characters taken from a new GUID.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..8];

    private void ApplyPreset(ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        if (string.IsNullOrEmpty(v) || Current == null) return;
        // Expects "WIDTHxHEIGHT", such as "1920x1080" giving Width 1920 and Height 1080. Any other
        // shape, such as "1920x1080x2", is ignored without a snapshot.
        var parts = v.Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h))
        {
            Snapshot();
            Current.Width = w;
            Current.Height = h;
            _fitPending = true;
        }
    }

    private void ChangeKind(ChangeEventArgs e)
    {
        if (Current == null) return;
        Snapshot();
        Current.Kind = e.Value?.ToString() ?? "screen";
        // Only the "screen" kind can be home or appear in navigation.
        if (Current.Kind != "screen") { Current.IsHome = false; Current.ShowInNav = false; }
    }

    // ── Widgets ──
    private HmiWidget CreateWidget(string type, double? cx = null, double? cy = null)
    {
        // Types not listed get 130×80. Display-only types get an empty tag; the others take the
        // selected widget's non-empty tag, else the alphabetically first catalog name, else "". A
        // navbutton targets the first other screen of kind "screen", and a chart gets the first
        // two tag names as pens.
        var w = new HmiWidget
        {
            Type = type,
            W = type == "navbutton" ? 140 : type == "statetext" ? 130 : type == "gauge" ? 140 : type == "tank" ? 120 : type == "lamp" ? 80 : type == "button" ? 110 : type is "pipe" or "flowpipe" ? 160 : type == "trend" ? 220 : type == "chart" ? 420 : type == "alarmbanner" ? 280 : type == "alarmlist" ? 420 : type == "bar" ? 180 : type == "analogbar" ? 200 : type == "text" ? 140 : type == "clock" ? 150 : type == "image" ? 160 : type == "embed" ? 160 : type is "gatevalve" or "motor" or "mixer" or "fan" or "compressor" or "motorvalve" or "instrument" or "controlvalve" ? 74 : type == "conveyor" ? 160 : type is "silo" or "vessel" ? 96 : type == "heatexchanger" ? 150 : 130,
            H = type == "navbutton" ? 36 : type == "statetext" ? 44 : type == "tank" ? 140 : type == "lamp" ? 90 : type is "pipe" or "flowpipe" ? 24 : type == "gauge" ? 110 : type == "alarmbanner" ? 44 : type == "alarmlist" ? 160 : type == "bar" ? 44 : type == "analogbar" ? 54 : type == "text" ? 40 : type == "clock" ? 60 : type == "trend" ? 120 : type == "chart" ? 220 : type == "image" ? 120 : type == "embed" ? 160 : type is "motor" or "fan" or "compressor" ? 90 : type == "mixer" ? 100 : type is "gatevalve" or "motorvalve" or "controlvalve" ? 90 : type == "conveyor" ? 64 : type is "silo" or "vessel" ? 150 : type == "heatexchanger" ? 90 : type == "instrument" ? 74 : 80,
            Label = type is "label" or "text" ? "Text" : type == "instrument" ? "PT-101" : type == "navbutton" ? "SCREEN" : type == "alarmlist" ? "Alarms" : "",
            Tag = type is "clock" or "chart" or "label" or "embed" or "image" or "shape" or "text" or "navbutton" or "alarmlist" or "alarmbanner" ? "" : Selected?.Tag is { Length: > 0 } st ? st : _tagNames.FirstOrDefault() ?? "",
            Target = type == "navbutton" ? Screens!.Where(s => s.Id != Current?.Id && s.Kind == "screen").Select(s => s.Name).FirstOrDefault() ?? "" : "",
            States = type == "statetext" ? "STOPPED,RUNNING" : "",
            Pens = type == "chart" ? string.Join(", ", _tagNames.Take(2)) : ""
        };
        // cx and cy are the widget's centre; without them the top-left lands at 40,40. For
        // example, W=140 and cx=300 give X=230, and cx=20 would give -50, which is clamped to 0.
        w.X = Math.Max(0, Math.Round((cx ?? 40 + w.W / 2d) - w.W / 2d));
        w.Y = Math.Max(0, Math.Round((cy ?? 40 + w.H / 2d) - w.H / 2d));
        if (_snap && Current != null)
        {
            // The grid size is floored at 1 so Snap never receives zero.
            var g = Math.Max(1, Current.GridSize);
            w.X = Snap(w.X, g);
            w.Y = Snap(w.Y, g);
        }
        // Stacks the new widget above every existing one; the first widget on an empty screen gets
        // Z=1.
        w.Z = ((Current?.Widgets.Count ?? 0) == 0 ? 0 : Current!.Widgets.Max(x => x.Z)) + 1;
        return w;
    }

    private void AddWidget(string type) => Place(CreateWidget(type));

    private void AddSymbol(string name)
    {
        var w = CreateWidget("embed");
        w.Target = name;
        var doc = ResolveDoc(name);
        // A symbol that resolves takes its document's size; otherwise it keeps the default 160×160
        // embed size.
        if (doc != null) { w.W = doc.Width; w.H = doc.Height; }
        Place(w);
    }

    private void Place(HmiWidget w)
    {
        if (Current == null) return;
        Snapshot();
        // The placed widget becomes the sole selection, and the inspector switches to properties.
        Current.Widgets.Add(w);
        Sel.Clear();
        Sel.Add(w);
        Selected = w;
        _insp = "props";
    }

    private void TagClicked(string tag)
    {
        // Display-only widget types ignore tag clicks.
        if (Selected == null || Selected.Type is "text" or "label" or "clock" or "shape" or "embed" or "image" or "navbutton") return;
        Snapshot();
        Selected.Tag = tag;
        Show($"Bound {tag} to {WidgetName(Selected)}.");
    }

    private IEnumerable<TagCatalogItem> FilteredTags()
    {
        // An empty query matches everything. Results are sorted by device and then name, and
        // capped at 400.
        var q = _tagQuery.Trim();
        return _catalog.Where(t => q.Length == 0 || t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || t.Path.Contains(q, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
                       .OrderBy(t => t.DeviceName).ThenBy(t => t.Name).Take(400);
    }

    /// <summary>
    /// Matches case-insensitively against every tag HmiBinder.TagsOf reports for the widget.
    /// </summary>
    private static bool UsesTag(HmiWidget w, string tag) => HmiBinder.TagsOf(w).Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

    private void DeleteWidget()
    {
        if (Current == null || Sel.Count == 0) return;
        Snapshot();
        foreach (var w in Sel.ToList()) Current.Widgets.Remove(w);
        Sel.Clear();
        Selected = null;
    }

    private void SelectFromList(HmiWidget w, MouseEventArgs e)
    {
        // Shift toggles multi-select; plain click replaces it.
        if (e.ShiftKey)
        {
            // Add returns false when the widget is already selected, which turns the click into a
            // removal. The primary then falls back to the last remaining item, or null.
            if (!Sel.Add(w)) Sel.Remove(w);
            Selected = Sel.Contains(w) ? w : Sel.LastOrDefault();
        }
        else { Sel.Clear(); Sel.Add(w); Selected = w; }
    }

    /// <summary>
    /// Add returning false means the item was present, so it is removed instead.
    /// </summary>
    private void ToggleHidden(HmiWidget w) { if (!_hiddenIds.Add(w.Id)) _hiddenIds.Remove(w.Id); }
    private void ToggleLayer(string l) { if (!_hiddenLayers.Add(l)) _hiddenLayers.Remove(l); }

    private void LockLayer(string l)
    {
        if (Current == null) return;
        Snapshot();
        // A null Layer counts as "". If any widget on the layer is unlocked, all of them become
        // locked; only when all are already locked do they unlock.
        var ws = Current.Widgets.Where(w => (w.Layer ?? "") == l).ToList();
        var anyUnlocked = ws.Any(w => !w.Locked);
        foreach (var w in ws) w.Locked = anyUnlocked;
    }

    // Group the selection under one shared id so it selects/moves/copies
    // as a unit. Ungrouping clears the id.
    private void Group()
    {
        // Grouping needs at least two widgets.
        if (Sel.Count < 2) return;
        Snapshot();
        var gid = NewId();
        foreach (var w in Sel) w.GroupId = gid;
        Show($"Grouped {Sel.Count} widgets.");
    }

    private void Ungroup()
    {
        Snapshot();
        // Clears the group on every selected widget, including when the selection is empty.
        foreach (var w in Sel) w.GroupId = "";
    }

    // Space selected widgets evenly between their outermost two.
    private void Distribute(bool horizontal)
    {
        if (Sel.Count < 3) return;
        Snapshot();
        // Locked widgets are left out of the spacing, which is why the count is checked again
        // after filtering.
        var list = Sel.Where(w => !w.Locked).OrderBy(w => horizontal ? w.X : w.Y).ToList();
        if (list.Count < 3) return;
        var first = list[0];
        var last = list[^1];
        var span = horizontal ? (last.X + last.W - first.X) : (last.Y + last.H - first.Y);
        var inner = list.Sum(w => horizontal ? w.W : w.H);
        // The free space is shared equally between neighbours. For example, X=0 W=20, X=50 W=20
        // and X=200 W=40 give span 240, inner 80 and gap 80, so the widgets land at X 0, 100 and
        // 200. Overlapping widgets give a negative gap.
        var gap = (span - inner) / (list.Count - 1);
        var at = horizontal ? first.X : first.Y;
        foreach (var w in list)
        {
            if (horizontal) { w.X = Math.Round(at); at += w.W + gap; }
            else { w.Y = Math.Round(at); at += w.H + gap; }
        }
    }

    // Make the other selected widgets match the primary's size.
    // No position change.
    private void MatchSize(bool width, bool height)
    {
        if (Selected == null || Sel.Count < 2) return;
        Snapshot();
        // Selected is the size source; locked widgets and the primary itself are skipped.
        foreach (var w in Sel.Where(x => !x.Locked && !ReferenceEquals(x, Selected)))
        {
            if (width) w.W = Selected.W;
            if (height) w.H = Selected.H;
        }
    }
}
