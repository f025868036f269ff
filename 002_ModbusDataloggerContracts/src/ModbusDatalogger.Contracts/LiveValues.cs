using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>
/// Live value of one tag as published to subscribers.
/// Wire format:
/// <code>{ "i": tagId, "v": value, "t": epochMs, "q": 192|64|0, "s"?: "text" }</code>
/// Quality bits follow OPC semantics: 192 Good · 64 Stale · 0 Bad.
/// </summary>
public sealed class LiveValueDto
{
    [JsonPropertyName("i")] public int Id { get; set; }
    [JsonPropertyName("v"), JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double Value { get; set; }
    [JsonPropertyName("t")] public long Ts { get; set; }
    [JsonPropertyName("q")] public byte Quality { get; set; }
    [JsonPropertyName("s"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; set; }
}

/// <summary>Identifying metadata of a tag, so subscribers can label values.</summary>
public sealed class LiveTagInfoDto
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
}

/// <summary>
/// Envelope of live values.
/// A full snapshot has <see cref="Full"/>=true and carries <see cref="Tags"/>; a delta
/// has <see cref="Full"/>=false and carries only changed values.
/// </summary>
public sealed class LiveDeltaDto
{
    public long Seq { get; set; }
    public bool Full { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<LiveTagInfoDto>? Tags { get; set; }
    [JsonPropertyName("v")] public List<LiveValueDto> Values { get; set; } = new();
}

/// <summary>Wire constants + text mapping of the quality byte.</summary>
public static class LiveQuality
{
    public const byte Good = 192, Stale = 64, Bad = 0;

    public static string ToText(byte q) => q switch { Good => "Good", Stale => "Stale", _ => "Bad" };
    public static byte FromText(string? q) => q switch { "Good" => Good, "Stale" => Stale, _ => Bad };
}
