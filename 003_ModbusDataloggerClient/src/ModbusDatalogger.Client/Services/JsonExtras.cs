using System.Text.Json;

namespace ModbusDatalogger.Client.Services;

/// <summary>Typed reads of loose JSON properties (e.g. a node binding's extra parameters); null when absent or of another kind.</summary>
public static class JsonExtras
{
    public static string? S(this IReadOnlyDictionary<string, JsonElement> x, string key) =>
        x.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static double? D(this IReadOnlyDictionary<string, JsonElement> x, string key) =>
        x.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    public static bool? B(this IReadOnlyDictionary<string, JsonElement> x, string key) =>
        x.TryGetValue(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
}
