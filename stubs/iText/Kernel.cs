// Stand-in for iText 7 (iText.Kernel.*), written on PDFsharp 6.2.4 from the report generators' calls; not iText's code.
// Pages are PDFsharp pages; iText's coordinates (points, origin bottom-left) are turned into PDFsharp's (origin top-left).
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Extgstate;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using P = PdfSharp.Pdf;

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal readonly XColor X;
        protected Color(int r, int g, int b) => X = XColor.FromArgb(r, g, b);
        internal XBrush Brush(float alpha = 1) => new XSolidBrush(XColor.FromArgb((int)(alpha * 255), X.R, X.G, X.B));
    }

    public class DeviceRgb(int r, int g, int b) : Color(r, g, b);

    public static class ColorConstants
    {
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
        public static readonly Color WHITE = new DeviceRgb(255, 255, 255);
        public static readonly Color GRAY = new DeviceRgb(128, 128, 128);
        public static readonly Color DARK_GRAY = new DeviceRgb(64, 64, 64);
    }
}

namespace iText.Kernel.Font
{
    /// <summary>Maps the standard Helvetica faces to DejaVu Sans, the TrueType font these Linux machines carry.</summary>
    internal sealed class DejaVuResolver : IFontResolver
    {
        internal static string Folder = Environment.GetEnvironmentVariable("DEJAVU_FONT_DIR") ?? "/usr/share/fonts/truetype/dejavu";
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");
        public byte[] GetFont(string faceName) => File.ReadAllBytes(System.IO.Path.Combine(Folder, faceName + ".ttf"));
    }

    public class PdfFont
    {
        static PdfFont() { GlobalFontSettings.FontResolver ??= new DejaVuResolver(); }
        readonly bool bold;
        readonly Dictionary<float, XFont> sizes = [];
        readonly XGraphics measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        internal PdfFont(bool bold) => this.bold = bold;
        internal XFont X(float size)
        {
            lock (sizes)
                return sizes.TryGetValue(size, out var f) ? f : sizes[size] = new XFont("Helvetica", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, XPdfFontOptions.UnicodeDefault);
        }
        /// <summary>
        /// Widths are measured with DejaVu Sans metrics rather than Helvetica's, so they differ
        /// from iText's widths for the same text.
        /// </summary>
        public float GetWidth(string text, float size) { lock (measure) return (float)measure.MeasureString(text, X(size)).Width; }
    }

    public static class PdfFontFactory
    {
        /// <summary>
        /// Any name gives Helvetica mapped to DejaVu Sans, in bold when the name ends in Bold;
        /// iText throws on a name that is not a standard font or a font file.
        /// </summary>
        public static PdfFont CreateFont(string name) => new(name.EndsWith("Bold", StringComparison.OrdinalIgnoreCase));
    }
}

namespace iText.Kernel.Geom
{
    public class Rectangle(float width, float height)
    {
        public float GetWidth() => width;
        public float GetHeight() => height;
    }

    public class PageSize(float width, float height) : Rectangle(width, height)
    {
        public static readonly PageSize A4 = new(595, 842);
        public PageSize Rotate() => new(GetHeight(), GetWidth());
    }
}

namespace iText.Kernel.Pdf
{
    public class PdfWriter(Stream stream) : IDisposable
    {
        internal readonly Stream Stream = stream;
        /// <summary>
        /// This leaves the stream open, whereas iText closes the writer's stream when the document
        /// or the writer is closed, unless told not to.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The PDFsharp document. One page at a time holds an open XGraphics, shared by layout and overlays.</summary>
    public class PdfDocument(PdfWriter writer) : IDisposable
    {
        internal readonly P.PdfDocument X = new();
        readonly List<PdfPage> pages = [];
        XGraphics? gfx;
        PdfPage? gfxPage;
        bool closed;

        public int GetNumberOfPages() => pages.Count;
        public PdfPage GetPage(int n) => pages[n - 1];

        internal PdfPage AddPage(Rectangle size)
        {
            var p = X.AddPage();
            p.Width = XUnit.FromPoint(size.GetWidth());
            p.Height = XUnit.FromPoint(size.GetHeight());
            var page = new PdfPage(this, p, size);
            pages.Add(page);
            return page;
        }

        internal XGraphics Gfx(PdfPage page)
        {
            if (gfxPage != page) { EndDraw(); gfx = XGraphics.FromPdfPage(page.X, XGraphicsPdfPageOptions.Append); gfxPage = page; }
            return gfx!;
        }

        internal void EndDraw() { gfx?.Dispose(); gfx = null; gfxPage = null; }

