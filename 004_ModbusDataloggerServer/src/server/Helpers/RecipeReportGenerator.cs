/*
 * Builds an A4 PDF report of recipe draft, approval and download events over a period and returns
 * it as bytes. It writes into an in-memory stream and draws the header, summary figures, events
 * table and footer through ProductionReportGenerator's shared helpers, in that order. Recipe
 * names, users and detail text pass through Safe so the standard Helvetica fonts can encode them.
 */
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Helpers;

/// <summary>The change-report section, separated from <see cref="ProductionReportGenerator"/> so each file
/// stays manageable - it reuses that generator's PDF drawing helpers.</summary>
public static class RecipeReportGenerator
{
    /// <summary>Recipe editor logs can carry non-Latin-1 characters (arrows, comparison signs) the PDF
    /// standard fonts cannot encode - swap them for ASCII before drawing.</summary>
    private static string Safe(string? s)
        => (s ?? "").Replace("→", "->").Replace("≥", ">=").Replace("≤", "<=").Replace("−", "-").Replace("…", "...").Replace("∞", "inf");

    /// <summary>
    /// Summary counts match Kind exactly, so events with any other Kind appear in the table but in
    /// no count; a Downloaded event whose Detail does not start with "Completed" counts as not
    /// completed.
    /// </summary>
    public static byte[] ChangeReport(List<RecipeChangeEvent> events, DateTime fromUtc, DateTime toUtc,
                                      ReportSettingsDto? branding, string generatedBy)
    {
        using var ms = new MemoryStream();
        // The PDF must be closed by the end of this block before the stream's bytes are read,
        // since closing finishes and writes out the document.
        using (var pdf = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfWriter(ms)))
        using (var doc = new iText.Layout.Document(pdf, iText.Kernel.Geom.PageSize.A4, false))
        {
            doc.SetMargins(36, 36, 54, 36);
            var bold = iText.Kernel.Font.PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA_BOLD);
            var regular = iText.Kernel.Font.PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA);

            ProductionReportGenerator.Header(doc, branding, "Recipe Change Report", bold, regular);
            ProductionReportGenerator.KeyValues(doc, regular, bold,
                ("Period", ProductionReportGenerator.Local(fromUtc) + "  to  " + ProductionReportGenerator.Local(toUtc)),
                ("Drafts", events.Count(e => e.Kind == "Drafted").ToString()),
                ("Approvals", events.Count(e => e.Kind == "Approved").ToString()),
                ("Downloads", $"{events.Count(e => e.Kind == "Downloaded")} ({events.Count(e => e.Kind == "Downloaded" && !e.Detail.StartsWith("Completed"))} not completed)"));

            ProductionReportGenerator.Section(doc, "Events", bold);
            if (events.Count == 0)
                ProductionReportGenerator.Note(doc, regular, "No recipe was drafted, approved or downloaded in this period.");
            else
            {
                // Relative column widths, with the details column the widest at 5 so that
                // multi-line change lists fit.
                var tbl = ProductionReportGenerator.Table(2.2f, 1.3f, 2.4f, 0.7f, 1.4f, 5f);
                foreach (var h in new[] { "Time", "Event", "Recipe", "Ver.", "By", "Details / parameter changes" })
                    ProductionReportGenerator.HeadCell(tbl, h, bold);
                int i = 0;
                foreach (var e in events)
                {
                    // The counter is tested before it increments, so the first row is plain and
                    // the second, fourth and later even rows get the Zebra shade.
                    var bg = (i++ % 2 == 1) ? ProductionReportGenerator.Zebra : null;
                    ProductionReportGenerator.Cell(tbl, ProductionReportGenerator.Local(e.At), regular, bg);
                    ProductionReportGenerator.Cell(tbl, e.Kind, bold, bg);
                    ProductionReportGenerator.Cell(tbl, Safe(e.RecipeName), regular, bg);
                    ProductionReportGenerator.Cell(tbl, "v" + e.Version, regular, bg);
                    ProductionReportGenerator.Cell(tbl, Safe(e.User), regular, bg);
                    // The recorded detail (e.g. "Completed ...") plus a bounded delta list.
                    var lines = new List<string>();
                    if (!string.IsNullOrWhiteSpace(e.Detail)) lines.Add(e.Detail);
                    // At most 40 changes are listed; with 55 changes, 40 lines are followed by
                    // "... and 15 more".
                    lines.AddRange(e.Changes.Take(40));
                    if (e.Changes.Count > 40) lines.Add($"... and {e.Changes.Count - 40} more");
                    // All lines go into one cell, so a row grows taller rather than splitting
                    // across rows.
                    ProductionReportGenerator.Cell(tbl, Safe(string.Join("\n", lines)), regular, bg);
                }
                doc.Add(tbl);
            }
            ProductionReportGenerator.Footer(pdf, doc, regular, branding, generatedBy, "Recipe changes");
        }
        // MemoryStream.ToArray still returns the contents after the stream has been closed.
        return ms.ToArray();
    }
}
