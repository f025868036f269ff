/*
 * Pairs a version string with a tag list, both initialized empty so missing JSON properties leave
 * them non-null.
 */
using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>Whole-catalog export/import shape (→ JSON).</summary>
public class TagCatalogDto
{
    public string Version { get; set; } = "";
    public List<TagCatalogItem> Tags { get; set; } = [];
}
