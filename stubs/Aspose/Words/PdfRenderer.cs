// Stands in for Aspose.Words' PDF renderer (a paid library that cannot be had here): lays out the
// visible text of a document, paragraph by paragraph, on A4 pages and writes them into a PDF
// through PDFsharp. A page break starts a new page; there is no other layout. Document.PageCount
// counts the pages of this same layout.
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    internal static class PdfRenderer
    {
        private const double Margin = 50;
        private static readonly XSize Size = PageSizeConverter.ToSize(PageSize.A4);

        internal static int PageCount(W.Body body)
        {
            return Layout(body).Count;
        }

        internal static void Save(W.Body body, string fileName)
        {
            var font = Font;
            var pdf = new PdfDocument();
            foreach (var lines in Layout(body))
            {
                var page = pdf.AddPage();
                page.Size = PageSize.A4;
                using (var graphics = XGraphics.FromPdfPage(page))
                {
                    foreach (var line in lines)
                        graphics.DrawString(line.Item1, font, XBrushes.Black, Margin, line.Item2, XStringFormats.TopLeft);
                }
            }
            pdf.Save(fileName);
        }

        private static XFont Font
        {
            get { return new XFont("Arial", 10); }
        }

        /// <summary>
        /// The pages, each as its lines with their tops.
        /// </summary>
        private static List<List<Tuple<string, double>>> Layout(W.Body body)
        {
            var font = Font;
            double lineHeight = font.GetHeight() * 1.2;
            var pages = new List<List<Tuple<string, double>>> { new List<Tuple<string, double>>() };
            double y = Margin;
            using (var measure = XGraphics.CreateMeasureContext(Size, XGraphicsUnit.Point, XPageDirection.Downwards))
            {
                foreach (var paragraph in body.Descendants<W.Paragraph>())
                {
                    if (paragraph.Descendants<W.Break>().Any(IsPageBreak))
                    {
                        pages.Add(new List<Tuple<string, double>>());
                        y = Margin;
                    }
                    foreach (var line in Lines(Text(paragraph), font, measure, Size.Width - 2 * Margin))
                    {
                        if (y + lineHeight > Size.Height - Margin)
                        {
                            pages.Add(new List<Tuple<string, double>>());
                            y = Margin;
                        }
                        pages[pages.Count - 1].Add(Tuple.Create(line, y));
                        y += lineHeight;
                    }
                    y += lineHeight / 2;
                }
            }
            return pages;
        }

        private static bool IsPageBreak(W.Break b)
        {
            return b.Type != null && b.Type.Value == W.BreakValues.Page;
        }

        /// <summary>
        /// The text of the paragraph's runs that are not hidden, with line breaks as "\n".
        /// </summary>
        private static string Text(W.Paragraph paragraph)
        {
            var visible = paragraph.Descendants<W.Run>().Where(r =>
                r.RunProperties?.Vanish == null || (r.RunProperties.Vanish.Val != null && !r.RunProperties.Vanish.Val.Value));
            return string.Concat(visible.SelectMany(r => r.ChildElements).Select(c =>
                c is W.Text ? ((W.Text)c).Text : c is W.Break ? (IsPageBreak((W.Break)c) ? "" : "\n") : c is W.TabChar ? "    " : ""));
        }

        /// <summary>
        /// The text cut into lines that fit the width, breaking between words.
        /// </summary>
        private static IEnumerable<string> Lines(string text, XFont font, XGraphics graphics, double width)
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
