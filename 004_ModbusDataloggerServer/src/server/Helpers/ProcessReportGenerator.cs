/*
 * Turns a ProcessReportDto into a finished report, either a PDF built with iText or an Excel
 * workbook built with ClosedXML, and returns it as bytes from an in-memory stream. Both formats
 * share Period, Plant (UTC to plant time) and StatusText, so the status keys "ok", "warn" and
 * "bad" read the same in each. The PDF path hands headers, notes, tables and cells to
 * ProductionReportGenerator, adds key figures, sections, hourly log, alarms and notes in that
 * order, then stamps a footer on each page and applies the watermark. The Excel path fills a
 * "Report" sheet, adds "Hourly" and "Alarms" sheets only when that data is present, and applies
 * the watermark before saving.
 */
using ClosedXML.Excel;
using iText.IO.Font.Constants;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Helpers;

/// <summary>
/// Generates PDF and Excel reports. Layout everywhere: period, description, key figures with status
/// lines underneath so the figure itself stays legible, sections, then the hourly log and the alarms.
/// </summary>
public static class ProcessReportGenerator
{
    /// <summary>
    /// Both ends are shown in plant time, but the duration comes from the UTC difference with
    /// format 0.#, so From 06:00 and To 18:30 UTC gives "12.5 h" and a full day gives "24 h".
    /// </summary>
    public static string Period(ProcessReportDto r) => $"{Plant(r.From):yyyy-MM-dd HH:mm} to {Plant(r.To):yyyy-MM-dd HH:mm} ({(r.To - r.From).TotalHours:0.#} h)";