        public void Close()
        {
            if (closed) return;
            closed = true;
            EndDraw();
            // A document with no pages gets one blank A4 page here, whereas iText throws on
            // closing it because the document has no pages.
            if (pages.Count == 0) AddPage(PageSize.A4);
            X.Save(writer.Stream, false);
        }

        public void Dispose() => Close();
    }

    public class PdfPage
    {
        internal readonly PdfDocument Doc;
        internal readonly P.PdfPage X;
        readonly Rectangle size;
        internal PdfPage(PdfDocument doc, P.PdfPage page, Rectangle size) { Doc = doc; X = page; this.size = size; }
        public Rectangle GetPageSize() => size;
        public PdfStream NewContentStreamAfter() => new(this);
        public PdfResources GetResources() => new();
        internal XGraphics Gfx() => Doc.Gfx(this);
    }

    public class PdfStream { internal readonly PdfPage Page; internal PdfStream(PdfPage page) => Page = page; }
    public class PdfResources { }
}

namespace iText.Kernel.Pdf.Extgstate
{
    public class PdfExtGState
    {
        internal float FillOpacity = 1;
        public PdfExtGState SetFillOpacity(float opacity) { FillOpacity = opacity; return this; }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.Kernel.Pdf;

    /// <summary>Draws on a finished page, in iText's coordinates, through the page's XGraphics.</summary>
    public class PdfCanvas
    {
        record struct State(Color Fill, Color Stroke, float LineWidth, float Alpha, PdfFont? Font, float Size);
        internal readonly PdfPage Page;
        State s = new(ColorConstants.BLACK, ColorConstants.BLACK, 1, 1, null, 12);
        readonly Stack<State> saved = new();
        double[] tm = [1, 0, 0, 1, 0, 0];
        readonly List<(double X, double Y)> path = [];

        public PdfCanvas(PdfPage page) => Page = page;
        public PdfCanvas(PdfStream stream, PdfResources resources, PdfDocument pdf) : this(stream.Page) { }

        double H => Page.GetPageSize().GetHeight();
        public PdfCanvas SaveState() { saved.Push(s); return this; }
        public PdfCanvas RestoreState() { s = saved.Pop(); return this; }
        public PdfCanvas SetExtGState(PdfExtGState g) { s.Alpha = g.FillOpacity; return this; }
        public PdfCanvas BeginText() { tm = [1, 0, 0, 1, 0, 0]; return this; }
        public PdfCanvas EndText() => this;
        public PdfCanvas SetFontAndSize(PdfFont font, float size) { s.Font = font; s.Size = size; return this; }
        public PdfCanvas SetFillColor(Color c) { s.Fill = c; return this; }
        public PdfCanvas SetStrokeColor(Color c) { s.Stroke = c; return this; }
        public PdfCanvas SetLineWidth(float w) { s.LineWidth = w; return this; }
        public PdfCanvas SetTextMatrix(float a, float b, float c, float d, float e, float f) { tm = [a, b, c, d, e, f]; return this; }
        public PdfCanvas MoveText(double x, double y) { tm[4] += x * tm[0] + y * tm[2]; tm[5] += x * tm[1] + y * tm[3]; return this; }

        public PdfCanvas ShowText(string text)
        {
            var font = s.Font ?? PdfFontFactory.CreateFont("Helvetica");
            var g = Page.Gfx();
            var st = g.Save();
            g.MultiplyTransform(new XMatrix(tm[0], -tm[1], -tm[2], tm[3], tm[4], H - tm[5]));
            if (text.Length > 0) g.DrawString(text, font.X(s.Size), s.Fill.Brush(s.Alpha), 0, 0, XStringFormats.BaseLineLeft);
            g.Restore(st);
            return MoveText(font.GetWidth(text, s.Size), 0);
        }

        public PdfCanvas MoveTo(double x, double y) { path.Clear(); path.Add((x, y)); return this; }
        public PdfCanvas LineTo(double x, double y) { path.Add((x, y)); return this; }

        public PdfCanvas Stroke()
        {
            var pen = new XPen(s.Stroke.X, s.LineWidth);
            for (int i = 1; i < path.Count; i++) Page.Gfx().DrawLine(pen, path[i - 1].X, H - path[i - 1].Y, path[i].X, H - path[i].Y);
            path.Clear();
            return this;
        }

        public void Release() { }
    }
}

namespace iText.Kernel.Pdf.Canvas.Draw
{
    public class SolidLine(float lineWidth) { internal readonly float Width = lineWidth; }
}
