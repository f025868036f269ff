/*
 * Pointer and keyboard handlers for a canvas editor that move, resize, marquee-select, restack,
 * align, copy and lock the widgets of the current screen. A pointer-down handler (StartDrag,
 * StartResize or CanvasPointerDown) sets _mode and records the start point and original geometry.
 * OnPointerMove divides the client-pixel offset by Zoom and applies it to the widgets, and EndDrag
 * finishes any marquee and clears _mode and the guides. Sel holds the multi-selection, while
 * Selected is the primary widget that several commands act on alone. Changing commands call
 * Snapshot before editing so that each command or gesture adds one history entry. Copy, duplicate
 * and paste pass widgets through the JSON string in _clip.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Drag/resize canvas editor.
/// </summary>
public partial class HmiBuilder : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Selects the widget, or its whole group, and begins a move unless the clicked widget is
    /// locked.
    /// </summary>
    private void StartDrag(PointerEventArgs e, HmiWidget w)
    {
        _ = _canvasRef.FocusAsync();  // keys go to Blazor (canvas keeps browser focus)
        _menu = null;

        // Resolve the group (drag moves as a unit; Alt forces single-select).
        var list = e.AltKey || string.IsNullOrEmpty(w.GroupId) || Current == null
            ? new List<HmiWidget> { w }
            : Current.Widgets.Where(x => x.GroupId == w.GroupId).ToList();

        if (e.ShiftKey)  // add/remove group whole
        {
            // Whether to add or remove depends only on the clicked widget, so a partly selected
            // group is toggled as a whole.
            bool add = !Sel.Contains(w);
            foreach (var m in list) { if (add) Sel.Add(m); else Sel.Remove(m); }
            // Shift-click only edits the selection; clearing _mode means no drag starts.
            Selected = Sel.Contains(w) ? w : Sel.LastOrDefault(); _mode = null; return;
        }
        // Pressing on an already-selected widget keeps the multi-selection, so all selected
        // widgets move together.
        if (!Sel.Contains(w))
        {
            Sel.Clear();
            foreach (var m in list) Sel.Add(m);
        }
        Selected = w;
        // A locked widget still becomes Selected but starts no gesture.
        if (w.Locked) { _mode = null; return; }
        _mode = "drag";
        _dragMoved = false;
        _startX = e.ClientX; _startY = e.ClientY;
        // Offsets are applied to these original positions on every move rather than added step by
        // step, so snapping does not drift; ApplyGuides treats these keys as the moving set.
        _origPos = Sel.Where(x => !x.Locked)
            .ToDictionary(x => x, x => (X: x.X, Y: x.Y));
    }

    /// <summary>
    /// dir holds any of the letters n, s, e and w; only Selected is resized, from the geometry
    /// captured here.
    /// </summary>
    private void StartResize(PointerEventArgs e, HmiWidget w, string dir)
    {
        Selected = w;
        if (w.Locked) return;
        _mode = "resize";
        _dir = dir;
        _dragMoved = false;
        _startX = e.ClientX; _startY = e.ClientY;
        _origX = w.X; _origY = w.Y; _origW = w.W; _origH = w.H;
    }

    private async Task CanvasPointerDown(PointerEventArgs e)
    {
        _menu = null;
        _ = _canvasRef.FocusAsync();   // let Blazor receive keyboard nudges
        // A non-primary button, or a missing JS module or screen, just clears the selection.
        if (e.Button != 0 || _jsMod == null || Current == null) { Deselect(); return; }
        double[] pt;
        try
        {
            // The JS module converts the client point to artboard coordinates; if the call fails
            // the selection is cleared.
            pt = await _jsMod.InvokeAsync<double[]>("artboardPoint", _rootRef, e.ClientX, e.ClientY);
        }
        catch { Deselect(); return; }
        _marqueeAdd = e.ShiftKey;
        // Without Shift the marquee replaces the selection; with Shift it adds to it.
        if (!e.ShiftKey) Deselect();
        _mode = "marquee";
        _startX = e.ClientX; _startY = e.ClientY;
        // The marquee starts as a zero-size rectangle at the pressed point.
        _marquee = (pt[0], pt[1], pt[0], pt[1]);
    }

    private void Deselect() { Selected = null; Sel.Clear(); }

    private void OnPointerMove(PointerEventArgs e)
    {
        // Moves with no active gesture skip the next render.
        if (_mode is null || Current is null) { _skipNextRender = true; return; }
        // Client pixels become canvas units, e.g. 50 px at Zoom 2 gives 25.
        var dx = (e.ClientX - _startX) / Zoom;
        var dy = (e.ClientY - _startY) / Zoom;
        if (_mode == "marquee" && _marquee is { } m0)
        {
            // The start corner stays anchored and only the far corner follows the pointer.
            _marquee = (m0.X1, m0.Y1, m0.X1 + dx, m0.Y1 + dy);
            return;
        }
        if (Selected is null) return;
        // Movement above 1 unit is needed, so a plain click adds no history entry.
        if (!_dragMoved && (Math.Abs(dx) > 1 || Math.Abs(dy) > 1))
        {
            Snapshot();  // one history entry per gesture (before first movement)
            _dragMoved = true;
        }
        // g is 1 when snapping is off or GridSize is not positive, which makes Snap a plain round.
        var g = _snap ? Math.Max(1, Current.GridSize) : 1;

        if (_mode == "drag")
        {
            foreach (var (w, op) in _origPos)
            {
                // E.g. original X 100, dx 23.4, grid 10: Snap(123.4) gives 120; results are
                // clamped at 0.
                w.X = Math.Max(0, Snap(op.X + dx, g));
                w.Y = Math.Max(0, Snap(op.Y + dy, g));
            }
            // Guide alignment can shift the snapped positions again.
            ApplyGuides();
            return;
        }
        var w2 = Selected;
        // East and south handles change only the size, never below MinSize.
        if (_dir.Contains('e')) w2.W = Math.Max(MinSize, Snap(_origW + dx, g));
        if (_dir.Contains('s')) w2.H = Math.Max(MinSize, Snap(_origH + dy, g));
        if (_dir.Contains('w'))
        {
            // The west handle keeps the right edge fixed: X 100, W 80, dx -30 gives X 70, W 110,
            // and X is capped at right - MinSize and floored at 0.
            var right = _origX + _origW;
            var x = Math.Max(0, Math.Min(Snap(_origX + dx, g), right - MinSize));
            w2.X = x;
            w2.W = right - x;
        }
        if (_dir.Contains('n'))
        {
            var bottom = _origY + _origH;
            var y = Math.Max(0, Math.Min(Snap(_origY + dy, g), bottom - MinSize));
            w2.Y = y;
            w2.H = bottom - y;
        }
    }

    // Alignment guides: others' edges/centers + canvas bounds.
    private void ApplyGuides()
    {
        // Guides are rebuilt on every move, so stale lines vanish when no edge is close.
        _guideX.Clear();
        _guideY.Clear();
        if (!_guides || Current == null || _origPos.Count == 0) return;
        // The bounding box of all moving widgets is matched as one block.
        var mv = _origPos.Keys.ToList();
        var mL = mv.Min(w => w.X);
        var mT = mv.Min(w => w.Y);
        var mR = mv.Max(w => w.X + w.W);
        var mB = mv.Max(w => w.Y + w.H);
        // Candidate lines start with the screen's edges and center.
        var xs = new List<double> { 0, Current.Width / 2.0, Current.Width };
        var ys = new List<double> { 0, Current.Height / 2.0, Current.Height };
        foreach (var o in Current.Widgets)
        {
            // Selected widgets, including locked ones that do not move, and hidden widgets give no
            // guides.
            if (Sel.Contains(o) || _hiddenIds.Contains(o.Id)) continue;
            xs.Add(o.X); xs.Add(o.X + o.W / 2.0); xs.Add(o.X + o.W);
            ys.Add(o.Y); ys.Add(o.Y + o.H / 2.0); ys.Add(o.Y + o.H);
        }
        // The 6-pixel screen threshold is turned into canvas units so it feels the same at any
        // zoom.
        var th = 6 / Zoom;
        var dX = NearestSnap(new[] { mL, (mL + mR) / 2, mR }, xs, th);
        var dY = NearestSnap(new[] { mT, (mT + mB) / 2, mB }, ys, th);
        foreach (var m in mv)
        {
            // Every moving widget gets the same Delta, so their relative layout is kept.
            if (dX is { } ax) m.X = Math.Max(0, Math.Round(m.X + ax.Delta));
            if (dY is { } ay) m.Y = Math.Max(0, Math.Round(m.Y + ay.Delta));
        }
        // At marks where the guide line is drawn.
        if (dX is { } gx) _guideX.Add(gx.At);
        if (dY is { } gy) _guideY.Add(gy.At);
    }

    private void EndDrag(PointerEventArgs e)
    {
        if (_mode is null) { _skipNextRender = true; return; }
        if (_mode == "marquee")
        {
            if (_marquee is { } m && Current != null)
            {
                // Corners are normalised because the marquee can be dragged in any direction.
                var x1 = Math.Min(m.X1, m.X2);
                var x2 = Math.Max(m.X1, m.X2);
                var y1 = Math.Min(m.Y1, m.Y2);
                var y2 = Math.Max(m.Y1, m.Y2);
                // A rectangle of at most 3 units each way counts as a click and selects nothing.
                if (x2 - x1 > 3 || y2 - y1 > 3)
                {
                    foreach (var w in Current.Widgets)
                    {
                        if (_hiddenIds.Contains(w.Id)) continue;     // hidden objects unreachable
                        if (_hiddenLayers.Contains(w.Layer ?? "")) continue;
                        // Partial overlap is enough to select a widget.
                        if (w.X < x2 && w.X + w.W > x1 && w.Y < y2 && w.Y + w.H > y1) Sel.Add(w);
                    }
                    // The topmost selected widget becomes primary.
                    Selected = Sel.OrderByDescending(w => w.Z).FirstOrDefault();
                }
                _marquee = null;
            }
        }
        _guideX.Clear();
        _guideY.Clear();
        _mode = null;
    }

    /// <summary>
    /// Rounds to the nearest multiple of g, e.g. 37 to 40 and 34 to 30 with g 10; g of 1 or less
    /// rounds to a whole unit.
    /// </summary>
    private static double Snap(double v, int g)
        => g > 1 ? Math.Round(v / g) * g : Math.Round(v);

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.CtrlKey || e.MetaKey)
        {
            // Brackets are matched by physical Code because Shift changes the Key value.
            switch (e.Code)
            {
                case "BracketRight": if (e.ShiftKey) ToFront(); else Forward(); return;
                case "BracketLeft": if (e.ShiftKey) ToBack(); else Backward(); return;
            }
            // Key is lowercased so Shift variants such as Ctrl+Shift+Z still match.
            switch (e.Key.ToLowerInvariant())
            {
                case "z": if (e.ShiftKey) Redo(); else Undo(); return;
                case "y": Redo(); return;
                case "d": Duplicate(); return;
                case "c": CopySel(); return;
                case "v": Paste(); return;
                case "a":
                    if (Current != null)
                    {
                        Sel.Clear();
                        foreach (var w in Current.Widgets.Where(w => !_hiddenIds.Contains(w.Id)))
                            Sel.Add(w);
                        Selected = Sel.FirstOrDefault();
                    }
                    return;
                case "g":
                    if (e.ShiftKey) Ungroup(); else Group();
                    return;
                case "s": await Save(); return;
                case "l":
                    if (e.ShiftKey) { ToggleLockSel(); return; }
                    // Ctrl+L without Shift falls through to the plain-key handling below.
                    break;
                case "+": case "=": ZoomIn(); return;
                case "-": case "_": ZoomOut(); return;
                case "0": ZoomReset(); return;
            }
        }
        if (e.Key == "Escape") { Deselect(); _menu = null; return; }
        // Code is used because Shift+1 gives a different Key.
        if (e.ShiftKey && e.Code == "Digit1") { await FitZoom(); return; }
        // The keys below need a selection.
        if (Selected is null) return;
        switch (e.Key)
        {
            case "Delete" or "Backspace":
                DeleteWidget();
                break;
            case "ArrowLeft": Nudge(-1, 0, e.ShiftKey); break;
            case "ArrowRight": Nudge(1, 0, e.ShiftKey); break;
            case "ArrowUp": Nudge(0, -1, e.ShiftKey); break;
            case "ArrowDown": Nudge(0, 1, e.ShiftKey); break;
        }
    }

    /// <summary>
    /// Each press adds one history entry; a big step uses GridSize (at least 1), or 10 with no
    /// screen.
    /// </summary>
    private void Nudge(int dx, int dy, bool big)
    {
        if (Sel.Count == 0) return;
        Snapshot();
        var step = big ? Math.Max(1, Current?.GridSize ?? 10) : 1;
        foreach (var w in Sel.Where(x => !x.Locked))  // group moves together
        {
            w.X = Math.Max(0, w.X + dx * step);
            w.Y = Math.Max(0, w.Y + dy * step);
        }
    }

    private void CopySel()
    {
        if (Sel.Count == 0) return;
        // Saved in Z order so a paste keeps the stacking order.
        _clip = JsonSerializer.Serialize(Sel.OrderBy(w => w.Z).ToList(), Jopt);
        Show($"Copied {Sel.Count} widget{(Sel.Count == 1 ? "" : "s")}.", true);
    }

    private void Paste()
    {
        if (_clip is null || Current is null) return;
        // Deserializing builds new widget objects, so repeated pastes never share instances with
        // the clipboard or each other.
        var list = JsonSerializer.Deserialize<List<HmiWidget>>(_clip, Jopt);
        if (list is null || list.Count == 0) return;
        Snapshot();
        NewIds(list);   // fresh ids for the pasted set
        var off = Current.GridSize <= 0 ? 10 : Current.GridSize;
        // Pasted widgets stack above all existing ones: with top Z 5, three widgets get 6, 7 and
        // 8.
        var z = Current.Widgets.Count == 0 ? 0 : Current.Widgets.Max(x => x.Z);
        Sel.Clear();
        foreach (var w in list)
        {
            w.X += off; w.Y += off; w.Z = ++z; w.Locked = false;
            Current.Widgets.Add(w);
            Sel.Add(w);
        }
        Selected = list[list.Count - 1];
        // The offset copies are stored back, so each further paste cascades: 100 becomes 110, then
        // 120.
        _clip = JsonSerializer.Serialize(list, Jopt);
    }

    private void Duplicate()
    {
        if (Sel.Count == 0) return;
        // Duplicate goes through the clipboard, so it replaces what was copied.
        _clip = JsonSerializer.Serialize(Sel.OrderBy(w => w.Z).ToList(), Jopt);
        Paste();
    }

    private void ToFront()
    {
        if (Selected is null || Current is null) return;
        Snapshot();
        var z = Current.Widgets.Max(x => x.Z);
        // Rising order gives the lowest selected widget the first new Z above the current maximum.
        foreach (var w in Sel.OrderBy(w => w.Z)) w.Z = ++z;   // stack preserved
    }

    private void ToBack()
    {
        if (Selected is null || Current is null) return;
        Snapshot();
        var z = Current.Widgets.Min(x => x.Z);
        // Falling order keeps the stacking order below the current minimum.
        foreach (var w in Sel.OrderByDescending(w => w.Z)) w.Z = --z;
    }

    private void Forward()
    {
        if (Selected is null || Current is null) return;
        // Only Selected swaps Z with the next higher widget; the rest of the selection is left as
        // it is.
        var above = Current.Widgets.Where(x => x.Z > Selected.Z).OrderBy(x => x.Z).FirstOrDefault();
        if (above is null) return;
        Snapshot();
        (Selected.Z, above.Z) = (above.Z, Selected.Z);
    }

    private void Backward()
    {
        if (Selected is null || Current is null) return;
        var below = Current.Widgets.Where(x => x.Z < Selected.Z).OrderByDescending(x => x.Z).FirstOrDefault();
        if (below is null) return;
        Snapshot();
        (Selected.Z, below.Z) = (below.Z, Selected.Z);
    }

    private void RunAlign(AlignOp op)
    {
        if (op.Horizontal) AlignH(op.Mode); else AlignV(op.Mode);
    }

    private string AlignTip(AlignOp op)
        => Sel.Count > 1 ? $"Align {op.Name} ({Sel.Count} widgets)" : $"Align {op.Name} to screen";

    /// <summary>
    /// With several widgets they align to the selection's bounds or to the average center; with one
    /// widget, to the screen.
    /// </summary>
    private void AlignH(int mode)  // 0 left, 1 center, 2 right
    {
        if (Selected is null || Current is null) return;
        Snapshot();
        if (Sel.Count > 1)
        {
            // Locked widgets do not move but still count towards the bounds.
            var minX = Sel.Min(w => w.X);
            var maxR = Sel.Max(w => w.X + w.W);
            var avg = Sel.Average(w => w.X + w.W / 2.0);
            foreach (var w in Sel.Where(x => !x.Locked))  // locked stay put
                w.X = mode == 0 ? minX : mode == 2 ? maxR - w.W : avg - w.W / 2;
        }
        else
        {
            Selected.X = mode == 0 ? 0 : mode == 2 ? Current.Width - Selected.W : (Current.Width - Selected.W) / 2;
        }
    }

    private void AlignV(int mode)
    {
        if (Selected is null || Current is null) return;
        Snapshot();
        if (Sel.Count > 1)
        {
            var minY = Sel.Min(w => w.Y);
            var maxB = Sel.Max(w => w.Y + w.H);
            var avg = Sel.Average(w => w.Y + w.H / 2.0);
            foreach (var w in Sel.Where(x => !x.Locked))
                w.Y = mode == 0 ? minY : mode == 2 ? maxB - w.H : avg - w.H / 2;
        }
        else
        {
            Selected.Y = mode == 0 ? 0 : mode == 2 ? Current.Height - Selected.H : (Current.Height - Selected.H) / 2;
        }
    }

    private void ToggleLockSel()
    {
        if (Selected is null) return;
        Snapshot();
        // The new state is taken from the primary widget, so a mixed selection becomes uniform.
        var newVal = !Selected.Locked;     // toggle the whole selection to one state
        foreach (var w in Sel) w.Locked = newVal;
    }

    private void OpacityChanged(ChangeEventArgs e)
    {
        if (Selected is null) return;
        // Input that is not a number is ignored and adds no history entry.
        if (int.TryParse(e.Value?.ToString(), out var pct))
        {
            Snapshot();
            foreach (var w in Sel) w.Opacity = Math.Clamp(pct / 100.0, ZoomMin, 1);
        }
    }
}
