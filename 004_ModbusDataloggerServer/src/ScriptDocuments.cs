using System.Text.Json;
using System.Text.Json.Nodes;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Scripting;

/// <summary>
/// Script bodies carried by runtime content: screen/widget events, and scene documents. Scene
/// bodies are plain JSON text, so those get a recursive script-property collector whose JSON
/// errors degrade to null rather than failing the caller. Also tells whether a save adds or
/// changes any script body.
/// </summary>
public static class ScriptDocuments
{
    public static List<string> ScriptsOf(HmiScreenDto? screen)
    {
        var into = new List<string>();
        if (screen is null) return into;
        Collect(screen.Events, into);
        foreach (var w in screen.Widgets ?? new List<HmiWidgetDto>())
            Collect(w.Events, into);
        return into;
    }

    /// <summary>Every event "script" property anywhere in a scene document, in document order;
    /// null means the JSON itself is broken.</summary>
    public static List<string>? ScriptsOfScene(string? sceneJson)
    {
        var into = new List<string>();
        try { Walk(JsonNode.Parse(string.IsNullOrWhiteSpace(sceneJson) ? "{}" : sceneJson), into, 0); return into; }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// True when any updated body is new or changed versus the saved multiset.
    /// </summary>
    public static bool AddsOrChangesScripts(IEnumerable<string> updated, IEnumerable<string> saved)
    {
        var pool = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var s in saved)
        {
            var k = Normalize(s);
            pool[k] = pool.GetValueOrDefault(k) + 1;
        }
        foreach (var u in updated)
        {
            var k = Normalize(u);
            if (!pool.TryGetValue(k, out var n) || n == 0) return true; // absent, or every copy already matched
            pool[k] = n - 1;
        }
        return false;
    }

    /// <summary>Normalizes line endings and trims surrounding whitespace.</summary>
    private static string Normalize(string s) => s.Replace("\r\n", "\n").Trim();

    private static void Collect(Dictionary<string, List<HmiActionDto>>? events, List<string> into)
    {
        if (events is null) return;
        foreach (var d in events.Values)
        {
            if (d is null) continue;
            foreach (var a in d)
                if (!string.IsNullOrWhiteSpace(a?.Script)) into.Add(a!.Script!);
        }
    }

    private static void Walk(JsonNode? node, List<string> into, int depth)
    {
        if (node is null || depth > 64) return;
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, val) in o)
                {
                    // events map {"Click":[{action,...}]} inside a scene document
                    if (string.Equals(key, "events", StringComparison.OrdinalIgnoreCase) && val is JsonObject emap)
                        foreach (var (_, evVal) in emap)
                            if (evVal is JsonArray acts)
                                foreach (var act in acts.OfType<JsonObject>())
                                    foreach (var (akey, aval) in act)
                                        if (string.Equals(akey, "script", StringComparison.OrdinalIgnoreCase)
                                            && aval is JsonValue jv && jv.TryGetValue<string>(out var s)
                                            && !string.IsNullOrWhiteSpace(s)) into.Add(s);
                    Walk(val, into, depth + 1);
                }
                break;
            case JsonArray arr:
                foreach (var child in arr) Walk(child, into, depth + 1);
                break;
        }
    }

    /// <summary>Find the script body of one event action on a screen or widget; the error string
    /// names which condition failed (missing widget, absent event, index, wrong type, empty).</summary>
    public static (string? Script, string? Error) FindInScreen(HmiScreenDto screen, string? elementId, string trigger, int index)
    {
        Dictionary<string, List<HmiActionDto>>? events;
        if (string.IsNullOrEmpty(elementId))
        {
            events = screen.Events;
        }
        else
        {
            var w = screen.Widgets.FirstOrDefault(x => string.Equals(x.Id, elementId, StringComparison.Ordinal));
            if (w is null) return (null, $"Element '{elementId}' was not found on screen '{screen.Name}'.");
            events = w.Events;
        }
        if (events is null || !TryGetTrigger(events, trigger, out var actions))
            return (null, $"No '{trigger}' event is defined there.");
        if (index < 0 || index >= actions!.Count) return (null, $"Action {index} of the '{trigger}' event does not exist.");
        var act = actions[index];
        if (!string.Equals(act?.Type, "script", StringComparison.OrdinalIgnoreCase))
            return (null, $"Action {index} of the '{trigger}' event is not a script.");
        return string.IsNullOrWhiteSpace(act!.Script) ? (null, "The script is empty.") : (act.Script, null);
    }

    /// <summary>Scene lookup: elementId names a top-level object id in "objects" and must hit;
    /// null targets the scene-level "events" map.</summary>
    public static (string? Script, string? Error) FindInScene(string? sceneJson, string? elementId, string trigger, int index)
    {
        try { return FindInSceneCore(sceneJson, elementId, trigger, index); }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return (null, "The scene document is not valid JSON.");
        }
    }

    private static (string? Script, string? Error) FindInSceneCore(string? sceneJson, string? elementId, string trigger, int index)
    {
        var root = JsonNode.Parse(string.IsNullOrWhiteSpace(sceneJson) ? "{}" : sceneJson) as JsonObject;
        if (root is null) return (null, "The scene document is not a JSON object.");
        JsonObject? holder = root;
        if (!string.IsNullOrEmpty(elementId))
        {
            holder = null;
            if (Prop(root, "objects") is JsonArray objects)
                foreach (var o in objects)
                    if (o is JsonObject oo && Prop(oo, "id") is JsonValue idv && idv.TryGetValue<string>(out var id)
                        && string.Equals(id, elementId, StringComparison.Ordinal)) { holder = oo; break; }
            if (holder is null) return (null, $"Object '{elementId}' was not found in the scene.");
        }
        if (Prop(holder!, "events") is not JsonObject evMap
            || !((evMap.TryGetPropertyValue(trigger, out var evName) ? evName : Prop(evMap, trigger)) is JsonArray arr))
            return (null, $"No '{trigger}' event is defined there.");
        if (index < 0 || index >= arr.Count) return (null, $"Action {index} of the '{trigger}' event does not exist.");
        if (arr[index] is not JsonObject act)
            return (null, $"Action {index} of the '{trigger}' event is not a script.");
        var ty = Prop(act, "type") is JsonValue tv && tv.TryGetValue(out string? ts) ? ts : "";
        if (!string.Equals(ty, "script", StringComparison.OrdinalIgnoreCase))
            return (null, $"Action {index} of the '{trigger}' event is not a script.");
        var script = Prop(act, "script") is JsonValue sv && sv.TryGetValue(out string? s) ? s : "";
        return string.IsNullOrWhiteSpace(script) ? (null, "The script is empty.") : (script, null);
    }

    // Event maps may differ in key casing, so fall back to a case-insensitive
    // comparison before giving up.
    private static bool TryGetTrigger(Dictionary<string, List<HmiActionDto>> events, string trigger, out List<HmiActionDto>? actions)
    {
        if (events.TryGetValue(trigger, out actions) && actions is not null) return true;
        foreach (var (k, v) in events)
            if (string.Equals(k, trigger, StringComparison.OrdinalIgnoreCase) && v is not null)
            { actions = v; return true; }
        actions = null;
        return false;
    }

    private static JsonNode? Prop(JsonObject o, string name)
    {
        foreach (var (k, v) in o)
            if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }
}
