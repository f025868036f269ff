using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

public partial class HmiBuilder : ComponentBase, IAsyncDisposable
{
    // ═══════════════ Rail vocabulary ═══════════════
    static readonly (string Key, string Label, string Icon)[] LeftTabs =
    {
        ("screens", "Screens", "screen"), ("components", "Components", "grid"),
        ("layers", "Layers", "layers"), ("tags", "Tags", "tag"),
    };
    static readonly string[] Handles = { "nw", "n", "ne", "e", "se", "s", "sw", "w" };
    static readonly JsonSerializerOptions Jopt = new();
    // Web profile: the screen payload is camelCase while the client's records
    // are PascalCase, so read it case-insensitively.
    static readonly JsonSerializerOptions WebOpt = new(JsonSerializerDefaults.Web);
    // Alignment ops: icon key, axis (true = horizontal), mode (0 = minimum
    // edge, 1 = centre, 2 = maximum edge) and label.
    static readonly AlignOp[] AlignOps =
    {
        new("align-left", true, 0, "left"), new("align-hcenter", true, 1, "centre"),
        new("align-right", true, 2, "right"), new("align-top", false, 0, "top"),
        new("align-vcenter", false, 1, "middle"), new("align-bottom", false, 2, "bottom"),
    };
    // Colours that read as alarm colours; compared case-insensitively.
    static readonly HashSet<string> AlarmColors = new(StringComparer.OrdinalIgnoreCase)
        { "#D32F2F", "#F28C28", "#F2D024", "#C061CB", "#F05A57", "#EF4444", "#FF0000", "#F44336" };

    // ── Snapping: the smallest offset from any of these edges to a target within
    // the threshold, with the target it lands on. Ties keep the first found.
    static (double Delta, double At)? NearestSnap(double[] mine, List<double> targets, double threshold)
    {
        (double, double)? best = null;
        foreach (var m in mine)
            foreach (var t in targets)
            {
                var d = t - m;
                if (Math.Abs(d) <= threshold && (best is null || Math.Abs(d) < Math.Abs(best.Value.Item1)))
                    best = (d, t);
            }
        return best;
    }

    // ── Audit rules that read the bound tag's alarm config: the limit of the
    // first rule whose condition is one of these types, else null.
    static double? RuleLimit(string[] types, IEnumerable<AlarmRule> rules)
        => rules.FirstOrDefault(r => types.Contains(r.ConditionType, StringComparer.OrdinalIgnoreCase))?.Limit;
    sealed record FindHit(int ScreenId, string Screen, string Kind, string WidgetId, string Widget, string Where);
    record AlignOp(string Icon, bool Horizontal, int Mode, string Name);
    sealed record Problem(string Severity, HmiWidget Widget, string Message);
    readonly record struct PreviewR(HmiWidget W, double? Value, string Text, string Quality, bool Ghost, bool Blink);
}
