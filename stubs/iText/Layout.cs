// Stand-in for iText 7 (iText.Layout.*), written on PDFsharp 6.2.4 from the report generators' calls; not iText's code.
// Flow layout: paragraphs, tables (header rows repeated after each page break), images and rules go down the page
// and start a new page when full; overlays are drawn afterwards on the finished pages through PdfCanvas/Canvas.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Canvas.Draw;
using iText.IO.Font.Constants;
using iText.IO.Image;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using PdfSharp.Drawing;

namespace iText.Layout
{
    /// <summary>
    /// immediateFlush is ignored, so every page stays open for overlays until the PdfDocument
    /// closes; in iText, pages flushed at once can no longer be drawn on.
    /// </summary>
    public class Document(PdfDocument pdf, PageSize size, bool immediateFlush = true) : IDisposable
    {
        float top = 36, right = 36, bottom = 36, left = 36;
        PdfPage? page;
        internal float Y;

        public void SetMargins(float top, float right, float bottom, float left) { this.top = top; this.right = right; this.bottom = bottom; this.left = left; }
        public void SetBottomMargin(float margin) => bottom = margin;

        public Document Add(LayoutElement element)
        {
            if (page == null) NewPage();
            element.Layout(this);
            return this;
        }

        public void Flush() => pdf.EndDraw();
        public void Close() => pdf.Close();
        public void Dispose() => Close();

        internal float Left => left;
        internal float Width => size.GetWidth() - left - right;
        internal XGraphics Gfx => page!.Gfx();
        internal bool Fits(float height) => Y + height <= size.GetHeight() - bottom;
        internal void NewPage() { page = pdf.AddPage(size); Y = top; }
        internal void Need(float height) { if (!Fits(height)) NewPage(); }
    }

    public class Canvas(PdfCanvas canvas, Rectangle area)
    {
        /// <summary>One line of the paragraph's text; x is its left, centre or right end, y its baseline.</summary>
        public Canvas ShowTextAligned(Paragraph p, float x, float y, TextAlignment alignment)
        {
            var w = p.F.GetWidth(p.Text, p.Sz);
            canvas.SaveState().BeginText().SetFontAndSize(p.F, p.Sz).SetFillColor(p.FontColor ?? ColorConstants.BLACK)
                .MoveText(alignment == TextAlignment.CENTER ? x - w / 2 : alignment == TextAlignment.RIGHT ? x - w : x, y)
                .ShowText(p.Text).EndText().RestoreState();
            return this;
        }

        public void Close() { }
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment { LEFT, CENTER, RIGHT, JUSTIFIED }
    public enum HorizontalAlignment { LEFT, CENTER, RIGHT }

    public class UnitValue(float value)
    {
        internal readonly float Value = value;
        public static UnitValue[] CreatePercentArray(float[] values) => values.Select(v => new UnitValue(v)).ToArray();
    }
}

namespace iText.Layout.Borders
{
    public abstract class Border(Color color, float width)
    {
        public static readonly Border NO_BORDER = null!;
        internal readonly Color Color = color;
        internal readonly float Width = width;
    }

    public class SolidBorder(Color color, float width) : Border(color, width);
}

namespace iText.Layout.Element
{
    /// <summary>What every layout element carries; the fluent setters are on <see cref="Element{T}"/>.</summary>
    public abstract class LayoutElement
    {
        internal PdfFont? Font;
        internal float? Size;
        internal Color? FontColor, Background;
        internal TextAlignment? Align;
        internal HorizontalAlignment? HAlign;
        internal float MarginTop, MarginBottom, Padding;
        internal Border? BorderTop, BorderRight, BorderBottom, BorderLeft;
        internal abstract void Layout(Document d);
    }

