// Stand-in for iText 7 (iText.IO.*), written on PDFsharp 6.2.4 from the report generators' calls; not iText's code.
using PdfSharp.Drawing;

namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";
        public const string HELVETICA_BOLD = "Helvetica-Bold";
    }
}

namespace iText.IO.Image
{
    public class ImageData
    {
        internal readonly XImage X;
        internal ImageData(byte[] bytes) => X = XImage.FromStream(new MemoryStream(bytes));
    }

    public static class ImageDataFactory
    {
        /// <summary>Reads the image at once, so unreadable bytes fail here as the callers expect.</summary>
        public static ImageData Create(byte[] bytes) => new(bytes);
    }
}