    /// <summary>
    /// SpecifyKind relabels the value as UTC whatever its Kind, so Local or Unspecified inputs are
    /// treated as UTC and ConvertTimeFromUtc does not reject a Local value.
    /// </summary>
    private static DateTime Plant(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), ProductionCalendar.PlantZone);

    // iText's standard fonts are Latin-1 only, so the few non-ASCII characters used in
    // specification text are swapped for ASCII equivalents.
    private static string Safe(string? s) => (s ?? "").Replace("≥", ">=").Replace("≤", "<=").Replace("→", "to").Replace("–", "-");

    /// <summary>
    /// Any other key, including "none", maps to an empty string, which leaves the status blank in
    /// both formats.
    /// </summary>
    private static string StatusText(string s) => s switch { "ok" => "OK", "warn" => "ATTENTION", "bad" => "OUT OF LIMIT", _ => "" };

    // ------------------------------------------------------------------ PDF

    private static readonly DeviceRgb Warn = new(242, 140, 40);
    /// <summary>
    /// Used for key-figure labels and as the fallback colour for status text with no mapped colour.
    /// </summary>
    private static readonly DeviceRgb Muted = new(120, 124, 130);

    /// <summary>
    /// Returns null for unknown keys; callers fall back to Accent for key-figure borders and Muted
    /// for status text.
    /// </summary>
    private static DeviceRgb? StatusColor(string s) => s switch { "ok" => ProductionReportGenerator.Pass, "warn" => Warn, "bad" => ProductionReportGenerator.Fail, _ => null };

    public static byte[] Pdf(ProcessReportDto r, ReportSettingsDto branding)
    {
        // ms is read only after the inner using blocks close the PdfDocument, which completes the
        // file; MemoryStream.ToArray still works once the stream is closed.
        using var ms = new MemoryStream();
        // The Document is created with immediate flushing off, so pages stay open until Footer
        // draws on them; Footer therefore runs inside these blocks.
        using (var pdf = new PdfDocument(new PdfWriter(ms)))
        using (var doc = new Document(pdf, PageSize.A4, false))
        {
            // Margins are top, right, bottom, left; the 54-point bottom margin keeps body text
            // clear of the footer drawn between y 21 and 40.
            doc.SetMargins(36, 36, 54, 36);
            var bold = PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD);
            var font = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);

            ProductionReportGenerator.Header(doc, branding, r.Title, bold, font);
            ProductionReportGenerator.Note(doc, font, "Reporting period: " + Period(r));
            // HeaderText and Description pass through Safe because the standard fonts cannot
            // render the replaced characters.
            if (!string.IsNullOrWhiteSpace(branding.HeaderText)) ProductionReportGenerator.Note(doc, font, Safe(branding.HeaderText));
            ProductionReportGenerator.Note(doc, font, Safe(r.Description));

            if (r.Kpis.Count > 0)
            {
                // One equal-width column per key figure, all in a single row; with four figures
                // each gets a quarter of the page width.
                var grid = new Table(UnitValue.CreatePercentArray([.. Enumerable.Repeat(1f, r.Kpis.Count)])).UseAllAvailableWidth().SetMarginTop(8).SetMarginBottom(4);
                foreach (var k in r.Kpis)
                {
                    // Unknown statuses keep the neutral Accent border so the tile still has a left
                    // stripe.
                    var accent = StatusColor(k.Status) ?? ProductionReportGenerator.Accent;
                    var cell = new Cell().SetBorder(Border.NO_BORDER).SetBorderLeft(new SolidBorder(accent, 3)).SetBackgroundColor(ProductionReportGenerator.Zebra).SetPadding(5);
                    cell.Add(new Paragraph(k.Label).SetFont(font).SetFontSize(7).SetFontColor(Muted).SetMargin(0));
                    // Trim drops the trailing space when Unit is empty, so "12.5" with no unit
                    // prints as "12.5".
                    cell.Add(new Paragraph((k.Text + " " + k.Unit).Trim()).SetFont(bold).SetFontSize(12).SetMargin(0));
                    // Only "none" suppresses the status line; any other unrecognised key still
                    // adds a paragraph, which is empty.
                    if (k.Status != "none") cell.Add(new Paragraph(StatusText(k.Status)).SetFont(bold).SetFontSize(6.5f).SetFontColor(accent).SetMargin(0));
                    grid.AddCell(cell);
                }
                doc.Add(grid);
            }

            foreach (var section in r.Sections)
            {
                ProductionReportGenerator.Section(doc, section.Title, bold);
                // Relative widths 4.2 : 1.8 : 3 : 1.6 for parameter, value, specification and
                // status.
                var t = ProductionReportGenerator.Table(4.2f, 1.8f, 3f, 1.6f);
                foreach (var h in new[] { "Parameter", "Value", "Specification", "Status" }) ProductionReportGenerator.HeadCell(t, h, bold);
                var i = 0;
                foreach (var row in section.Rows)
                {
                    // The post-increment shades the second, fourth and later odd-indexed rows,
                    // leaving the first row white.
                    DeviceRgb? zebra = i++ % 2 == 1 ? ProductionReportGenerator.Zebra : null;
                    // A non-empty tag is appended after two spaces in parentheses, e.g. "Pressure
                    // (PT101)".
                    ProductionReportGenerator.Cell(t, Safe(row.Label) + (string.IsNullOrEmpty(row.Tag) ? "" : "  (" + row.Tag + ")"), font, zebra);
                    ProductionReportGenerator.Cell(t, (row.Text + " " + row.Unit).Trim(), bold, zebra);
                    ProductionReportGenerator.Cell(t, Safe(row.Spec), font, zebra);
                    // Built inline so the text takes the status colour, or Muted if none; a white
                    // background on unshaded rows keeps the striping consistent.
                    t.AddCell(new Cell().Add(new Paragraph(StatusText(row.Status)).SetFont(bold).SetFontSize(7.5f).SetFontColor(StatusColor(row.Status) ?? Muted)).SetBackgroundColor(zebra ?? ColorConstants.WHITE).SetPadding(3));
                }
                doc.Add(t);
            }

            // The hourly section depends on configured columns, not on data: with columns but no
            // hours a short note replaces the table.
            if (r.HourlyColumns.Count > 0)
            {
                ProductionReportGenerator.Section(doc, "Hourly log", bold);
                if (r.Hours.Count == 0)
                {
                    ProductionReportGenerator.Note(doc, font, "No samples in this period.");
                }
                else
                {
                    // The first column carries the timestamp; the rest get equal width.
                    var widths = new[] { 1.6f }.Concat(r.HourlyColumns.Select(_ => 1f)).ToArray();
                    // With three hourly columns the widths become 1.6, 1, 1, 1.
                    var t = ProductionReportGenerator.Table(widths);
                    ProductionReportGenerator.HeadCell(t, "Hour", bold);
                    foreach (var c in r.HourlyColumns) ProductionReportGenerator.HeadCell(t, string.IsNullOrEmpty(c.Unit) ? c.Label : c.Label + " (" + c.Unit + ")", bold);
                    var i = 0;
                    foreach (var hour in r.Hours)
                    {
                        DeviceRgb? zebra = i++ % 2 == 1 ? ProductionReportGenerator.Zebra : null;
                        ProductionReportGenerator.Cell(t, Plant(hour.Start).ToString("MM-dd HH:mm"), bold, zebra);
                        // Values are matched to columns by position, so each hour's Values must
                        // hold at least HourlyColumns.Count entries or indexing throws.
                        for (var c = 0; c < r.HourlyColumns.Count; c++) ProductionReportGenerator.Cell(t, ProcessReportService.Format(hour.Values[c], r.HourlyColumns[c].Decimals), font, zebra);
                    }
                    doc.Add(t);
                }
            }

            if (r.HasAlarmSection)
            {
                ProductionReportGenerator.Section(doc, "Alarms", bold);
                // An empty AlarmsByPriority yields an empty "By priority" value rather than
                // omitting the line.
                ProductionReportGenerator.KeyValues(doc, font, bold,
                    ("Alarms raised", r.AlarmsRaised.ToString("N0")),
                    ("By priority", string.Join("  ·  ", r.AlarmsByPriority.Select(kv => $"{kv.Key} {kv.Value}"))));
                if (r.TopAlarms.Count > 0)
                {
                    var t = ProductionReportGenerator.Table(6f, 1.2f);
                    ProductionReportGenerator.HeadCell(t, "Most frequent alarms", bold);
                    ProductionReportGenerator.HeadCell(t, "Count", bold);
                    foreach (var a in r.TopAlarms)
                    {
                        ProductionReportGenerator.Cell(t, a.Name, font);
                        ProductionReportGenerator.Cell(t, a.Count.ToString(), bold);
                    }
                    doc.Add(t);
                }
                if (r.AlarmEvents.Count > 0)
                {
                    var t = ProductionReportGenerator.Table(2.3f, 1.2f, 6f);
                    foreach (var h in new[] { "Raised", "Priority", "Alarm" }) ProductionReportGenerator.HeadCell(t, h, bold);
                    foreach (var a in r.AlarmEvents)
                    {
                        ProductionReportGenerator.Cell(t, Plant(a.Timestamp).ToString("MM-dd HH:mm:ss"), font);
                        ProductionReportGenerator.Cell(t, a.Priority, bold);
                        // Without a message the text falls back to rule, tag and value to two
                        // decimals, e.g. "High level (LT1 = 3.14)" for 3.14159.
                        ProductionReportGenerator.Cell(t, Safe(string.IsNullOrEmpty(a.Message) ? $"{a.RuleName} ({a.Tag} = {a.Value:0.##})" : a.RuleName + ": " + a.Message), font);
                    }
                    doc.Add(t);
                    // AlarmEvents can hold fewer entries than AlarmsRaised; with 250 raised and
                    // 100 listed the note reads "Showing the latest 100 of 250 alarms".
                    if (r.AlarmsRaised > r.AlarmEvents.Count) ProductionReportGenerator.Note(doc, font, $"Showing the latest {r.AlarmEvents.Count} of {r.AlarmsRaised} alarms. The full journal is on the Alarms page.");
                }
            }

            if (r.Notes.Count > 0)
            {
                ProductionReportGenerator.Section(doc, "Notes", bold);
                foreach (var n in r.Notes) ProductionReportGenerator.Note(doc, font, Safe(n));
            }

            // Must run before the Document is disposed, while every page can still be drawn on.
            Footer(pdf, doc, font, branding, r);
        }
        return ms.ToArray();
    }

    private static void Footer(PdfDocument pdf, Document doc, PdfFont font, ReportSettingsDto s, ProcessReportDto r)
    {
        // Flush lays out all pending content so the page count used in "Page n of N" is final.
        doc.Flush();
        var pages = pdf.GetNumberOfPages();
        var footer = string.IsNullOrWhiteSpace(s.FooterText) ? "Torroria SENTRIQ" : Safe(s.FooterText);
        // The credit line passes through Safe because the report title and generator name may hold
        // characters the standard font lacks.
        var credit = Safe($"{r.Title} · {Period(r)} · generated by {r.GeneratedBy}");
        for (var n = 1; n <= pages; n++)
        {
            var page = pdf.GetPage(n);
            var size = page.GetPageSize();
            // Room left for the two left-hand lines: page width minus the 36-point margin minus
            // 100 points kept for the page number, e.g. about 459 points on A4.
            var width = size.GetWidth() - 36 - 100;
            var canvas = new PdfCanvas(page);
            // Rule line at y 40 spanning the margins, above the footer text.
            canvas.SetStrokeColor(new DeviceRgb(220, 223, 228)).SetLineWidth(0.5f).MoveTo(36, 40).LineTo(size.GetWidth() - 36, 40).Stroke();
            canvas.BeginText().SetFontAndSize(font, 7).SetFillColor(ColorConstants.GRAY).MoveText(36, 30).ShowText(Fit(footer, font, 7, width)).EndText();
            canvas.BeginText().SetFontAndSize(font, 7).SetFillColor(ColorConstants.GRAY).MoveText(36, 21).ShowText(Fit(credit, font, 7, width)).EndText();
            // The page number starts 86 points from the right edge, inside the 100 points excluded
            // from the footer width.
            canvas.BeginText().SetFontAndSize(font, 7).SetFillColor(ColorConstants.GRAY).MoveText(size.GetWidth() - 36 - 50, 30).ShowText($"Page {n} of {pages}").EndText();
            canvas.Release();
        }
        // The watermark is applied after the footers, once all pages exist.
        ReportWatermark.ApplyPdf(pdf, s.Watermark);
    }

    // Trims a string to the available width, so the footer shortens rather than running
    // under the page number.
    private static string Fit(string text, PdfFont font, float size, float width)
    {
        // Text that already fits is returned unchanged and gains no ellipsis.
        if (font.GetWidth(text, size) <= width) return text;
        while (text.Length > 1 && font.GetWidth(text + "...", size) > width) text = text[..^1];
        // TrimEnd avoids a space before the ellipsis when the cut lands after a word.
        return text.TrimEnd() + "...";
    }

    // ---------------------------------------------------------------- Excel

    public static byte[] Excel(ProcessReportDto r, ReportSettingsDto branding)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Report");
        // row is a running cursor; each block writes from it and advances it, and the extra
        // increments leave a blank spacer row between blocks.
        var row = 1;
        if (!string.IsNullOrWhiteSpace(branding.CompanyName))
        {
            ws.Cell(row, 1).Value = branding.CompanyName;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 13;
            row++;
        }
        ws.Cell(row, 1).Value = r.Title;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 15;
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#000028");
        row++;
        ws.Cell(row++, 1).Value = "Reporting period: " + Period(r);
        if (!string.IsNullOrWhiteSpace(branding.HeaderText)) ws.Cell(row++, 1).Value = branding.HeaderText;
        // GeneratedAt appears only in the workbook, not in the PDF body.
        ws.Cell(row, 1).Value = $"Generated {Plant(r.GeneratedAt):yyyy-MM-dd HH:mm:ss} by {r.GeneratedBy}";
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
        // Skips one row so a blank line separates the heading from the first table.
        row += 2;

        if (r.Kpis.Count > 0)
        {
            Head(ws, row, "Key figures", "Value", "Unit", "Status");
            row++;
            foreach (var k in r.Kpis)
            {
                ws.Cell(row, 1).Value = k.Label;
                // Key figures are written as the preformatted text, while section rows below get a
                // numeric Value.
                ws.Cell(row, 2).Value = k.Text;
                ws.Cell(row, 3).Value = k.Unit;
                StatusCell(ws.Cell(row, 4), k.Status);
                row++;
            }
            row++;
        }

        foreach (var section in r.Sections)
        {
            Head(ws, row, section.Title, "Value", "Unit", "Status", "Specification", "Tag", "Samples");
            row++;
            foreach (var x in section.Rows)
            {
                ws.Cell(row, 1).Value = x.Label;
                // Null, NaN or infinite values become "N/A"; finite ones are rounded to six
                // places, so 0.30000000000000004 is stored as 0.3.
                if (x.Value is not null && double.IsFinite(x.Value.Value)) ws.Cell(row, 2).Value = Math.Round(x.Value.Value, 6);
                else ws.Cell(row, 2).Value = "N/A";
                ws.Cell(row, 3).Value = x.Unit;
                StatusCell(ws.Cell(row, 4), x.Status);
                ws.Cell(row, 5).Value = x.Spec;
                ws.Cell(row, 6).Value = x.Tag;
                ws.Cell(row, 7).Value = x.Samples;
                row++;
            }
            row++;
        }

        foreach (var n in r.Notes) ws.Cell(row++, 1).Value = n;
        ws.Columns().AdjustToContents();
        // After autofit, column 1 is widened to at least 44 so long labels and the title line have
        // room.
        ws.Column(1).Width = Math.Max(ws.Column(1).Width, 44);
        // Each sheet gets its own print header, footer and landscape setup, since ClosedXML page
        // setup is per worksheet.
        Footer(ws, branding, r.Title);

        if (r.HourlyColumns.Count > 0)
        {
            var hw = wb.Worksheets.Add("Hourly");
            hw.Cell(1, 1).Value = "Hour (plant time)";
            for (var c = 0; c < r.HourlyColumns.Count; c++)
            {
                var col = r.HourlyColumns[c];
                hw.Cell(1, c + 2).Value = string.IsNullOrEmpty(col.Unit) ? col.Label : col.Label + " (" + col.Unit + ")";
            }
            // The styled header spans the timestamp column plus one column per hourly series.
            StyleHead(hw.Range(1, 1, 1, r.HourlyColumns.Count + 1));
            var n = 2;
            foreach (var hour in r.Hours)
            {
                // Stored as a real date value so Excel can sort and filter it; in the format code,
                // "mm" after "hh" means minutes.
                hw.Cell(n, 1).Value = Plant(hour.Start);
                hw.Cell(n, 1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
                for (var c = 0; c < r.HourlyColumns.Count; c++)
                {
                    var v = hour.Values[c];
                    // Missing or non-finite values leave the cell empty here, unlike the "N/A"
                    // text on the Report sheet.
                    if (v is not null && double.IsFinite(v.Value))
                    {
                        hw.Cell(n, c + 2).Value = Math.Round(v.Value, 6);
                        // Decimals drives the number format: 0 gives "#,##0" and 2 gives
                        // "#,##0.00".
                        hw.Cell(n, c + 2).Style.NumberFormat.Format = r.HourlyColumns[c].Decimals == 0 ? "#,##0" : "#,##0." + new string('0', r.HourlyColumns[c].Decimals);
                    }
                }
                n++;
            }
            hw.Columns().AdjustToContents();
            hw.SheetView.FreezeRows(1);
            Footer(hw, branding, r.Title);
        }

        if (r.HasAlarmSection)
        {
            var aw = wb.Worksheets.Add("Alarms");
            aw.Cell(1, 1).Value = "Alarms raised";
            aw.Cell(1, 2).Value = r.AlarmsRaised;
            var n = 2;
            // Priority counts fill rows 2 onward under the total, then one blank row separates
            // them from the event table.
            foreach (var (p, c) in r.AlarmsByPriority)
            {
                aw.Cell(n, 1).Value = p;
                aw.Cell(n, 2).Value = c;
                n++;
            }
            n++;
            // Unlike the PDF, this sheet lists the given events with no note when AlarmsRaised is
            // larger.
            Head(aw, n, "Raised (plant time)", "Priority", "Alarm", "Tag", "Value", "Message");
            n++;
            foreach (var a in r.AlarmEvents)
            {
                aw.Cell(n, 1).Value = Plant(a.Timestamp);
                aw.Cell(n, 1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                aw.Cell(n, 2).Value = a.Priority;
                aw.Cell(n, 3).Value = a.RuleName;
                aw.Cell(n, 4).Value = a.Tag;
                aw.Cell(n, 5).Value = a.Value;
                aw.Cell(n, 6).Value = a.Message ?? "";
                n++;
            }
            aw.Columns().AdjustToContents();
            Footer(aw, branding, r.Title);
        }

        ReportWatermark.ApplyExcel(wb, branding.Watermark);
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    private static void Head(IXLWorksheet ws, int row, params string[] titles)
    {
        for (var i = 0; i < titles.Length; i++) ws.Cell(row, i + 1).Value = titles[i];
        // The header style covers exactly as many columns as titles were given.
        StyleHead(ws.Range(row, 1, row, titles.Length));
    }

    private static void StyleHead(IXLRange range)
    {
        range.Style.Font.Bold = true;
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#000028");
    }

    private static void StatusCell(IXLCell cell, string status)
    {
        cell.Value = StatusText(status);
        cell.Style.Font.Bold = true;
        // Unknown keys get grey with empty text, matching StatusText.
        cell.Style.Font.FontColor = status switch { "ok" => XLColor.FromHtml("#16A34A"), "warn" => XLColor.FromHtml("#F28C28"), "bad" => XLColor.FromHtml("#DC2626"), _ => XLColor.Gray };
    }

    private static void Footer(IXLWorksheet ws, ReportSettingsDto branding, string title)
    {
        // Without a company name the print header shows only the title.
        ws.PageSetup.Header.Center.AddText(string.IsNullOrWhiteSpace(branding.CompanyName) ? title : branding.CompanyName + " | " + title);
        if (!string.IsNullOrWhiteSpace(branding.FooterText)) ws.PageSetup.Footer.Left.AddText(branding.FooterText);
        ws.PageSetup.Footer.Right.AddText("Page ");
        ws.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
        ws.PageSetup.Footer.Right.AddText(" of ");
        ws.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // One page wide and any number of pages tall, so wide tables shrink horizontally but rows
        // are never squeezed onto one page.
        ws.PageSetup.FitToPages(1, 0);
    }
}