    public abstract class Element<T> : LayoutElement where T : Element<T>
    {
        public T SetFont(PdfFont font) { Font = font; return (T)this; }
        public T SetFontSize(float size) { Size = size; return (T)this; }
        public T SetFontColor(Color color) { FontColor = color; return (T)this; }
        public T SetTextAlignment(TextAlignment alignment) { Align = alignment; return (T)this; }
        public T SetHorizontalAlignment(HorizontalAlignment alignment) { HAlign = alignment; return (T)this; }
        public T SetMargin(float margin) { MarginTop = MarginBottom = margin; return (T)this; }
        public T SetMarginTop(float margin) { MarginTop = margin; return (T)this; }
        public T SetMarginBottom(float margin) { MarginBottom = margin; return (T)this; }
        public T SetBackgroundColor(Color color) { Background = color; return (T)this; }
        public T SetPadding(float padding) { Padding = padding; return (T)this; }
        public T SetBorder(Border border) { BorderTop = BorderRight = BorderBottom = BorderLeft = border; return (T)this; }
        public T SetBorderLeft(Border border) { BorderLeft = border; return (T)this; }
    }

    public class Paragraph : Element<Paragraph>
    {
        internal readonly string Text;
        public Paragraph(string text) { Text = text ?? ""; MarginBottom = 2; }

        internal PdfFont F => Font ??= PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
        internal float Sz => Size ?? 12;
        float LineHeight => Sz * 1.2f;

        /// <summary>The text broken at new lines and wrapped at spaces (or inside a word too long for the width).</summary>
        List<string> Lines(float width)
        {
            var lines = new List<string>();
            foreach (var part in Text.Split('\n'))
            {
                var line = "";
                foreach (var word in part.Split(' '))
                {
                    var t = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && F.GetWidth(t, Sz) > width) { lines.Add(line); t = word; }
                    while (t.Length > 1 && F.GetWidth(t, Sz) > width)
                    {
                        int n = t.Length - 1;
                        while (n > 1 && F.GetWidth(t[..n], Sz) > width) n--;
                        lines.Add(t[..n]);
                        t = t[n..];
                    }
                    line = t;
                }
                lines.Add(line);
            }
            return lines;
        }

        internal float Height(float width) => MarginTop + MarginBottom + Lines(width).Count * LineHeight;

        void DrawLine(XGraphics g, string line, float x, float top, float width, TextAlignment? inherited)
        {
            if (line.Length == 0) return;
            var a = Align ?? inherited ?? TextAlignment.LEFT;
            var w = F.GetWidth(line, Sz);
            // JUSTIFIED is drawn here as LEFT, while iText spreads each justified line except the
            // last to the full width.
            var lx = a == TextAlignment.CENTER ? x + (width - w) / 2 : a == TextAlignment.RIGHT ? x + width - w : x;
            g.DrawString(line, F.X(Sz), (FontColor ?? ColorConstants.BLACK).Brush(), lx, top + Sz * 0.95f, XStringFormats.BaseLineLeft);
        }

        /// <summary>Inside a cell: drawn at once, returns the height used.</summary>
        internal float Draw(XGraphics g, float x, float top, float width, TextAlignment? inherited)
        {
            var y = top + MarginTop;
            foreach (var line in Lines(width)) { DrawLine(g, line, x, y, width, inherited); y += LineHeight; }
            return y + MarginBottom - top;
        }

        internal override void Layout(Document d)
        {
            d.Y += MarginTop;
            foreach (var line in Lines(d.Width))
            {
                d.Need(LineHeight);
                DrawLine(d.Gfx, line, d.Left, d.Y, d.Width, null);
                d.Y += LineHeight;
            }
            d.Y += MarginBottom;
        }
    }

    public class Cell : Element<Cell>
    {
        readonly List<Paragraph> items = [];
        public Cell() { Padding = 2; BorderTop = BorderRight = BorderBottom = BorderLeft = new SolidBorder(ColorConstants.BLACK, 0.5f); }
        public Cell Add(Paragraph p) { items.Add(p); return this; }

        internal float Height(float width) => 2 * Padding + items.Sum(p => p.Height(width - 2 * Padding));

