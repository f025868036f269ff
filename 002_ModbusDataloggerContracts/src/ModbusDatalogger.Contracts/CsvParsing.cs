using System;
using System.Collections.Generic;

namespace ModbusDatalogger.Contracts;

/// <summary>A parsed CSV data record: random access by column name, with the source
/// line number for error reporting.</summary>
public sealed class CsvRecord
{
    /// <summary>Column values keyed by header name (case-insensitive).</summary>
    public Dictionary<string, string> Cells { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Source line number of the record.</summary>
    public int Line { get; init; }

    /// <summary>True when the column exists in this file at all.</summary>
    public bool Has(string column) => Cells.ContainsKey(column);

    /// <summary>Trimmed value, or "" when the column is absent.</summary>
    public string Get(string column) => Cells.TryGetValue(column, out string? v) ? v.Trim() : "";
}
