/*
 * Plain entity holding report title, text, display toggles and an optional logo, with defaults
 * that apply until values are assigned.
 */
namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Header/footer/logo a generated PDF report shows — single row.
/// </summary>
public class ReportSettings
{
    /// <summary>
    /// Starts at 1 rather than 0.
    /// </summary>
    public int Id { get; set; } = 1;
    public string Title { get; set; } = "Modbus Datalogger Report";
    public string CompanyName { get; set; } = "";
    public string HeaderText { get; set; } = "";
    public string FooterText { get; set; } = "";
    public bool ShowGeneratedTimestamp { get; set; } = true;
    public bool ShowFilterSummary { get; set; } = true;
    public bool ShowPageNumbers { get; set; } = true;
    public string? LogoBase64 { get; set; }
    public string? LogoMimeType { get; set; }
    /// <summary>
    /// Set to UTC at object construction; nothing here refreshes it on later edits.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
