/*
 * Edits a colour as a lowercase "#rrggbb" string, with empty meaning use Default. Picker changes
 * pass up unchanged, typed hex is normalized or dropped, and the component only raises
 * ValueChanged without holding the value itself.
 */
namespace ModbusDatalogger.Client.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;

/// <summary>Colour picker that writes back a "#RRGGBB" string (empty allowed = use default).</summary>
public partial class ColorField
{
    [Parameter] public string Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Default { get; set; } = "#000000";
    [Parameter] public bool AllowEmpty { get; set; }
    [Parameter] public string Label { get; set; } = "Colour";
    [Parameter] public string Id { get; set; }

    private bool HasValue => !string.IsNullOrWhiteSpace(Value);
    /// <summary>
    /// Falls back to Default, then black, so the picker gets a valid colour even when Value is
    /// empty or malformed.
    /// </summary>
    private string Shown => Normalize(Value) ?? Normalize(Default) ?? "#000000";

    private Task OnPick(ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString() ?? "");
    private Task OnHex(ChangeEventArgs e)
    {
        var t = e.Value?.ToString()?.Trim() ?? "";
        if (t.Length == 0)
            return AllowEmpty ? ValueChanged.InvokeAsync("") : Task.CompletedTask;
        var n = Normalize(t);
        // Invalid hex raises nothing, so the parent keeps its previous value.
        return n is null ? Task.CompletedTask : ValueChanged.InvokeAsync(n);
    }
    private Task Reset() => ValueChanged.InvokeAsync("");

    private static string Normalize(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim().TrimStart('#');
        if (!t.All(Uri.IsHexDigit) || (t.Length != 3 && t.Length != 6)) return null;
        // Short form doubles each digit, e.g. "#AbC" becomes "aabbcc" and then "#aabbcc".
        if (t.Length == 3) t = string.Concat(t.Select(c => $"{c}{c}"));
        return "#" + t.ToLowerInvariant();
    }
}
