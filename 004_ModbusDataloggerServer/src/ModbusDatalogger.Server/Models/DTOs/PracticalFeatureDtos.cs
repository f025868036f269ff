using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

// Report filter — accepted by the historical export endpoints.
public class ReportFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate   { get; set; }
    public List<string>? TagNames { get; set; }
    public int? ConnectionId { get; set; }
    public string Aggregation      { get; set; } = "raw"; // raw | 1m | 15m | 1h
    public string AggregateFunction { get; set; } = "avg"; // avg | min | max | sum
    public int Page     { get; set; } = 1;
    public int PageSize { get; set; } = 100;
}

// Report settings.
//
// LogoBase64 / LogoMimeType carry an uploaded logo end to end: the bytes are
// uploaded once by the Settings page, persisted base64, and shipped to the
// report endpoints on every render so CSV/XLSX/PDF all show the same picture
// without re-uploading it with each export.
public class ReportSettingsDto
{
    [MaxLength(150)] public string Title {get;set;} = "Torroria SENTRIQ Report";
    [MaxLength(150)] public string CompanyName {get;set;} = "";
    [MaxLength(300)] public string HeaderText {get;set;} = "";
    [MaxLength(300)] public string FooterText {get;set;} = "";
    public bool ShowGeneratedTimestamp {get;set;} = true;
    public bool ShowFilterSummary {get;set;} = true;
    public bool ShowPageNumbers { get; set; } = true;
    /// <summary>Base64-encoded image bytes. Null when no logo is set.</summary>
    public string? LogoBase64 { get; set; }
    /// <summary>e.g. image/png, image/jpeg, image/gif, image/bmp.</summary>
    public string? LogoMimeType { get; set; }
    /// <summary>
    /// Optional diagonal 'CONFIDENTIAL' / 'DRAFT' / 'INTERNAL USE ONLY' style
    /// watermark the PDF report stamps behind every page. Blank / null = none.
    /// </summary>
    public string? Watermark { get; set; }
}

// One row in a long-format export (the raw vocabulary every analytics tool
// expects: timestamp, tag, value, unit). Raw and scaled are both carried so
// the same row serves PLC-level forensics and engineering-units reporting
// without a second column round-trip.
public class ReportDataRow
{
    public long Id { get; set; }
    public string TagName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double RawValue { get; set; }
    public double ScaledValue { get; set; }
    public DateTime Timestamp { get; set; }
}

// One row in a wide-format (pivot) export: one row per timestamp, one column
// per tag. This is the shape an engineer actually wants to eyeball in a
// spreadsheet - every measurement at a given instant on the same row.
public class ReportPivotRow
{
    public DateTime Timestamp { get; set; }
    /// <summary>Column name -> value; absent key = no sample for that tag at this instant.</summary>
    public Dictionary<string, double?> Values { get; set; } = new();
}
