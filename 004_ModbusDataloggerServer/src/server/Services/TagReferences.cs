using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Referential integrity for tag names: <see cref="FindAsync"/> enumerates
/// what points at a tag, <see cref="RenameAsync"/> rewrites every such
/// reference to the new name. One shared implementation so finding and
/// renaming cannot drift out of sync when a new referring feature is added.
///
/// HMI widget bindings and 3D-object bindings are rewritten by editing their
/// JSON nodes, and the system tags live as rows in the tag table instead of
/// as a device map entry. When you add a feature that names a tag, extend this.
/// </summary>
public static class TagReferences
{
    // Feeds, bindings and event expressions all read tags inside JS {…}.
    private static readonly Regex BraceRef =
        new(@"\{\s*([^{}$\s][^{}]*?)\s*\}", RegexOptions.Compiled);

    /// <summary>Object keys whose value is a comma list of tags. Only these:
    /// a loose "List pattern" on the value would start rewriting any
    /// comma-separated string a user happens to bind.</summary>
    private static readonly HashSet<string> ListProps = new(StringComparer.OrdinalIgnoreCase)
    {
        "pens", "alarmTags"
    };

    private static readonly HashSet<string> TagActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "write", "toggle"
    };

    /// <summary>One JSON reference site. The rewrite and finder agree because
    /// both go through <c>TagProperties</c>.</summary>
    private enum RefKind
    {
        Name,       // the whole string is a tag name (twinTag, write target)
        List,       // comma-separated tag names (pens, alarmTags)
        Expression, // JS, tags in {…}
    }

    /// <summary>
    /// Every object that holds a tag name somewhere in this JSON, as
    /// (parent, key, value, kind): a bare <c>*Tag</c> property naming one
    /// (twinTag, alarmTag, reasonsTag), a list (pens, alarmTags), an action
    /// target or an action value expression.
    /// </summary>
    private static IEnumerable<(JsonObject Parent, string Key, string Value, RefKind Kind)> TagProperties(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            var type = Str(o, "type");
            var isAction = type is not null && Str(o, "id") is null;
            foreach (var (key, child) in o.ToList())
            {
                if (child is JsonValue jv && jv.TryGetValue<string>(out var str) && str.Length > 0)
                {
                    if (key.EndsWith("tag", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return (o, key, str, RefKind.Name);
                    }
                    else if (ListProps.Contains(key))
                    {
                        yield return (o, key, str, RefKind.List);
                    }
                    // A command action's target is a tag, and its value
                    // expression can read tags. setvar's Value is an
                    // expression too, but its Name is a JS variable,
                    // never a tag: renaming it would break its {braces}.
                    else if (isAction && TagActions.Contains(type!)
                        && key.Equals("target", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return (o, key, str, RefKind.Name);
                    }
                    else if (isAction && key.Equals("value", StringComparison.OrdinalIgnoreCase)
                             && (TagActions.Contains(type!) || type!.Equals("setvar", StringComparison.OrdinalIgnoreCase)))
                    {
                        yield return (o, key, str, RefKind.Expression);
                    }
                }
                else if (key.Equals("bindings", StringComparison.OrdinalIgnoreCase) && child is JsonObject b)
                {
                    // Scene3d bindings: property => JS expression.
                    foreach (var (bindingKey, val) in b.ToList())
                    {
                        if (val is JsonValue bv && bv.TryGetValue<string>(out var expr) && expr.Length > 0)
                            yield return (b, bindingKey, expr, RefKind.Expression);
                    }
                }
                else
                {
                    foreach (var hit in TagProperties(child)) yield return hit;
                }
            }
        }
        else if (node is JsonArray a)
        {
            foreach (var child in a)
                foreach (var hit in TagProperties(child)) yield return hit;
        }
    }

    private static string? Str(JsonObject o, string name)
    {
        foreach (var (key, node) in o)
        {
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return node is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
            }
        }
        return null;
    }

    // ---- Find ----

    public static async Task<List<TagReferenceDto>> FindAsync(AppDbContext db, IReadOnlyCollection<string> names)
    {
        var want = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var hits = new List<TagReferenceDto>();
        if (want.Count == 0) return hits;

        foreach (var a in await db.AlarmRules.AsNoTracking()
            .Select(r => new { r.Id, r.Name, r.Tag }).ToListAsync())
        {
            if (want.Contains(a.Tag))
                hits.Add(new TagReferenceDto { Kind = "AlarmRule", Id = a.Id, Name = a.Name, Detail = "Alarm on " + a.Tag });
        }

        var oee = await db.OeeSettings.AsNoTracking().FirstOrDefaultAsync();
        if (oee is not null)
        {
            foreach (var (label, tag) in new[] { ("Running", oee.RunningTag), ("Count", oee.CountTag), ("Reject", oee.RejectTag) })
            {
                if (!string.IsNullOrEmpty(tag) && want.Contains(tag)) // null/empty = derived mode, nothing to reference
                    hits.Add(new TagReferenceDto { Kind = "Oee", Name = oee.LineName, Detail = "OEE " + label + " tag = " + tag });
            }
        }

        foreach (var p in await db.CriticalParameters.AsNoTracking().ToListAsync())
        {
            if (want.Contains(p.Tag))
                hits.Add(new TagReferenceDto { Kind = "CriticalParameter", Id = p.Id, Name = p.Label, Detail = "Critical parameter on " + p.Tag });
        }

        foreach (var s in await db.HmiScreens.AsNoTracking()
            .Select(s => new { s.Id, s.Name, s.WidgetsJson, s.ConfigJson }).ToListAsync())
        {
            foreach (var t in JsonHits(s.WidgetsJson, want).Distinct(StringComparer.OrdinalIgnoreCase))
                hits.Add(new TagReferenceDto { Kind = "HmiScreen", Id = s.Id, Name = s.Name, Detail = "HMI screen widget bound to " + t });
            foreach (var t in JsonHits(s.ConfigJson, want).Distinct(StringComparer.OrdinalIgnoreCase))
                hits.Add(new TagReferenceDto { Kind = "HmiScreen", Id = s.Id, Name = s.Name, Detail = "HMI screen event uses " + t });
        }

        foreach (var s in await db.Scenes3d.AsNoTracking()
            .Select(s => new { s.Id, s.Name, s.Json }).ToListAsync())
        {
            foreach (var t in JsonHits(s.Json, want).Distinct(StringComparer.OrdinalIgnoreCase))
                hits.Add(new TagReferenceDto { Kind = "Scene3d", Id = s.Id, Name = s.Name, Detail = "3D object bound to " + t });
        }

        return hits;
    }

    private static IEnumerable<string> JsonHits(string? json, HashSet<string> names)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(json ?? ""); } catch { yield break; }
        foreach (var hit in TagProperties(node))
        {
            foreach (var name in Names(hit))
            {
                if (names.Contains(name)) yield return name;
            }
        }
    }

    // ---- Rename ----

    /// <summary>Rewrite every config reference; returns how many were edited.</summary>
    public static async Task<int> RenameAsync(AppDbContext db, IReadOnlyDictionary<string, string> renames)
    {
        if (renames.Count == 0) return 0;
        var map = new Dictionary<string, string>(renames, StringComparer.OrdinalIgnoreCase);
        var edits = 0;

        foreach (var a in await db.AlarmRules.ToListAsync())
        {
            if (map.TryGetValue(a.Tag, out var n)) { a.Tag = n; edits++; }
        }

        var oee = await db.OeeSettings.FirstOrDefaultAsync();
        // A rename must not promote a null (derived) OEE tag to a literal name.
        if (oee is not null)
        {
            if (map.TryGetValue(oee.RunningTag ?? "", out var r)) { oee.RunningTag = r; edits++; }
            if (map.TryGetValue(oee.CountTag ?? "", out var c)) { oee.CountTag = c; edits++; }
            if (map.TryGetValue(oee.RejectTag ?? "", out var x)) { oee.RejectTag = x; edits++; }
        }

        foreach (var p in await db.CriticalParameters.ToListAsync())
        {
            if (map.TryGetValue(p.Tag, out var n)) { p.Tag = n; edits++; }
        }

        foreach (var s in await db.HmiScreens.ToListAsync())
        {
            if (RewriteJson(s.WidgetsJson, map, out var w, out var we)) { s.WidgetsJson = w; s.UpdatedAt = DateTime.UtcNow; edits += we; }
            if (RewriteJson(s.ConfigJson, map, out var c, out var ce)) { s.ConfigJson = c; s.UpdatedAt = DateTime.UtcNow; edits += ce; }
        }

        // 3D scenes live in their own table but bind the same way.
        foreach (var s in await db.Scenes3d.ToListAsync())
        {
            if (RewriteJson(s.Json, map, out var j, out var je)) { s.Json = j; s.UpdatedAt = DateTime.UtcNow; edits += je; }
        }

        // Renaming a system tag re-IDs its stored definition: the internal-
        // device tags are rows keyed by their node id, not a device map
        // entry, so without this they would stay under the old id while
        // everything else re-pointed at the new name.
        var internalDevices = await db.Devices
            .Where(d => d.Protocol == DeviceProtocol.Internal)
            .Select(d => d.Id)
            .ToListAsync();
        if (internalDevices.Count > 0)
        {
            var sysTags = await db.Tags
                .Where(t => internalDevices.Contains(t.DeviceId))
                .ToListAsync();
            foreach (var tag in sysTags)
            {
                var renamed = InternalTags.Rename(tag.NodeId, map);
                if (renamed != tag.NodeId)
                {
                    tag.NodeId = renamed;
                    tag.Version++;
                    edits++;
                }
            }
        }

        return edits;
    }

    private static bool RewriteJson(string? json, Dictionary<string, string> map, out string result, out int count)
    {
        result = json ?? "";
        count = 0;
        JsonNode? node;
        try { node = JsonNode.Parse(json ?? ""); } catch { return false; }

        foreach (var (parent, key, val, kind) in TagProperties(node).ToList())
        {
            int edits = 0;
            string updated;
            switch (kind)
            {
                case RefKind.Name:
                    if (!map.TryGetValue(val, out var renamed)) continue;
                    updated = renamed;
                    edits = 1;
                    break;
                case RefKind.List:
                {
                    var parts = val.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (map.TryGetValue(parts[i].Trim(), out var r)) { parts[i] = r; edits++; }
                    }
                    updated = string.Join(",", parts);
                    break;
                }
                default: // JS: only {ref} tag refs; every other character left untouched
                    updated = BraceRef.Replace(val, m =>
                    {
                        if (!map.TryGetValue(m.Groups[1].Value, out var n)) return m.Value;
                        edits++;
                        return "{" + n + "}";
                    });
                    break;
            }
            if (edits == 0) continue;
            parent[key] = updated;
            count += edits;
        }
        if (count == 0) return false;

        result = node!.ToJsonString();
        return true;
    }

    /// <summary>The tag names carried by one reference hit.</summary>
    private static IEnumerable<string> Names((JsonObject Parent, string Key, string Value, RefKind Kind) r)
    {
        return r.Kind switch
        {
            RefKind.Name => new[] { r.Value },
            RefKind.List => r.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => BraceRef.Matches(r.Value).Select(m => m.Groups[1].Value),
        };
    }
}
