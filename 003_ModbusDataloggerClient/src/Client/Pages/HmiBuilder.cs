/*
 * Implements part of the HMI screen editor: a search for widgets across all screens, opening a
 * screen after the screen list reloads, handling drops onto the artboard, and offering sample
 * binding expressions. Find and HandleScreenSelection both read Screens and Current. Find also
 * fills _docCache, so a screen fetched once is not fetched again. OnDrop consumes the pending
 * _dragNew and either adds a widget through CreateWidget and Place or rebinds an existing widget.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

public partial class HmiBuilder : ComponentBase, IAsyncDisposable
{
private async Task Find()
{
// A query that is empty or only whitespace does nothing and leaves the previous results in place.
var q = _findText.Trim();
if (q.Length == 0) return;
_finding = true;
var hits = new List<FindHit>();
try
{
foreach (var s in Screens)
{
// The open screen is searched from Current, so unsaved edits are found. Other screens come from
// _docCache and are fetched only when missing. A failed fetch just skips that screen.
var doc = Current != null && Current.Id == s.Id ? Current
: (_docCache.TryGetValue(s.Id, out var c) ? c : null);
if (doc == null)
{
var rr = await Api.GetHmiScreenAsync(s.Id);
if (rr.Success && rr.Data != null) { doc = rr.Data; _docCache[s.Id] = doc; }
}
if (doc == null) continue;
foreach (var w in doc.Widgets)
{
string? where = null;
// Each widget is reported at most once, under the first category that matches, in this order: tag,
// label or name, property, binding, event. For example, a widget whose Tag and Label both contain
// "pump" is listed as "tag". For events, each action's target, value and script are joined with
// spaces before matching.
if (w.Tag.Contains(q, StringComparison.OrdinalIgnoreCase)) where = "tag";
else if (w.Label.Contains(q, StringComparison.OrdinalIgnoreCase) || w.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) where = "label";
else if (w.Pens.Contains(q, StringComparison.OrdinalIgnoreCase) || w.Equip.Contains(q, StringComparison.OrdinalIgnoreCase) || w.Target.Contains(q, StringComparison.OrdinalIgnoreCase)) where = "property";
else if (w.Bindings != null && w.Bindings.Values.Any(b => b.Contains(q, StringComparison.OrdinalIgnoreCase))) where = "binding";
else if (w.Events != null && w.Events.Values.SelectMany(a => a).Any(a => (a.Target + " " + a.Value + " " + a.Script).Contains(q, StringComparison.OrdinalIgnoreCase))) where = "event";
if (where != null) hits.Add(new FindHit(s.Id, s.Name, s.Kind, w.Id, WidgetName(w), where));
}
}
// The list is replaced only after every screen has been scanned, and _finding is cleared even if a
// fetch throws.
_findResults = hits;
}
finally
{
_finding = false;
}
}
/// <summary>
/// Reloads the screen list and opens the requested screen; without a valid request it opens
/// the first screen unless one is already open.
/// </summary>
private async Task HandleScreenSelection(int? selectId)
{
    try
    {
        var r = await Api.GetHmiScreensAsync();
        if (r.Success && r.Data != null) Screens = r.Data;
        // A requested id is used only if it is positive and present in Screens. Otherwise the
        // result is 0, keeping the open screen, when a screen with a non-zero id is open. Failing
        // both, it falls back to the first entry of kind "screen", or the first entry of any kind.
        int target = (selectId is > 0 && Screens.Any(s => s.Id == selectId.Value))
            ? selectId.Value
            : Current != null && Current.Id != 0 ? 0
              : (Screens.FirstOrDefault(s => s.Kind == "screen") ?? Screens.FirstOrDefault())?.Id ?? 0;
        // Zero means there is nothing to open, either because a screen is already open or because
        // the list is empty.
        if (target <= 0) return;

        await SelectScreen(target);
    }
    catch { }
}
private async Task OnDrop(DragEventArgs e)
{
if (_dragNew == null) return;
// The pending drag is cleared before the remaining checks, so a drop that cannot be handled does
// not carry over to the next drop.
var d = _dragNew.Value; _dragNew = null;
if (Current == null || _jsMod == null) return;
double x, y;
// Converts client coordinates to artboard coordinates through the JS module. If the call fails,
// the item is placed at (40, 40).
try { var p = await _jsMod.InvokeAsync<double[]>("artboardPoint", _rootRef, e.ClientX, e.ClientY); x = p[0]; y = p[1]; }
catch { x = 40; y = 40; }
switch (d.Type)
{
    case "widget":
        Place(CreateWidget(d.Data, x, y));
        break;
    case "symbol":
        var block = CreateWidget("embed", x, y);
        block.Target = d.Data;
        var def = ResolveDoc(d.Data);
        if (def != null)
        {
            block.W = def.Width; block.H = def.Height;
            // The symbol is centred on the drop point and clamped at 0. For example, a 200×100
            // symbol dropped at (50, 300) lands at X 0, Y 250.
            block.X = Math.Max(0, x - def.Width / 2);
            block.Y = Math.Max(0, y - def.Height / 2);
        }
        Place(block);
        break;
    case "tag":
        // Drop ONTO an existing widget binds the tag to it; anywhere else creates the best widget.
        // Holding Shift always creates a new widget.
        var target = e.ShiftKey ? null
            : Current.Widgets
                .Where(w => w.X <= x && x <= w.X + w.W && w.Y <= y && y <= w.Y + w.H)
                .OrderByDescending(w => w.Z).FirstOrDefault();
        var tag = _catalog.FirstOrDefault(t => t.Path == d.Data);
        // Only widgets that show data are rebound. A drop over text, shape, embed and similar
        // widgets falls through and creates a new widget instead.
        bool avoid = target != null && target.Type is not ("text" or "label" or "clock" or "shape" or "embed" or "image" or "navbutton");
        if (avoid)
        {
            Snapshot();
            // Charts get the tag appended to their pen list with duplicates removed, while other
            // widgets have Tag overwritten. Snapshot runs before either change.
            if (target!.Type == "chart")
                target.Pens = string.Join(", ", ModbusDatalogger.Client.Services.HistoricalTrendCache.Pens(target).Append(d.Data).Distinct());
            else
                target.Tag = d.Data;
            Sel.Clear(); Sel.Add(target); Selected = target;
            Show($"Bound {d.Data} to {WidgetName(target)}.", true);
        }
        else
        {
            // LED for booleans, numeric readout for everything else, pre-bound and pre-scaled from the tag.
            var isBool = tag?.DataType.ToString() is "Bool" or "Boolean" or "Coil" or "Bit";
            var w = CreateWidget(isBool ? "lamp" : "value", x, y);
            w.Tag = d.Data; w.Label = d.Data;
            if (tag != null)
            {
                w.Unit = tag.Unit;
                // Decimals is clamped to 0–6. The engineering range is copied only when both
                // bounds are set and high exceeds low; otherwise the widget keeps its default Min
                // and Max.
                w.Decimals = Math.Clamp(tag.Decimals, 0, 6);
                var low = tag.EngLow; var high = tag.EngHigh;
                if (low != null && high != null && high > low) { w.Min = low.Value; w.Max = high.Value; }
            }
            Place(w);
        }
        break;
}
}

/// <summary>
/// Example expressions offered when binding the given widget property.
/// </summary>
private static IEnumerable<(string, string, string)> ExpressionExamples(HmiWidget w, string prop)
{
    // Each tuple is a key, a caption and the expression text. The plain tag reference is offered
    // for every property, and properties not listed below get only that.
    var t = T(w);
    yield return ("tag", "Tag value", t);
    switch (prop)
    {
        case "label":
        case "value":
            yield return ("state", "Text by state", "state(" + t + ", 'STOPPED,RUNNING,FAULT')");
            yield return ("scale", "Scale 4-20 mA", "scale(" + t + ", 4, 20, 0, 100)");
            yield return ("format", "Number with unit", $"format({t}, 1) + ' {w.Unit}'");
            break;
        case "visible":
            yield return ("var", "Only in a mode (variable)", "@mode == 2");
            yield return ("bit", "When a status bit is set", "bit(" + t + ", 0)");
            break;
        case "x":
        case "y":
            yield return ("move", "Move along a range",
                $"scale({t}, {w.Min.ToString(CultureInfo.InvariantCulture)}, {w.Max.ToString(CultureInfo.InvariantCulture)}, 0, 200)");
            break;
        case "color":
        case "bgColor":
        case "borderColor":
            yield return ("map", "Map state → colour", "map(" + t + ", 0, '#5E6268', 1, '#E6E7E9', '#8C9096')");
            yield return ("limit", "Grey unless above a limit",
                t + " > " + (w.WarnHigh ?? w.Max).ToString(CultureInfo.InvariantCulture) + " ? '#F28C28' : ''");
            yield return ("quality", "Dim on bad quality",
                "isgood('" + (string.IsNullOrEmpty(w.Tag) ? "TAG" : w.Tag) + "') ? '' : '#5E6268'");
            break;
    }
}
}