        internal void Draw(XGraphics g, float x, float y, float w, float h)
        {
            if (Background != null) g.DrawRectangle(Background.Brush(), x, y, w, h);
            var cy = y + Padding;
            foreach (var p in items) cy += p.Draw(g, x + Padding, cy, w - 2 * Padding, Align);
            void Edge(Border? b, float x1, float y1, float x2, float y2) { if (b != null) g.DrawLine(new XPen(b.Color.X, b.Width), x1, y1, x2, y2); }
            Edge(BorderTop, x, y, x + w, y);
            Edge(BorderBottom, x, y + h, x + w, y + h);
            Edge(BorderLeft, x, y, x, y + h);
            Edge(BorderRight, x + w, y, x + w, y + h);
        }

        internal override void Layout(Document d) { var h = Height(d.Width); d.Need(h); Draw(d.Gfx, d.Left, d.Y, d.Width, h); d.Y += h; }
    }

    public class Table : Element<Table>
    {
        readonly float[] widths;
        readonly List<Cell> head = [], body = [];
        public Table(UnitValue[] columns) => widths = columns.Select(c => c.Value).ToArray();
        /// <summary>
        /// Tables here always span the full text width, so this call changes nothing. Each column
        /// gets its share of the sum of the values: for example, [1, 3] on A4 with 36-point margins
        /// (523 points) gives 130.75 and 392.25.
        /// </summary>
        public Table UseAllAvailableWidth() => this;
        public Table AddHeaderCell(Cell cell) { head.Add(cell); return this; }
        public Table AddCell(Cell cell) { body.Add(cell); return this; }

        internal override void Layout(Document d)
        {
            var cw = widths.Select(w => w / widths.Sum() * d.Width).ToArray();
            var headRows = head.Chunk(widths.Length).ToList();
            var bodyRows = body.Chunk(widths.Length).ToList();
            float RowHeight(Cell[] r) => r.Select((c, i) => c.Height(cw[i])).DefaultIfEmpty(0).Max();
            void Row(Cell[] r)
            {
                var h = RowHeight(r);
                var x = d.Left;
                for (int i = 0; i < r.Length; i++) { r[i].Draw(d.Gfx, x, d.Y, cw[i], h); x += cw[i]; }
                d.Y += h;
            }
            void Heads() { foreach (var r in headRows) Row(r); }

            d.Y += MarginTop;
            d.Need(headRows.Sum(RowHeight) + (bodyRows.Count > 0 ? RowHeight(bodyRows[0]) : 0));
            Heads();
            foreach (var r in bodyRows)
            {
                // A row is never split. A row taller than a whole page is drawn past the bottom
                // margin on the new page, after the header rows, whereas iText splits the row's
                // content across pages.
                if (!d.Fits(RowHeight(r))) { d.NewPage(); Heads(); }
                Row(r);
            }
            d.Y += MarginBottom;
        }
    }

    public class Image : Element<Image>
    {
        readonly ImageData data;
        float width, height;
        public Image(ImageData data) { this.data = data; width = (float)data.X.PointWidth; height = (float)data.X.PointHeight; }

        public Image ScaleToFit(float fitWidth, float fitHeight)
        {
            var scale = Math.Min(fitWidth / width, fitHeight / height);
            width *= scale; height *= scale;
            return this;
        }

        internal override void Layout(Document d)
        {
            d.Y += MarginTop;
            d.Need(height);
            var x = HAlign == HorizontalAlignment.CENTER ? d.Left + (d.Width - width) / 2 : HAlign == HorizontalAlignment.RIGHT ? d.Left + d.Width - width : d.Left;
            d.Gfx.DrawImage(data.X, x, d.Y, width, height);
            d.Y += height + MarginBottom;
        }
    }

    public class LineSeparator(SolidLine line) : Element<LineSeparator>
    {
        Color stroke = ColorConstants.BLACK;
        public LineSeparator SetStrokeColor(Color color) { stroke = color; return this; }

        internal override void Layout(Document d)
        {
            d.Y += MarginTop;
            d.Need(line.Width);
            d.Gfx.DrawLine(new XPen(stroke.X, line.Width), d.Left, d.Y + line.Width / 2, d.Left + d.Width, d.Y + line.Width / 2);
            d.Y += line.Width + MarginBottom;
        }
    }
}
