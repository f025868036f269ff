/*
 * Builds an .xlsx workbook in memory from pivoted report data and returns its bytes. The first
 * sheet stacks optional banner rows (company, title, header text, generation time) above the
 * table. Those banners are merged across the table width. The header row goes below them, then one
 * row per timestamp. A second sheet lists key/value facts about the export. The optional watermark
 * is applied last, once both sheets exist, and then the workbook is saved to a byte array.
 */
namespace ModbusDatalogger.Server.Helpers;

using ClosedXML.Excel;
using ModbusDatalogger.Server.Models.DTOs;
using System;
using System.IO;

/// <summary>Generates branded Excel (.xlsx) reports with a Data sheet and a Summary sheet using ClosedXML.</summary>
public static class ExcelReportGenerator
{
    /// <summary>
    /// A null settings argument falls back to a default settings object, so every branding option
    /// takes its default and the rest of the method never has to check for null.
    /// </summary>
    public static byte[] Generate(ReportPivotDto data, ReportSettingsDto? settings = null)
    {
        settings ??= new ReportSettingsDto();
        using var wb = new XLWorkbook();

        // ---------------- DATA sheet ----------------
        var ws = wb.Worksheets.Add("Data Report");
        // One timestamp column plus one column per tag; with 3 tags this is 4, so each banner row
        // below is merged across A to D to match the table width.
        int totalCols = data.Tags.Count + 1;
        int row = 1;

        if (!string.IsNullOrWhiteSpace(settings.CompanyName))
        {
            var c = ws.Cell(row, 1);
            c.Value = settings.CompanyName;
            c.Style.Font.Bold = true;
            c.Style.Font.FontSize = 14;
            // Merging across totalCols makes the banner line span the same width as the data table
            // beneath it.
            ws.Range(row, 1, row, totalCols).Merge();
            row++;
        }
        var titleCell = ws.Cell(row, 1);
        // If no title is set, a fixed default title is used, and the Summary sheet uses the same
        // fallback.
        titleCell.Value = string.IsNullOrWhiteSpace(settings.Title) ? "Torroria SENTRIQ Report" : settings.Title;
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 12;
        ws.Range(row, 1, row, totalCols).Merge();
        row++;

        if (!string.IsNullOrWhiteSpace(settings.HeaderText))
        {
            ws.Cell(row, 1).Value = settings.HeaderText;
            ws.Range(row, 1, row, totalCols).Merge();
            row++;
        }

        if (settings.ShowGeneratedTimestamp)
        {
            ws.Cell(row, 1).Value = $"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC";
            ws.Cell(row, 1).Style.Font.Italic = true;
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
            ws.Range(row, 1, row, totalCols).Merge();
            row++;
        }

        // The logo sits in row 1, one column past the table, so it never covers banner text or
        // data.
        if (!string.IsNullOrEmpty(settings.LogoBase64))
        {
            try
            {
                using var ms = new MemoryStream(Convert.FromBase64String(settings.LogoBase64));
                var pic = ws.AddPicture(ms).MoveTo(ws.Cell(1, totalCols + 1));
                // A logo wider than 220 px is scaled down to 220 px; a 440 px image gets factor
                // 0.5. Any decode or image error is swallowed, and the report is produced without
                // a logo.
                if (pic.Width > 220) pic.Scale(220.0 / pic.Width);
            }
            catch { /* skip unreadable logo */ }
        }

        // Adds one blank spacer row after the banners. For example, company, title and timestamp
        // fill rows 1 to 3, row becomes 4, and the header lands on row 5.
        int headerRow = row + 1;
        ws.Cell(headerRow, 1).Value = "Timestamp (UTC)";
        for (int i = 0; i < data.Tags.Count; i++)
        {
            string tag = data.Tags[i];
            // A unit is appended in parentheses only when the tags dictionary has a non-empty
            // entry; otherwise the header is the bare tag name.
            string unitStr = data.Units.TryGetValue(tag, out var u) && !string.IsNullOrEmpty(u) ? $" ({u})" : "";
            ws.Cell(headerRow, i + 2).Value = tag + unitStr;
        }

        var headerRange = ws.Range(headerRow, 1, headerRow, totalCols);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.DarkSlateGray;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        for (int r = 0; r < data.Rows.Count; r++)
        {
            var pivotRow = data.Rows[r];
            int excelRow = headerRow + 1 + r;
            // The timestamp is written as formatted text rather than an Excel date value.
            ws.Cell(excelRow, 1).Value = pivotRow.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
            for (int c = 0; c < data.Tags.Count; c++)
            {
                // A tag that is missing from the row, or whose value is null, leaves its cell
                // empty instead of writing zero.
                if (pivotRow.Values.TryGetValue(data.Tags[c], out double? val) && val.HasValue)
                {
                    ws.Cell(excelRow, c + 2).Value = val.Value;
                }
            }
        }

        ws.Columns().AdjustToContents();
        // Freezing through the header row keeps the banners and column titles visible while
        // scrolling.
        ws.SheetView.FreezeRows(headerRow);

        if (!string.IsNullOrWhiteSpace(settings.FooterText)) ws.PageSetup.Footer.Left.AddText(settings.FooterText);
        if (settings.ShowPageNumbers)
        {
            var r = ws.PageSetup.Footer.Right;
            r.AddText("Page ");
            r.AddText(XLHFPredefinedText.PageNumber);
            r.AddText(" of ");
            r.AddText(XLHFPredefinedText.NumberOfPages);
        }
        // The company name is repeated in the printed page header as well as in the first banner
        // row.
        if (!string.IsNullOrWhiteSpace(settings.CompanyName)) ws.PageSetup.Header.Center.AddText(settings.CompanyName);

        // ---------------- SUMMARY sheet ----------------
        var sum = wb.Worksheets.Add("Summary");
        int sr = 1;
        // Each call writes one label/value pair on the current Summary row and advances sr, so the
        // rows appear in call order.
        void Kv(string key, XLCellValue val)
        {
            sum.Cell(sr, 1).Value = key;
            sum.Cell(sr, 2).Value = val;
            sr++;
        }
        if (!string.IsNullOrWhiteSpace(settings.CompanyName)) Kv("Company", settings.CompanyName);
        Kv("Report", string.IsNullOrWhiteSpace(settings.Title) ? "Torroria SENTRIQ Report" : settings.Title);
        // This line is always written, whatever ShowGeneratedTimestamp says, and it takes its own
        // UtcNow reading.
        Kv("Report Generated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC"));
        Kv("Total Timestamps", data.TotalCount);
        Kv("Exported Rows", data.Rows.Count);
        Kv("Registers", string.Join(", ", data.Tags));
        sum.Column(1).Style.Font.Bold = true;
        sum.Columns().AdjustToContents();

        // The watermark runs after both sheets are filled, so it sees the finished workbook.
        ReportWatermark.ApplyExcel(wb, settings.Watermark);

        using var ms2 = new MemoryStream();
        wb.SaveAs(ms2);
        return ms2.ToArray();
    }
}
