using System.Net.Http.Json;
using System.Text.Json;

namespace ModbusDatalogger.Client.Services;

/// <summary>One uploaded file's metadata. It never carries content over the wire.</summary>
public class AssetInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public JsonElement? Meta { get; set; }

    /// <summary>True when the asset's own metadata records using this extension.</summary>
    public bool UsesExtension(string name) =>
        Meta is { ValueKind: JsonValueKind.Object } m
        && m.TryGetProperty("extensionsUsed", out var el)
        && el.ValueKind == JsonValueKind.Array
        && el.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String
                                        && (e.GetString() ?? "").Contains(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One saved revision of an asset, as the asset-history list shows it.</summary>
public class RevisionSummary
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public string? SavedBy { get; set; }
    public long Size { get; set; }
}

public class RevisionDoc
{
    public long Id { get; set; }
    public int DocId { get; set; }
    public string DocType { get; set; } = "";
    public string Name { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public string? SavedBy { get; set; }
}
