/*
 * Builds two A4 PDF reports with iText, the batch record and the shift OEE report, each returned
 * as a byte array. Both public methods follow the same order: open a document whose pages stay in
 * memory, create the two Helvetica fonts, write the branded Header, add numbered Section headings
 * each followed by a key/value block, a table or a Note, then call Footer. Footer must come last
 * because it flushes the layout, counts the finished pages and stamps every one of them before the
 * watermark is applied. The small internal helpers hold all shared styling, so changing a colour
 * or font size there changes both reports.
 */
using iText.IO.Font.Constants;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Draw;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

using Img = iText.Layout.Element.Image;

namespace ModbusDatalogger.Server.Helpers;

/// <summary>
/// PDF reports for production: the electronic batch record and the OEE shift report (v1.9.0).
///
/// <para>
/// The batch record is the artifact a plant signs off: identification, materials, the
/// critical-parameter validation (per-step pass/fail against spec limits), the perturbations, and
/// the freeze hash. Printing it and signing it by hand is the whole point of an ERES system, so it
/// is the one document that must read cleanly on paper (black and white: status is carried by
/// text as well as colour).
/// </para>
/// </summary>
public static class ProductionReportGenerator
{
    /// <summary>
    /// Dark navy used for the title text and the table header band; the shared colours are static
    /// and read-only, so both reports use one palette.
    /// </summary>
    internal static readonly DeviceRgb HeaderBg = new(0x00, 0x00, 0x28);
    internal static readonly DeviceRgb Accent = new(0x00, 0x99, 0x99);
    /// <summary>
    /// Pass and Fail colour only the result cell, whose text (PASS, FAIL, NO DATA) still carries
    /// the status on a black and white printout.
    /// </summary>
    internal static readonly DeviceRgb Pass = new(0x16, 0xA3, 0x4A);
    internal static readonly DeviceRgb Fail = new(0xDC, 0x26, 0x26);
    /// <summary>
    /// Pale background shaded behind every second parameter row to help the eye follow a wide row.
    /// </summary>
    internal static readonly DeviceRgb Zebra = new(0xF4, 0xF7, 0xFA);

