/*
 * Renders pivoted report data as a landscape A4 PDF and returns its bytes. The layout flows top to
 * bottom: an optional logo, the title, company and header lines, an optional filter summary, then
 * a striped table with one column per tag. Immediate flushing is turned off, so every page stays
 * open after layout. This lets a second pass draw the footer and "Page n of N" on each page once
 * the page count is known. The watermark is applied after that pass, and the document is closed
 * before its bytes are read.
 */
namespace ModbusDatalogger.Server.Helpers;

using iText.IO.Font.Constants;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using ModbusDatalogger.Server.Models.DTOs;
using System;
using System.IO;

/// <summary>Generates branded PDF reports using iText with an optional logo, header text and footer.</summary>
public static class PdfReportGenerator
{
    /// <summary>
    /// The filter is used only for the summary lines, while data supplies the table, tags, units
    /// and row count.
    /// </summary>
    public static byte[] Generate(ReportPivotDto data, ReportFilterDto filter, ReportSettingsDto? settings = null)
    {
        settings ??= new ReportSettingsDto();
        using var memoryStream = new MemoryStream();
        using var writer = new PdfWriter(memoryStream);
        using var pdf = new PdfDocument(writer);
        // Passing false disables immediate flushing, which keeps the pages editable for the footer
        // loop after the table is laid out.
        using var document = new Document(pdf, PageSize.A4.Rotate(), false);
        // The 42 pt bottom margin keeps table content clear of the footer text, which is drawn at
        // y = 22.
        document.SetBottomMargin(42f);

        var fontBold = PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD);
        var fontRegular = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);

        //
        // ----- Branding block (optional) -----
        //
        if (!string.IsNullOrEmpty(settings.LogoBase64))
        {
            try
            {
                var logo = new Image(ImageDataFactory.Create(Convert.FromBase64String(settings.LogoBase64)));
                // The logo is scaled to fit inside a 140 × 60 box, keeping its proportions. An
                // undecodable logo is skipped silently.
                logo.ScaleToFit(140, 60);
                logo.SetHorizontalAlignment(HorizontalAlignment.CENTER);
                logo.SetMarginBottom(6);
                document.Add(logo);
            }
            catch { /* skip unreadable logo */ }
        }

        document.Add(new Paragraph(string.IsNullOrWhiteSpace(settings.Title) ? "Torroria SENTRIQ Report" : settings.Title)
            .SetFont(fontBold).SetFontSize(18)
            .SetTextAlignment(TextAlignment.CENTER).SetMarginBottom(2));

        if (!string.IsNullOrWhiteSpace(settings.CompanyName))
        {
            document.Add(new Paragraph(settings.CompanyName).SetFont(fontBold).SetFontSize(11)
                .SetTextAlignment(TextAlignment.CENTER).SetFontColor(ColorConstants.DARK_GRAY)
                .SetMarginBottom(2));
        }

        if (!string.IsNullOrWhiteSpace(settings.HeaderText))
        {
            document.Add(new Paragraph(settings.HeaderText).SetFont(fontRegular).SetFontSize(10)
                .SetTextAlignment(TextAlignment.CENTER).SetFontColor(ColorConstants.GRAY)
                .SetMarginBottom(4));
        }

        if (settings.ShowGeneratedTimestamp)
        {
            document.Add(new Paragraph($"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC")
                .SetFont(fontRegular).SetFontSize(9).SetTextAlignment(TextAlignment.CENTER)
                .SetFontColor(ColorConstants.GRAY).SetMarginBottom(12));
        }
        else
        {
            // When the generation timestamp is hidden, a blank paragraph stands in for it to keep
            // similar spacing before the next block.
            document.Add(new Paragraph(" ").SetMarginBottom(8));
        }

        //
        // ----- Filter summary -----
        //
        if (settings.ShowFilterSummary)
        {
            var filterSummary = new System.Collections.Generic.List<string>();
            // Dates are shown only to the minute, and a missing bound is simply omitted.
            if (filter.StartDate.HasValue) filterSummary.Add($"From: {filter.StartDate.Value:yyyy-MM-dd HH:mm}");
            if (filter.EndDate.HasValue)   filterSummary.Add($"To: {filter.EndDate.Value:yyyy-MM-dd HH:mm}");

            // An empty or "raw" aggregation prints "Raw". Any other value prints the aggregation
            // with its function in parentheses, e.g. "1h (avg)".
            string aggText = string.IsNullOrEmpty(filter.Aggregation) || filter.Aggregation == "raw"
                ? "Raw" : $"{filter.Aggregation} ({filter.AggregateFunction})";
            filterSummary.Add($"Aggregation: {aggText}");
            filterSummary.Add($"Registers: {string.Join(", ", data.Tags)}");
            filterSummary.Add($"Total Rows: {data.TotalCount}");

            foreach (var item in filterSummary)
            {
                document.Add(new Paragraph(item).SetFont(fontRegular).SetFontSize(9)
                    .SetFontColor(ColorConstants.DARK_GRAY));
            }
            document.Add(new Paragraph(" ").SetMarginBottom(10));
        }

        //
        // ----- Data table -----
        //
        int columnCount = data.Tags.Count + 1;
        float[] widths = new float[columnCount];
        // These widths are relative, not absolute. With 3 tags the total is 2.2 + 3 × 1.4 = 6.4,
        // giving the timestamp column about 34% of the page and each tag column about 22%.
        widths[0] = 2.2f;
        for (int i = 1; i < columnCount; i++) widths[i] = 1.4f;

        var table = new Table(UnitValue.CreatePercentArray(widths)).UseAllAvailableWidth();

        var headerBg = new DeviceRgb(44, 62, 80);
        // Header cells are added as table header cells, so iText repeats them at the top of each
        // page when the table breaks.
        AddHeaderCell(table, "Timestamp (UTC)", fontBold, headerBg);

        foreach (string tag in data.Tags)
        {
            // A unit goes on a second line inside the header cell, which keeps the narrow tag
            // columns readable.
            string unitStr = data.Units.TryGetValue(tag, out var u) && !string.IsNullOrEmpty(u) ? $"\n({u})" : "";
            AddHeaderCell(table, tag + unitStr, fontBold, headerBg);
        }

        bool striping = false;
        var altBg = new DeviceRgb(236, 240, 241);

        foreach (var pivotRow in data.Rows)
        {
            // Row colours alternate, starting with white for the first data row and light grey for
            // the second.
            var rowBg = striping ? altBg : ColorConstants.WHITE;
            table.AddCell(CreateCell(pivotRow.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), fontRegular, rowBg));

            foreach (string tag in data.Tags)
            {
                // Values are shown with two decimals, so 12.345 becomes "12.35". A missing or null
                // value gives an empty cell, which keeps the column alignment intact.
                string valStr = pivotRow.Values.TryGetValue(tag, out var v) && v.HasValue ? v.Value.ToString("F2") : "";
                table.AddCell(CreateCell(valStr, fontRegular, rowBg));
            }
            striping = !striping;
        }

        document.Add(table);

        //
        // ----- Footer (text centred, page numbers right) on every page -----
        //
        string footerText = string.IsNullOrWhiteSpace(settings.FooterText)
            ? TorroriaBrand.DefaultReportFooter : settings.FooterText;

        // The page count is read only after the table is added, so it covers every page the table
        // produced.
        int numPages = pdf.GetNumberOfPages();
        for (int p = 1; p <= numPages; p++)
        {
            var page = pdf.GetPage(p);
            Rectangle pageSize = page.GetPageSize();
            var canvas = new Canvas(new PdfCanvas(page), pageSize);

            canvas.ShowTextAligned(
                new Paragraph(footerText).SetFont(fontRegular).SetFontSize(8).SetFontColor(ColorConstants.GRAY),
                pageSize.GetWidth() / 2, 22, TextAlignment.CENTER);

            if (settings.ShowPageNumbers)
            {
                canvas.ShowTextAligned(
                    new Paragraph($"Page {p} of {numPages}").SetFont(fontRegular).SetFontSize(8)
                        .SetFontColor(ColorConstants.GRAY),
                    pageSize.GetWidth() - 30, 22, TextAlignment.RIGHT);
            }

            canvas.Close();
        }

        // The watermark is applied after the footers, while the pages are still open, and before
        // Close finalises the file.
        ReportWatermark.ApplyPdf(pdf, settings.Watermark);

        document.Close();
        // The bytes are read only after Close, because the PDF is not complete until the document
        // is closed.
        return memoryStream.ToArray();
    }

    private static void AddHeaderCell(Table table, string text, PdfFont font, iText.Kernel.Colors.Color bg)
    {
        // Header cells use 9 pt white text on the given background with 5 pt padding.
        table.AddHeaderCell(new Cell()
            .Add(new Paragraph(text).SetFont(font).SetFontSize(9).SetFontColor(ColorConstants.WHITE))
            .SetBackgroundColor(bg)
            .SetTextAlignment(TextAlignment.CENTER)
            .SetPadding(5));
    }

    private static Cell CreateCell(string text, PdfFont font, iText.Kernel.Colors.Color bg)
    {
        // Data cells use 8 pt centred text with 4 pt padding, so they are slightly denser than the
        // header cells.
        return new Cell()
            .Add(new Paragraph(text).SetFont(font).SetFontSize(8))
            .SetBackgroundColor(bg)
            .SetPadding(4)
            .SetTextAlignment(TextAlignment.CENTER);
    }
}
