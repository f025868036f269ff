using ClosedXML.Excel;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Extgstate;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace ModbusDatalogger.Server.Helpers;

/// <summary>Marks reports produced WITHOUT a license (the server runs in evaluation mode) so nobody can
/// pass evaluation output off as a production report. Applied to PDF and Excel exports.</summary>
public static class ReportWatermark
{
    public const string EvaluationText = "EVALUATION COPY - NOT LICENSED FOR PRODUCTION USE";

    /// <summary>Translucent diagonal watermark across every page, drawn over the content.</summary>
    public static void ApplyPdf(PdfDocument pdf, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var font = PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA_BOLD);
        int n = pdf.GetNumberOfPages();
        for (int i = 1; i <= n; i++)
        {
            var page = pdf.GetPage(i);
            var size = page.GetPageSize();
            // Font size that spans ~85 percent of the page diagonal.
            float diag = (float)Math.Sqrt(size.GetWidth() * size.GetWidth() + size.GetHeight() * size.GetHeight());
            float fontSize = Math.Clamp(diag * 0.85f / Math.Max(1f, font.GetWidth(text, 1f)), 14f, 60f);
            double angle = Math.Atan2(size.GetHeight(), size.GetWidth());
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            // Centre the text on the page.
            float w = font.GetWidth(text, fontSize);
            float x = size.GetWidth() / 2f - (w / 2f) * cos + (fontSize * 0.35f) * sin;
            float y = size.GetHeight() / 2f - (w / 2f) * sin - (fontSize * 0.35f) * cos;

            var canvas = new PdfCanvas(page.NewContentStreamAfter(), page.GetResources(), pdf);
            canvas.SaveState()
                  .SetExtGState(new PdfExtGState().SetFillOpacity(0.10f))
                  .BeginText()
                  .SetFontAndSize(font, fontSize)
                  .SetFillColor(new DeviceRgb(200, 30, 30))
                  .SetTextMatrix(cos, sin, -sin, cos, x, y)
                  .ShowText(text)
                  .EndText()
                  .RestoreState();
            canvas.Release();
        }
    }

    /// <summary>Red banner in the header of every sheet + a prominent sheet at the front naming where the
    /// limitation applies. ClosedXML has no repeating watermark, so this is the practical equivalent.</summary>
    public static void ApplyExcel(XLWorkbook wb, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        foreach (var s in wb.Worksheets)
        {
            s.PageSetup.Header.Center.AddText(text).SetBold().SetFontColor(XLColor.Red);
            s.SetTabColor(XLColor.Red);
        }
        var w = wb.Worksheets.Add("EVALUATION", 1);
        w.Cell(1, 1).Value = text;
        w.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(XLColor.Red);
        w.Cell(3, 1).Value = "This report was produced by an evaluation installation of Torroria SENTRIQ.";
        w.Cell(4, 1).Value = "Enter a licence key (License page) to produce production reports without this marking.";
        w.Column(1).Width = 90;
        w.SetTabColor(XLColor.Red);
    }
}