    /// <summary>
    /// Turns a UTC instant into plant-local time with its offset, e.g. 12:00 UTC in a zone at
    /// UTC-05:00 prints "07:00:00 (UTC-05:00)".
    /// </summary>
    internal static string Local(DateTime utc)
    {
        // SpecifyKind forces the Utc kind, because ConvertTimeFromUtc rejects a value whose kind
        // is Local.
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc),
            ProductionCalendar.PlantZone);
        // The offset is taken at the local instant so daylight-saving shifts are reflected; the
        // sign is written by hand because the hh\:mm TimeSpan format drops it.
        var offset = ProductionCalendar.PlantZone.GetUtcOffset(localTime); return
        $"{localTime:yyyy-MM-dd HH:mm:ss} (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
    }

    /// <summary>
    /// Formats a 0..1 ratio as a percentage with one decimal, e.g. 0.8734 becomes "87.3 %".
    /// </summary>
    static string Pct(double v) => (v * 100).ToString("0.0") + " %";

    /// <summary>Full batch record, signature manifestation included.</summary>
    public static byte[] BatchReport(BatchDto b, List<AlarmEventDto> alarms,
        ReportSettingsDto branding, string generatedBy)
    {
        // The MemoryStream outlives the inner using block, so disposing the writer, PdfDocument
        // and Document finishes the PDF before ToArray reads it; ToArray still works on a closed
        // MemoryStream.
        using var ms = new MemoryStream();
        using (var writer = new PdfWriter(ms))
        using (var pdf = new PdfDocument(writer))
        using (var doc = new Document(pdf, PageSize.A4, false))
        {
            // Margins are top, right, bottom, left in points; the larger 54 pt bottom margin
            // leaves room for the footer line drawn at y = 24.
            doc.SetMargins(36, 36, 54, 36);
            // The fonts are created inside each call, so every generated PdfDocument gets its own
            // font instances.
            var bold = PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD);
            var normal = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);

            // The title carries the lot number; the Header helper adds logo, company name and
            // generation time above it.
            Header(doc, branding, "Batch Record: Lot " + b.BatchNumber, bold, normal);

            Section(doc, "1. Batch identification", bold);
            KeyValues(doc, normal, bold,
            [
            ("Lot / batch", b.BatchNumber),
            ("Order", Dash(b.OrderNumber)),
            ("Product", string.IsNullOrEmpty(b.ProductCode) ? "N/A" : b.ProductCode + " " + b.ProductName),
            ("Line", Dash(b.LineName)),
            ("Status", b.Status),
            ("Started", Local(b.StartUtc) + " by " + b.StartedBy),
            ("Ended", b.EndUtc == null ? "Running" : Local(b.EndUtc.Value) + " by " + b.EndedBy),
            ("Reviewed", b.ReviewedAtUtc == null ? "Not reviewed" : Local(b.ReviewedAtUtc.Value) + " by " + b.ReviewedBy),
        ]);

            // Quantities and OEE: parameter-derived for a machine line, hand-entered for a
            //     manual cell; on a running batch the live figures are what operator sees on the
            //     batch page, so PDF agrees with the screen instead of printing the stale
            //     zeros frozen at start. A signed record (EndUtc set) is frozen, live is null
            //     there, and the stored snapshot is what is printed.
            bool liveB = b.Status == "Running" && b.Live != null;
            // The heading tells the reader when figures are live, so a printout of a running batch
            // is not mistaken for the frozen result.
            Section(doc, liveB ? "2. Quantities & OEE (live, not yet frozen)" : "2. Quantities & OEE", bold);
            // Each figure comes from one source for the whole block, live or stored, so totals and
            // ratios on the page never mix the two.
            long tc = liveB ? b.Live!.TotalCount : b.TotalCount,
                 gc = liveB ? b.Live!.GoodCount : b.GoodCount,
                 rc = liveB ? b.Live!.RejectCount : b.RejectCount;
            double av = liveB ? b.Live!.Availability : b.Availability;
            double pf = liveB ? b.Live!.Performance : b.Performance;
            double q = liveB ? b.Live!.Quality : b.Quality;
            double oeeB = liveB ? b.Live!.Oee : b.Oee;
            // Yield is good over total, e.g. 950 good of 1000 prints "95.0 %"; with a zero total
            // it prints N/A instead of dividing by zero.
            KeyValues(doc, normal, bold,
            [
            ("Target quantity", b.TargetQuantity > 0 ? b.TargetQuantity.ToString("0") : "N/A"),
            ("Total / good / rejects", $"{tc:N0} / {gc:N0} / {rc:N0}"),
            ("Yield", tc > 0
    ? Pct((double)gc / tc) : "N/A"),
            ("Ideal rate", $"{b.IdealRatePerMin:0.##} /min"),
            ("Availability / Performance / Quality", $"{Pct(av)} / {Pct(pf)} / {Pct(q)}"),
            ("OEE", Pct(oeeB)),
        ]);

            // One row per configured parameter; an empty list prints a note instead of an empty
            // table.
            Section(doc, "3. Critical parameters", bold);
            if (b.Parameters.Count == 0)
            {
                Note(doc, normal, "No critical parameters are configured for this product.");
            }
            else
            {
                // Eight relative column widths, matching the eight headings below; the Parameter
                // column gets the most room.
                var t
                = Table(new[] { 3f, 1.4f, 1.4f, 1.4f, 1.4f, 1.6f, 1.2f, 1.1f });
                foreach (var h in new[] { "Parameter", "Spec", "Min", "Max", "TWA", "Out of spec", "Excursions", "Result" })
                {
                    HeadCell(t, h, bold);
                }

                // The post-increment shades rows 2, 4, 6 and so on, leaving the first row white.
                int zebraCount = 0;
                foreach (var p in b.Parameters)
                {
                    var bg = zebraCount++ % 2 == 1 ? Zebra : null;
                    // Each parameter carries its own decimal count, e.g. Decimals 2 gives format
                    // F2 and prints 4.5 as "4.50".
                    string dec = "F" + p.Decimals;
                    // Critical control points are flagged by a text prefix and bold type, not by
                    // colour alone.
                    Cell(t, (p.IsCcp ? "CCP · " : "") + p.Label, p.IsCcp ? bold : normal, bg);
                    // A missing spec limit prints "-", so a one-sided spec reads e.g. "- to 8.00".
                    Cell(t, (p.SpecLow?.ToString(dec) ?? "-") + " to " + (p.SpecHigh?.ToString(dec) ?? "-"), normal, bg);
                    Cell(t, p.Min?.ToString(dec) ?? "N/A", normal, bg);
                    Cell(t, p.Max?.ToString(dec) ?? "N/A", normal, bg);
                    Cell(t, p.TimeWeightedAvg?.ToString(dec) ?? "N/A", normal, bg);
                    Cell(t, $"{p.SecondsOutOfSpec:0} s", normal, bg);
                    Cell(t, p.Excursions.ToString(), normal, bg);
                    // The result text is chosen first on sample count, so a parameter with no
                    // samples prints NO DATA whatever its pass flag says.
                    t.AddCell(new Cell().Add(new Paragraph(p.Samples == 0 ? "NO DATA" : p.Pass ? "PASS" : "FAIL")
                        .SetFont(bold).SetFontSize(8).SetFontColor(p.Pass ? Pass : Fail))
                        .SetBackgroundColor(bg ?? ColorConstants.WHITE).SetPadding(3));
                }
                doc.Add(t);
            }

            // Downtime during the batch: the OEE's normalised unplanned-stop list (codes,
            //     planned stops out, no-data shown as its own row). Only a running batch
            //     has a live list; a signed record is frozen on the three headline numbers.
            Section(doc, "4. Downtime during the batch", bold);
            // A missing live block falls back to an empty stop list, so the null case and the
            // no-events case share one path.
            var stops = b.Live?.Stops ?? [];
            // Without live data only the stored run and downtime minutes are printed, with a
            // pointer to the shift report for event detail.
            if (!liveB)
            {
                Note(doc, normal, $"Run time {b.RunMinutes:0.#} min, unplanned downtime {b.DowntimeMinutes:0.#} min (see the shift report for per-event detail).");
            }
            else if (stops.Count == 0)
            {
                Note(doc, normal, "No downtime events.");
            }
            else
            {
                var dtTab = Table([2.6f, 1.2f, 2.6f, 3f]);
                foreach (var h in new[] { "Start", "Minutes", "Reason", "Comment" }) HeadCell(dtTab, h, bold);
                // Stops are printed in start-time order regardless of how the list arrived.
                foreach (var st in stops.OrderBy(s => s.StartUtc))
                {
                    Cell(dtTab, Local(st.StartUtc), normal);
                    Cell(dtTab, st.Minutes.ToString("0.#"), normal);
                    // A stop with no reason code prints "No data" when it was a data gap and
                    // "UNCODED" otherwise, so gaps are not counted as missing operator input.
                    Cell(dtTab, st.ReasonCode == null ? st.NoData ? "No data" : "UNCODED"
                        : st.ReasonCode + " " + st.ReasonName, normal);
                    Cell(dtTab, st.Comment ?? "", normal);
                }
                doc.Add(dtTab);
            }

            Section(doc, "5. Alarms during the batch", bold);
            // The alarm list is supplied by the caller and printed as given; this method does no
            // filtering by batch time.
            if (alarms.Count == 0)
            {
                Note(doc, normal, "No alarm transitions.");
            }
            else
            {
                var t = Table([2.6f, 1.2f, 1.2f, 3f, 1.6f]);
                foreach (var h in new[] { "Time", "Priority", "Event", "Alarm", "User" }) HeadCell(t, h, bold);
                // Sorting before Take keeps the earliest 150 transitions, bounding table length on
                // a noisy batch.
                foreach (var x in alarms.OrderBy(x => x.Timestamp).Take(150))
                {
                    Cell(t, Local(x.Timestamp), normal);
                    Cell(t, x.Priority, normal);
                    Cell(t, x.Transition, normal);
                    // The alarm cell combines rule name, tag and the triggering value to two
                    // decimals, e.g. "High temp (TT101 = 82.5)".
                    Cell(t, $"{x.RuleName} ({x.Tag} = {x.Value:0.##})", normal);
                    Cell(t, x.UserName ?? "", normal);
                }
                doc.Add(t);
            }

            // Materials are listed in stored order; the supplier lot is bold because it is the
            // traceability key.
            Section(doc, "6. Materials consumed (traceability)", bold);
            if (b.Materials.Count == 0)
            {
                Note(doc, normal, "No material lots recorded.");
            }
            else
            {
                var t = Table([2f, 3f, 2.2f, 1.4f, 2.6f]);
                foreach (var h in new[] { "Material", "Description", "Supplier lot", "Qty", "Recorded" }) HeadCell(t, h, bold);
                foreach (var m in b.Materials)
                {
                    Cell(t, m.MaterialCode, normal);
                    Cell(t, m.Description, normal);
                    // Supplier lot in bold so it stands out when the record is checked against
                    // physical labels.
                    Cell(t, m.SupplierLot, bold);
                    Cell(t, $"{m.Quantity:0.###} {m.Unit}", normal);
                    Cell(t, m.CapturedBy + ", " + Local(m.CapturedAtUtc), normal);
                }
                doc.Add(t);
            }

            Section(doc, "7. Comments", bold);
            // Dash prints N/A for missing or blank notes, so both comment lines always appear.
            Note(doc, normal, "Start: " + Dash(b.Notes));
            Note(doc, normal, "Close: " + Dash(b.EndNotes));

            // With no signatures the section still appears with "Not signed.", so the printout
            // states that plainly.
            Section(doc, "8. Electronic signatures", bold);
            if (b.Signatures.Count == 0)
            {
                Note(doc, normal, "Not signed.");
            }
            else
            {
                var t = Table([1.5f, 2.6f, 2.6f, 3.3f]);
                foreach (var h in new[] { "Meaning", "Signed by (printed name)", "Date / time", "Reason" }) HeadCell(t, h, bold);
                foreach (var g in b.Signatures)
                {
                    // The signature meaning is bold because it states what each signer attests to.
                    Cell(t, g.Meaning, bold);
                    Cell(t, g.FullName + " (" + g.UserName + ")", normal);
                    Cell(t, Local(g.SignedAtUtc), normal);
                    Cell(t, g.Reason, normal);
                }
                doc.Add(t);
                // The binding statement is printed only when at least one signature exists.
                Note(doc, normal,
        "Each signature is bound to the record by its SHA-256 hash and was executed by password re-entry (21 CFR 11.50 / 11.200).");
            }

            // An empty RecordHash means the record is not frozen yet; the footer says so instead
            // of printing a blank hash.
            Footer(pdf, doc, normal, branding,
                generatedBy, string.IsNullOrEmpty(b.RecordHash)
                ? "record not frozen (batch running)" : "Record SHA-256 " + b.RecordHash);
        }
        return ms.ToArray();
    }

    /// <summary>Shift report: each shift's OEE, the day summary, the Pareto, the biggest stops.</summary>
    public static byte[] ShiftReport(ShiftReportDto r, ReportSettingsDto branding)
    {
        using var ms = new MemoryStream();
        using (var writer = new PdfWriter(ms))
        using (var pdf = new PdfDocument(writer))
        using (var doc = new Document(pdf, PageSize.A4, false))
        {
            doc.SetMargins(36, 36, 54, 36);
            var bold = PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD);
            var normal = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);

            // Same layout pipeline as the batch record, titled with line name and production date.
            Header(doc, branding, "Shift Report: " + r.LineName + ", " + r.Date, bold, normal);

            Section(doc, "Shift summary", bold);
            // With no shifts the table is replaced by a note pointing to the shift calendar setup.
            if (r.Shifts.Count == 0)
            {
                Note(doc, normal, "No shifts are defined (or none have started) for this date. Define the shift calendar under OEE → Setup.");
            }
            else
            {
                // Nine relative widths matching the nine headings below.
                var t = Table([2f, 2.4f, 1.2f, 1.2f, 1.2f, 1.2f, 1.4f, 1.4f, 1.3f]);
                foreach (var h in new[] { "Shift", "Time", "OEE", "Avail.", "Perf.", "Quality", "Good", "Rejects", "Downtime" })
                    HeadCell(t, h, bold);
                foreach (var s in r.Shifts)
                {
                    var o = s.Oee;
                    // Crew and in-progress markers are appended to the shift name only when
                    // present.
                    Cell(t, s.ShiftName + (string.IsNullOrEmpty(s.CrewName) ? "" : " (" + s.CrewName + ")")
                        + (s.InProgress ? " (in progress)" : ""), bold);
                    // Only hours and minutes are shown here, since the date is already in the
                    // title.
                    Cell(t, $"{TimeZoneInfo.ConvertTimeFromUtc(s.StartUtc, ProductionCalendar.PlantZone):HH:mm} to {TimeZoneInfo.ConvertTimeFromUtc(s.EndUtc, ProductionCalendar.PlantZone):HH:mm}", normal);
                    Cell(t, Pct(o.Oee), bold);
                    Cell(t, Pct(o.Availability), normal);
                    // Performance is capped at 1, so a rate above ideal prints as 100.0 % in this
                    // column; the OEE column shows the value as received.
                    Cell(t, Pct(Math.Min(1, o.Performance)), normal);
                    Cell(t, Pct(o.Quality), normal);
                    Cell(t, o.GoodCount.ToString("N0"), normal);
                    Cell(t, o.RejectCount.ToString("N0"), normal);
                    Cell(t, $"{o.UnplannedStopMinutes:0} min", normal);
                }
                doc.Add(t);
            }

            // The day block lays out the time model from calendar time down to operating time,
            // then counts and TEEP.
            var d = r.Day;
            Section(doc, "Production day: time model", bold);
            KeyValues(doc, normal, bold,
            [
            ("OEE (target)", Pct(d.Oee) + "  (" + Pct(d.TargetOee) + ")"),
            ("Calendar time", $"{d.WindowMinutes:0} min"),
            ("Planned stops / not scheduled", $"{d.PlannedStopMinutes:0} min"),
            ("Planned production time", $"{d.PlannedProductionMinutes:0} min"),
            ("Unplanned downtime", $"{d.UnplannedStopMinutes:0} min (no-data {d.NoDataMinutes:0} min)"),
            ("Operating time", $"{d.OperatingMinutes:0} min"),
            ("Micro-stops (speed loss)", $"{d.MicroStopCount} totalling {d.MicroStopMinutes:0.#} min"),
            ("Total / good / rejects", $"{d.TotalCount:N0} / {d.GoodCount:N0} / {d.RejectCount:N0}"),
            ("TEEP", Pct(d.Teep)),
        ]);

            // The Pareto is printed in the order received, and Take(12) keeps its first twelve
            // items.
            Section(doc, "Downtime Pareto", bold);
            if (r.Pareto.Items.Count == 0)
            {
                Note(doc, normal, "No downtime events.");
            }
            else
            {
                var t = Table([1.6f, 3.4f, 2f, 1.2f, 1.2f, 1.2f]);
                foreach (var h in new[] { "Code", "Reason", "Category", "Minutes", "Events", "Share" }) HeadCell(t, h, bold);
                foreach (var p in r.Pareto.Items.Take(12))
                {
                    Cell(t, p.Code, bold);
                    Cell(t, p.Name, normal);
                    Cell(t, p.Category + (p.IsPlanned ? " (planned)" : ""), normal);
                    Cell(t, p.Minutes.ToString("0.#"), normal);
                    Cell(t, p.Count.ToString(), normal);
                    // Share is each reason's minutes over the Pareto total, e.g. 45 of 180 min
                    // prints as 25 percent; a zero total prints N/A.
                    Cell(t, r.Pareto.TotalMinutes > 0
                        ? (p.Minutes / r.Pareto.TotalMinutes).ToString("P0") : "N/A", normal);
                }
                doc.Add(t);
                // The uncoded note appears only when some stops still lack a reason.
                if (r.Pareto.UncodedCount > 0)
                    Note(doc, normal,
                        $"{r.Pareto.UncodedCount} stop(s) totalling {r.Pareto.UncodedMinutes:0.#} min are not yet coded with a reason.");
            }

            Section(doc, "Longest stops", bold);
            // The ten longest stops, sorted by duration before the cut.
            var longest = d.Stops.OrderByDescending(s => s.Minutes).Take(10).ToList();
            if (longest.Count == 0)
            {
                Note(doc, normal, "None.");
            }
            else
            {
                var t = Table([2.8f, 1.2f, 3f, 3f]);
                foreach (var h in new[] { "Start", "Minutes", "Reason", "Comment" }) HeadCell(t, h, bold);
                foreach (var s in longest)
                {
                    Cell(t, Local(s.StartUtc), normal);
                    Cell(t, s.Minutes.ToString("0.#"), normal);
                    Cell(t, s.ReasonCode == null ? s.NoData ? "No data" : "UNCODED"
                        : s.ReasonCode + " " + s.ReasonName, normal);
                    Cell(t, s.Comment ?? "", normal);
                }
                doc.Add(t);
            }

            // The shift report has no record hash, so the extra footer part is empty.
            Footer(pdf, doc, normal, branding, "Torroria SENTRIQ", "");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Blank or whitespace-only text becomes N/A so every printed field shows something.
    /// </summary>
    internal static string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "N/A" : s;

    internal static void Header(Document doc, ReportSettingsDto s, string title,
        PdfFont bold, PdfFont normal)
    {
        // A logo is optional; when the Base64 text or the image bytes cannot be decoded, the catch
        // drops the logo and the report is still produced.
        if (!string.IsNullOrEmpty(s.LogoBase64))
        {
            try
            {
                var img = new Img(iText.IO.Image.ImageDataFactory.Create(Convert.FromBase64String(s.LogoBase64)));
                // ScaleToFit keeps the aspect ratio inside a 130 by 50 point box.
                img.ScaleToFit(130, 50);
                doc.Add(img.SetMarginBottom(4));
            }
            catch
            { /* bad bytes; omit the logo */
            }
        }
        if (!string.IsNullOrWhiteSpace(s.CompanyName))
        {
            doc.Add(new Paragraph(s.CompanyName).SetFont(bold).SetFontSize(10).SetFontColor(ColorConstants.DARK_GRAY).SetMargin(0));
        }
        doc.Add(new Paragraph(title).SetFont(bold).SetFontSize(16).SetFontColor(HeaderBg).SetMarginTop(2).SetMarginBottom(2));
        // The generation time is the moment the PDF is built, in plant-local time, not a time
        // stored with the record.
        doc.Add(new Paragraph("Generated " + Local(DateTime.UtcNow)).SetFont(normal).SetFontSize(8)
            .SetFontColor(ColorConstants.GRAY).SetMarginBottom(6));
        // The accent rule separates the header from the first section.
        doc.Add(new LineSeparator(new SolidLine(1.2f)).SetStrokeColor(Accent).SetMarginBottom(6));
    }

    internal static void Section(Document doc, string text, PdfFont bold) =>
        doc.Add(new Paragraph(text).SetFont(bold).SetFontSize(11).SetFontColor(Accent)
            .SetMarginTop(10).SetMarginBottom(4));

    /// <summary>
    /// Notes are small grey text used for empty-state messages and remarks between tables.
    /// </summary>
    internal static void Note(Document doc, PdfFont normal, string text) =>
        doc.Add(new Paragraph(text).SetFont(normal).SetFontSize(8.5f)
            .SetFontColor(ColorConstants.DARK_GRAY).SetMargin(0).SetMarginBottom(2));

    internal static void KeyValues(Document doc, PdfFont normal, PdfFont bold,
        params (string K, string V)[] rows)
    {
        // Borderless two-column table with keys and values in a 2.2 to 5 width ratio, about 31 %
        // and 69 % of the page.
        var t = new Table(UnitValue.CreatePercentArray([2.2f, 5f])).UseAllAvailableWidth();
        foreach (var (k, v) in rows)
        {
            t.AddCell(new Cell().Add(new Paragraph(k).SetFont(bold).SetFontSize(8.5f))
                .SetBorder(Border.NO_BORDER).SetPadding(2));
            t.AddCell(new Cell().Add(new Paragraph(v).SetFont(normal).SetFontSize(8.5f))
                .SetBorder(Border.NO_BORDER).SetPadding(2));
        }
        doc.Add(t);
    }

    /// <summary>
    /// Widths are relative: e.g. [2, 3] gives columns of 40 % and 60 % of the full available width.
    /// </summary>
    internal static Table Table(params float[] widths) =>
        new Table(UnitValue.CreatePercentArray(widths)).UseAllAvailableWidth().SetMarginBottom(4);

    /// <summary>
    /// Header cells repeat at the top of each page when a table breaks across pages.
    /// </summary>
    internal static void HeadCell(Table t, string text, PdfFont bold) =>
        t.AddHeaderCell(new Cell().Add(new Paragraph(text).SetFont(bold).SetFontSize(8)
            .SetFontColor(ColorConstants.WHITE)).SetBackgroundColor(HeaderBg).SetPadding(3));

    /// <summary>
    /// Null text becomes an empty cell and a missing background becomes white, so callers can pass
    /// nullable fields directly.
    /// </summary>
    internal static void Cell(Table t, string? text, PdfFont font, Color? bg = null) =>
        t.AddCell(new Cell().Add(new Paragraph(text ?? "").SetFont(font).SetFontSize(8))
            .SetBackgroundColor(bg ?? ColorConstants.WHITE).SetPadding(3));

    internal static void Footer(PdfDocument pdf, Document doc, PdfFont normal,
        ReportSettingsDto s, string generatedBy, string extra)
    {
        // Flush lays out all pending content so the page count is final; this needs the Document
        // to have been opened with immediate flush off, as both reports do.
        doc.Flush();
        int n = pdf.GetNumberOfPages();
        // iText pages are numbered from 1, so the loop runs 1..n and gives "Page i of n".
        for (int i = 1; i <= n; i++)
        {
            var page = pdf.GetPage(i);
            var size = page.GetPageSize();
            var canvas = new iText.Kernel.Pdf.Canvas.PdfCanvas(page);
            // The left footer line sits at x = 36, matching the left margin, inside the 54 pt
            // bottom margin.
            canvas.BeginText().SetFontAndSize(normal, 7).SetFillColor(ColorConstants.GRAY)
                .MoveText(36, 24).ShowText($"{Dash(s.FooterText)}  ·  generated by {generatedBy}  ·  {extra}".Trim()).EndText();
            // The page number is placed 90 points in from the right page edge, using each page's
            // own size.
            canvas.BeginText().SetFontAndSize(normal, 7).SetFillColor(ColorConstants.GRAY)
                .MoveText(size.GetWidth() - 90, 24).ShowText($"Page {i} of {n}").EndText();
            // Release frees the canvas for the page before moving on.
            canvas.Release();
        }
        // The watermark is applied after footers, once all pages exist.
        ReportWatermark.ApplyPdf(pdf, s.Watermark);
    }
}
