// Stands in for Aspose.Words' PDF renderer (a paid library that cannot be had here): writes the
// visible text of a document, paragraph by paragraph, into a PDF through PDFsharp. A page break
// starts a new page; there is no other layout.
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    internal static class PdfRenderer
    {
        private const double Margin = 50;

        internal static void Save(W.Body body, string fileName)
        {
            var pdf = new PdfDocument();
            var font = new XFont("Arial", 10);
            double lineHeight = font.GetHeight() * 1.2;
            PdfPage page = null;
            XGraphics graphics = null;
            double y = 0;

            void NewPage()
            {
                graphics?.Dispose();
                page = pdf.AddPage();
                graphics = XGraphics.FromPdfPage(page);
                y = Margin;
            }

            NewPage();
            foreach (var paragraph in body.Descendants<W.Paragraph>())
            {
                if (paragraph.Descendants<W.Break>().Any(b => b.Type != null && b.Type.Value == W.BreakValues.Page))
                    NewPage();
                foreach (var line in Lines(Text(paragraph), font, graphics, page.Width.Point - 2 * Margin))
                {
                    if (y + lineHeight > page.Height.Point - Margin)
                        NewPage();
                    graphics.DrawString(line, font, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
                    y += lineHeight;
                }
                y += lineHeight / 2;
            }
            graphics.Dispose();
            pdf.Save(fileName);
        }

        /// <summary>
        /// The text of the paragraph's runs that are not hidden, with line breaks as "\n".
        /// </summary>
        private static string Text(W.Paragraph paragraph)
        {
            var visible = paragraph.Descendants<W.Run>().Where(r =>
                r.RunProperties?.Vanish == null || (r.RunProperties.Vanish.Val != null && !r.RunProperties.Vanish.Val.Value));
            return string.Concat(visible.SelectMany(r => r.ChildElements).Select(c =>
                c is W.Text ? ((W.Text)c).Text : c is W.Break ? "\n" : c is W.TabChar ? "    " : ""));
        }

        /// <summary>
        /// The text cut into lines that fit the width, breaking between words.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> Lines(string text, XFont font, XGraphics graphics, double width)
        {
            foreach (var part in text.Split('\n'))
            {
                var line = "";
                foreach (var word in part.Split(' '))
                {
                    var longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && graphics.MeasureString(longer, font).Width > width)
                    {
                        yield return line;
                        longer = word;
                    }
                    line = longer;
                }
                yield return line;
            }
        }
    }
}
