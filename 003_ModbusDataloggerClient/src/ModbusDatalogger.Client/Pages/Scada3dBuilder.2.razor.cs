/*
 * Edits a 3D plant scene held in memory as `_doc` and mirrors each edit into a JavaScript module
 * `Mod` through interop calls; when `Mod` is null, calls that need the module are skipped. Most
 * mutating handlers call `Snapshot` before changing `_doc`, then set `_dirty` and push the change
 * to the module, so undo and redo can restore any earlier state by reloading serialized JSON.
 * Selection is kept as the object ids in `Sel` and is sent to the module after it changes. `Save`
 * first pulls transforms back from the module, since gizmo moves happen there, then writes the
 * document through `Api`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;
using System.Text.Json;

namespace ModbusDatalogger.Client.Pages;

public partial class Scada3dBuilder : ComponentBase, IAsyncDisposable
{
    // ---- Multi-select operations ---------------------------------------

    private async Task DuplicateSel()
    {
        // An empty selection returns before `Snapshot`, so it leaves no undo entry.
        if (Sel.Count == 0) return;
        Snapshot();
        // Each copy is offset by 1.5 in X and Z from its own source and renumbered, and
        // `AddObjects` receives them all at once.
        var copies = Sel.Select(id => _doc.Objects.First(o => o.Id == id)).Select(o => Copy(o, 1.5, 1.5, true)).ToList();
        await AddObjects(copies);
    }

    private async Task MakeArray()
    {
        // The array dialog closes even when there is no primary object to copy.
        _arrayOpen = false;
        if (Primary is not { } src) return;
        Snapshot();
        var made = new List<Obj3d>();
        var prev = src;
        // The requested count is clamped to 1..50, so 0 still makes one copy and 80 makes 50.
        for (int i = 1; i <= Math.Clamp(_arrCount, 1, 50); i++)
        {
            // Each copy is made from the previous copy, so offsets and numbers build up: with X =
            // 0, dx = 2 and a count of 3, the copies sit at X = 2, 4, 6, and "span_1" becomes
            // span_2, span_3 and span_4.
            var copy = Copy(prev, _arrDx, _arrDz, _arrIncrement);
            made.Add(copy);
            prev = copy;
        }
        await AddObjects(made);
    }

    /// <summary>Deep-clone an object and give it a fresh id; optionally re-number
    /// its last tag/name number so copies form a "tank span 1 / span 2" series.</summary>
    private Obj3d Copy(Obj3d o, double dx, double dz, bool increment)
    {
        // The JSON round trip gives a deep copy, so the nested `Props`, bindings and node-binding
        // lists are not shared with the source.
        var clone = JsonSerializer.Deserialize<Obj3d>(JsonSerializer.Serialize(o, JsonOpt), JsonOpt)!;
        // The new id is the first 8 hex characters of a fresh Guid.
        clone.Id = Guid.NewGuid().ToString("N")[..8];
        // Rounding to 3 decimals keeps repeated offsets from piling up floating-point noise in the
        // saved JSON.
        clone.X = Math.Round(o.X + dx, 3);
        clone.Z = Math.Round(o.Z + dz, 3);
        if (increment)
        {
            // `Inc` returns null only for a null input, and that case becomes an empty name.
            clone.Name = Inc(clone.Name) ?? "";
            var p = clone.Props;
            p.LevelTag = Inc(p.LevelTag); p.RunTag = Inc(p.RunTag); p.OpenTag = Inc(p.OpenTag);
            p.FlowTag = Inc(p.FlowTag); p.SpeedTag = Inc(p.SpeedTag); p.ValueTag = Inc(p.ValueTag);
            p.PressureTag = Inc(p.PressureTag); p.TempTag = Inc(p.TempTag); p.ColorTag = Inc(p.ColorTag);
            p.Equip = Inc(p.Equip);
            // A null `NodeBindings` list iterates nothing. Bindings on the clone are renumbered in
            // place.
            foreach (var nb in p.NodeBindings ?? new List<NodeBinding3d>()) nb.Tag = Inc(nb.Tag) ?? "";
        }
        return clone;
    }

    /// <summary>Add one to the last number found in a string.</summary>
    private static string? Inc(string? s)
    {
        // Null and empty strings are returned unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        var ms = System.Text.RegularExpressions.Regex.Matches(s, @"\d+");
        // A string with no digits is returned unchanged, so copies of it keep the same tag.
        if (ms.Count == 0) return s;
        var m = ms[^1]; // last number, e.g. 1 in "span_1" or 03 in ".../03"
        // The width of the digit run is kept: "03" becomes "04", "09" becomes "10", and "99"
        // becomes "100", because `PadLeft` only pads and never cuts. A run too large for a long
        // makes `long.Parse` throw.
        var next = (long.Parse(m.Value) + 1).ToString().PadLeft(m.Value.Length, '0');
        // Only the last digit run is replaced, so "Tank 2 span 09" becomes "Tank 2 span 10".
        return s[..m.Index] + next + s[(m.Index + m.Length)..];
    }

    private async Task DeleteSel()
    {
        if (Sel.Count == 0) return;
        Snapshot();
        // `Sel` is iterated through a copy, and each removal is sent to the module separately.
        foreach (var id in Sel.ToList())
        {
            _doc.Objects.RemoveAll(o => o.Id == id);
            if (Mod != null) await Mod.InvokeVoidAsync("removeObject", id);
        }
        Sel.Clear();
        _dirty = true;
    }

    private async Task PushUpdate(Obj3d o)
    {
        _dirty = true;
        // The whole object is sent, so the module can rebuild its visuals and not just its
        // transform.
        if (Mod != null) await Mod.InvokeVoidAsync("updateObject", o);
    }

    /// <summary>Apply a mutation to the selected object and push it to the
    /// live scene.</summary>
    private async Task Change(Action change)
    {
        // Only the primary object is changed. `Change` takes no snapshot itself.
        if (Primary is not { } o) return;
        change();
        await PushUpdate(o);
    }

    private async Task SetT(Obj3d o, Action<double> set, ChangeEventArgs e)
    {
        // Parsing uses the invariant culture, so "1.5" is read the same way in any locale. Input
        // that does not parse is ignored.
        if (!double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return;
        set(v);
        _dirty = true;
        // Only the transform fields are sent, through `setTransform`. This path takes no snapshot.
        if (Mod != null) await Mod.InvokeVoidAsync("setTransform", o.Id, new { o.X, o.Y, o.Z, o.RotY, o.Sx, o.Sy, o.Sz });
    }

    /// <summary>Toggle an object's hidden flag.</summary>
    private async Task ToggleHidden(Obj3d o)
    {
        Snapshot();
        // The flag moves between true and null. false is never stored.
        o.Hidden = o.Hidden == true ? null : true;
        await PushUpdate(o);
    }

    /// <summary>Toggle an object's lock flag so a stray click can't move it.</summary>
    private async Task ToggleLocked(Obj3d o)
    {
        Snapshot();
        o.Locked = o.Locked == true ? null : true;
        await PushUpdate(o);
    }

    private void AddBinding(Obj3d o, string prop)
    {
        // `_pickKey` goes up on every call, including the empty choice that returns on the next
        // line.
        _pickKey++;
        if (string.IsNullOrEmpty(prop)) return;
        Snapshot();
        o.Bindings ??= new();
        // The template uses the object's first tag, or the placeholder "TAG" when it has none.
        var tag = o.Tags().FirstOrDefault() ?? "TAG";
        // Any existing expression for the same property is replaced. Properties without their own
        // case get the "> 90" threshold template.
        o.Bindings[prop] = prop switch
        {
            "visible" => "{" + tag + "} > 0",
            "color" => "{" + tag + "} ? '#A7AEB5' : '#5E656D'",
            "label" => "format({" + tag + "}, 1)",
            _ => "{" + tag + "} > 90"
        };
        _dirty = true;
    }

    private void RemoveBinding(Obj3d o, string prop)
    {
        Snapshot();
        o.Bindings?.Remove(prop);
        // An emptied dictionary is set back to null, so objects do not keep empty `Bindings`.
        if (o.Bindings is { Count: 0 }) o.Bindings = null;
        _dirty = true;
    }

    private static List<HmiAction> ObjectActions(Obj3d o)
    {
        // The "click" list is created on demand so the editor can bind to it.
        // `ObjectEventsChanged` prunes it again when it is left empty.
        o.Events ??= new();
        if (!o.Events.TryGetValue("click", out var list)) { list = new(); o.Events["click"] = list; }
        return list;
    }

    private void ObjectEventsChanged(Obj3d o)
    {
        // An empty click list is removed, and then an empty `Events` map is set back to null.
        if (o.Events != null && o.Events.TryGetValue("click", out var list) && list.Count == 0)
            o.Events.Remove("click");
        if (o.Events is { Count: 0 }) o.Events = null;
        _dirty = true;
    }

    private List<HmiAction> SceneActions(string trigger)
    {
        _doc.Events ??= new();
        // Same lazy pattern as `ObjectActions`, but for any scene trigger. `MarkDirty` prunes
        // empty triggers afterwards.
        if (!_doc.Events.TryGetValue(trigger, out var list)) { list = new(); _doc.Events[trigger] = list; }
        return list;
    }

    private void MarkDirty()
    {
        if (_doc.Events != null)
        {
            // The keys are copied with `ToList` because removing from a dictionary while
            // enumerating it throws.
            foreach (var k in _doc.Events.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList()) _doc.Events.Remove(k);
            if (_doc.Events.Count == 0) _doc.Events = null;
        }
        _dirty = true;
    }

    /// <summary>Tags this object references that don't exist in the project,
    /// so a typo is caught; only flags once the tag list has loaded.</summary>
    private IEnumerable<string> MissingTags(Obj3d o) =>
        _tagSet.Count == 0
            ? Enumerable.Empty<string>()
            : o.Tags().Where(t => !_tagSet.Contains(t));

    /// <summary>Objects filtered by the outliner search and grouped by
    /// equipment category, in a stable order.</summary>
    private IEnumerable<Obj3d> OutlinerItems()
    {
        // The query is trimmed, and an empty query matches every object. Otherwise it matches the
        // name or any tag, ignoring case.
        var q = _outQuery.Trim();
        // Sorted by `TypeCategory` and then by name. `OrderBy` is stable, so equal keys keep the
        // document order.
        return _doc.Objects
            .Where(o => q.Length == 0
                || o.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || o.Tags().Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(o => TypeCategory(o.Type))
            .ThenBy(o => o.Name);
    }

    private async Task OutlinerClick(Obj3d o, MouseEventArgs e)
    {
        if (e.ShiftKey)
        {
            // Shift toggles membership: `Remove` returns false when the id is absent, and the id
            // is then added.
            if (!Sel.Remove(o.Id)) Sel.Add(o.Id);
        }
        else
        {
            Sel.Clear();
            Sel.Add(o.Id);
        }
        if (Mod != null) await Mod.InvokeVoidAsync("select", Sel.ToArray());
    }

    private async Task FocusId(string id)
    {
        if (Mod != null) await Mod.InvokeVoidAsync("focusObject", id);
    }

    private async Task FocusSel()
    {
        if (Primary is { } o) await FocusId(o.Id);
    }

    // ---- Viewpoints --------------------------------------------------

    private async Task SaveViewpoint()
    {
        if (Mod == null) return;
        // The camera is read from the module, which is why the method needs `Mod`.
        var cam = await Mod.InvokeAsync<CameraState>("getCamera");
        Snapshot();
        _doc.Viewpoints.Add(new Viewpoint3d
        {
            Name = $"View {_doc.Viewpoints.Count + 1}",
            Pos = cam.Pos,
            Target = cam.Target
        });
        _sceneTab = "views";

        Sel.Clear();
        // Calling `select` with no ids clears the selection in the engine.
        if (Mod != null) await Mod.InvokeVoidAsync("select");
        _dirty = true;
        Flash("Viewpoint saved. Rename it in the Viewpoints tab.", true);
    }

    private async Task UpdateViewpoint(Viewpoint3d v)
    {
        if (Mod == null) return;
        var cam = await Mod.InvokeAsync<CameraState>("getCamera");
        Snapshot();
        v.Pos = cam.Pos;
        v.Target = cam.Target;
        _dirty = true;
    }

    private void MoveViewpoint(Viewpoint3d v, int d)
    {
        var i = _doc.Viewpoints.IndexOf(v);
        var j = i + d;
        // Moves past either end are ignored without a snapshot: index 0 with d = -1 gives j = -1
        // and returns.
        if (i < 0 || j < 0 || j >= _doc.Viewpoints.Count) return;
        Snapshot();
        (_doc.Viewpoints[i], _doc.Viewpoints[j]) = (_doc.Viewpoints[j], _doc.Viewpoints[i]);
        _dirty = true;
    }

    private void RemoveViewpoint(Viewpoint3d v)
    {
        Snapshot();
        _doc.Viewpoints.Remove(v);
        _dirty = true;
    }

    private async Task FlyTo(Viewpoint3d v)
    {
        if (Mod != null) await Mod.InvokeVoidAsync("flyTo", new { v.Pos, v.Target }, 800);
    }

    // ---- Scene settings ------------------------------------------------

    private async Task SetLabelSetting(ChangeEventArgs e)
    {
        Snapshot();
        // A null from `Str` falls back to "all".
        _doc.Settings.Labels = Str(e) ?? "all";
        _dirty = true;
        if (Mod != null) await Mod.InvokeVoidAsync("setLabelMode", _doc.Settings.Labels);
    }

    private async Task SetEnvironment(ChangeEventArgs e)
    {
        Snapshot();
        // The value is cast straight to bool, and a null value counts as false.
        _doc.Settings.Environment = (bool)(e.Value ?? false);
        _dirty = true;
        if (Mod != null) await Mod.InvokeVoidAsync("setEnvironment", _doc.Settings.Environment);
    }

    private async Task SetBackground(string? v)
    {
        Snapshot();
        // An empty value is stored as null. The background is applied by a full engine reload that
        // keeps the camera.
        _doc.Settings.Background = string.IsNullOrEmpty(v) ? null : v;
        _dirty = true;
        await ReloadEngine(true);
    }

    private void SetTimerMs(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var ms))
        {
            // The minimum is 1000, so 250 becomes 1000. Non-numeric input is ignored, and no
            // snapshot is taken.
            _doc.TimerMs = Math.Max(1000, ms);
            _dirty = true;
        }
    }

    // ---- Editing tools -------------------------------------------------

    private async Task ToggleSnap() { _snap = !_snap; await PushSnap(); }
    private async Task SetSnapMove(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        { _snapMove = Math.Clamp(v, 0.01, 10); await PushSnap(); }
    }
    private async Task SetSnapRot(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        { _snapRot = Math.Clamp(v, 1, 90); await PushSnap(); }
    }
    private async Task PushSnap()
    {
        // The scale step is fixed at 0.05 whatever the other settings are.
        if (Mod != null) await Mod.InvokeVoidAsync("setSnap", new { enabled = _snap, move = _snapMove, rot = _snapRot, scale = 0.05 });
    }
    private async Task ToggleXray()
    {
        _xray = !_xray;
        if (Mod != null) await Mod.InvokeVoidAsync("setXray", _xray);
    }
    private async Task SetMode(string m)
    {
        GizmoMode = m;
        if (Mod != null) await Mod.InvokeVoidAsync("setGizmoMode", m);
    }
    private async Task FrameAll()
    {
        if (Mod != null) await Mod.InvokeVoidAsync("frameAll", true);
    }

    // ---- Undo / redo (snapshot history) --------------------------------

    private string DocJson() => JsonSerializer.Serialize(_doc, JsonOpt);

    /// <summary>Snapshot before any mutating action. New actions invalidate
    /// the redo stack; the history is capped so memory stays bounded.</summary>
    private void Snapshot()
    {
        var j = DocJson();
        // An entry identical to the top of the stack is not pushed again.
        if (_undo.Count > 0 && _undo.Peek() == j) return; // no-op change
        _undo.Push(j);
        if (_undo.Count > 120)
        {
            // A Stack enumerates from the top down, so `Reverse` lists oldest first and `Skip`
            // drops the oldest extras. With 121 entries one is dropped, and pushing oldest first
            // restores the order.
            var arr = _undo.Reverse().Skip(_undo.Count - 120).ToList();
            _undo.Clear();
            foreach (var s in arr) _undo.Push(s);
        }
        // Any new snapshot makes the redo states unreachable.
        _redo.Clear();
    }

    private async Task Undo()
    {
        if (_undo.Count == 0) return;
        var cur = DocJson();
        var prev = _undo.Pop();
        // If the top equals the current state, as after a snapshot whose edit changed nothing, one
        // more entry is popped so that undo visibly changes the document. If it was the only
        // entry, the same state is restored.
        if (prev == cur && _undo.Count > 0) prev = _undo.Pop(); // current state is on top
        _redo.Push(cur);
        await RestoreDoc(prev);
    }

    private async Task Redo()
    {
        if (_redo.Count == 0) return;
        // This pushes straight onto the stack and bypasses `Snapshot`, so there is no
        // deduplication or cap, and the redo stack is kept.
        _undo.Push(DocJson());
        await RestoreDoc(_redo.Pop());
    }

    private async Task RestoreDoc(string json)
    {
        _doc = Parse(json);
        // Ids whose objects no longer exist in the restored document are dropped from the
        // selection.
        Sel.RemoveAll(id => _doc.Objects.All(o => o.Id != id));
        _dirty = true;
        await ReloadEngine(keepCamera: true);
    }

    /// <summary>Reload the whole scene into the engine (after undo/redo or a
    /// settings change that needs a fresh build).</summary>
    private async Task ReloadEngine(bool keepCamera)
    {
        if (Mod == null) return;
        // The whole document is reloaded, then the surviving selection is applied again.
        await Mod.InvokeVoidAsync("loadScene", DocJson(), new { keepCamera });
        await Mod.InvokeVoidAsync("select", Sel.ToArray());
    }

    // ---- Keyboard shortcuts --------------------------------------------

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Ctrl and Cmd are treated alike, and Ctrl+Shift+Z redoes.
        if (e.CtrlKey || e.MetaKey)
        {
            switch (e.Key.ToLowerInvariant())
            {
                case "z": if (e.ShiftKey) await Redo(); else await Undo(); break;
                case "y": await Redo(); break;
                case "d": await DuplicateSel(); break;
                case "s": await Save(); break;
            }
            // Unhandled Ctrl combinations are still swallowed, so Ctrl+W does not switch the gizmo
            // mode.
            return; // other Ctrl combinations are not handled as plain keys
        }
        if (e.AltKey) return;

        switch (e.Key.ToLowerInvariant())
        {
            case "w": await SetMode("translate"); break;
            case "e": await SetMode("rotate"); break;
            case "r": await SetMode("scale"); break;
            case "f": await FrameAll(); break;
            case "g": await FocusSel(); break;
            case "delete": case "backspace": await DeleteSel(); break;
            case "escape":
                // Escape closes the context menu and clears the selection in both places.
                _menu = null; Sel.Clear();
                if (Mod != null) await Mod.InvokeVoidAsync("select");
                break;
        }
    }

    private async Task FocusViewport()
    {
        // Any exception from focusing is swallowed.
        try { await _vpRef.FocusAsync(); } catch { }
    }

    // ---- Save / load / discard -----------------------------------------

    private async Task OnSceneChange(ChangeEventArgs e)
    {
        // Only positive integer ids load a scene. 0 and non-numeric values are ignored.
        if (!int.TryParse(e.Value?.ToString(), out var id) || id <= 0) return;
        // When `ConfirmDiscard` returns false, the page re-renders and the current scene stays.
        if (_dirty && !await ConfirmDiscard()) { StateHasChanged(); return; }
        await LoadScene(id);
    }

    /// <summary>Scene-name field change: snapshot for undo and mark the
    /// document dirty.</summary>
    private void OnSceneNameChange(ChangeEventArgs e)
    {
        Snapshot();
        SceneName = e.Value?.ToString() ?? "";
        _dirty = true;
    }

    private async Task LoadScene(int id)
    {
        var r = await Api.GetScene3dAsync(id);
        if (!r.Success || r.Data == null) { Flash(r.Message ?? "Load failed"); return; }
        CurrentId = r.Data.Id; SceneName = r.Data.Name;
        // Loading clears both history stacks, so a load cannot be undone.
        _doc = Parse(r.Data.Json); Sel.Clear(); _undo.Clear(); _redo.Clear(); _dirty = false;
        if (Mod != null)
        {
            // The raw JSON from the server is sent, not a re-serialized `_doc`.
            await Mod.InvokeVoidAsync("loadScene", r.Data.Json, new { keepCamera = false });
            await Mod.InvokeVoidAsync("setLabelMode", _doc.Settings.Labels);
            if (_doc.Viewpoints.Count > 0) await FlyTo(_doc.Viewpoints[0]);
        }
        StateHasChanged();
    }

    private async Task NewScene()
    {
        if (_dirty && !await ConfirmDiscard()) return;
        // A new scene has id 0, which `Save` sends as the id of a scene not yet stored.
        CurrentId = 0; SceneName = "Plant"; _doc = new(); Sel.Clear(); _undo.Clear(); _redo.Clear(); _dirty = false;
        if (Mod != null) await Mod.InvokeVoidAsync("loadScene", DocJson(), new { keepCamera = false });
    }

    private async Task Save()
    {
        if (Mod == null) return;
        Saving = true;
        try
        {
            // Position, rotation and scale are copied back from the engine for each matching id.
            // Objects missing from the live scene keep their document values.
            var live = Parse(await Mod.InvokeAsync<string>("getSceneJson"));
            foreach (var o in _doc.Objects)
            {
                var m = live.Objects.FirstOrDefault(x => x.Id == o.Id);
                if (m is not null) { o.X = m.X; o.Y = m.Y; o.Z = m.Z; o.RotY = m.RotY; o.Sx = m.Sx; o.Sy = m.Sy; o.Sz = m.Sz; }
            }

            var r = await Api.SaveScene3dAsync(new Scene3dDoc { Id = CurrentId, Name = SceneName, Json = DocJson() });
            if (r.Success && r.Data != null)
            {
                // The id returned by the server is adopted, so the next save updates this scene.
                CurrentId = r.Data.Id; _dirty = false;
                var list = await Api.GetScenes3dAsync();
                // If refreshing the list fails, the old list is kept without a message.
                if (list.Success && list.Data != null) Scenes = list.Data;
                Flash("Scene saved.", true);
            }
            else Flash(r.Message ?? "Save failed");
        }
        catch (Exception ex) { Flash("Error: " + ex.Message); }
        finally { Saving = false; }
    }

    private async Task DeleteScene()
    {
        _confirmDelete = false;
        // An unsaved scene with id 0 has nothing to delete.
        if (CurrentId == 0) return;
        var r = await Api.DeleteScene3dAsync(CurrentId);
        if (r.Success)
        {
            Scenes.RemoveAll(s => s.Id == CurrentId);
            _dirty = false;
            // `_dirty` is cleared first so `NewScene` does not ask for confirmation. A failed
            // delete shows no message.
            await NewScene();
            Flash("Scene deleted.", true);
        }
    }

}
