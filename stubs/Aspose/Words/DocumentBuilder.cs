// Stands in for Aspose.Words' DocumentBuilder (a paid library that cannot be had here): a cursor
// in a document's body that writes runs, links, breaks, tables of contents and whole documents.
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class DocumentBuilder
    {
        private W.Paragraph _paragraph;
        /// <summary>
        /// New content goes in before this child of _paragraph, or at its end when null.
        /// </summary>
        private OpenXmlElement _before;

        /// <summary>
        /// The cursor starts at the beginning of the document.
        /// </summary>
        public DocumentBuilder(Document document)
        {
            Document = document;
            Font = new Font();
            var first = document.Body.Descendants<W.Paragraph>().FirstOrDefault();
            if (first == null)
                MoveToDocumentEnd();
            else
                MoveToStartOf(first);
        }

        public Document Document { get; }

        public Font Font { get; }

        public void Write(string text)
        {
            Insert(new W.Run(Font.RunProperties(), new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        }

        /// <summary>
        /// Writes the text and ends the paragraph; the cursor moves to the start of the next one.
        /// </summary>
        public void Writeln(string text)
        {
            Write(text);
            SplitParagraph();
        }

        public void InsertBreak(BreakType breakType)
        {
            Insert(new W.Run(breakType == BreakType.PageBreak ? new W.Break { Type = W.BreakValues.Page } : new W.Break()));
        }

        /// <summary>
        /// A link to url, or, when isBookmark, to the bookmark of that name.
        /// </summary>
        public void InsertHyperlink(string text, string url, bool isBookmark)
        {
            var link = isBookmark
                ? new W.Hyperlink { Anchor = url }
                : new W.Hyperlink { Id = Document.MainPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), true).Id };
            link.AppendChild(new W.Run(Font.RunProperties(), new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            Insert(link);
        }

        /// <summary>
        /// A TOC field with the given switches, filled in when the fields are updated.
        /// </summary>
        public void InsertTableOfContents(string switches)
        {
            Insert(new W.Run(new W.FieldChar { FieldCharType = W.FieldCharValues.Begin }));
            Insert(new W.Run(new W.FieldCode(" TOC " + switches + " ") { Space = SpaceProcessingModeValues.Preserve }));
            Insert(new W.Run(new W.FieldChar { FieldCharType = W.FieldCharValues.Separate }));
            Insert(new W.Run(new W.FieldChar { FieldCharType = W.FieldCharValues.End }));
            SplitParagraph();
        }

        public void InsertDocument(Document source, ImportFormatMode mode)
        {
            InsertDocument(source, mode, new ImportFormatOptions());
        }

        /// <summary>
        /// The paragraph is split at the cursor and the source's blocks go in between; the cursor
        /// stays at the start of the second half, after the inserted content.
        /// </summary>
        public void InsertDocument(Document source, ImportFormatMode mode, ImportFormatOptions options)
        {
            var tail = SplitParagraph();
            foreach (var block in Document.ImportBlocks(source))
            {
                tail.InsertBeforeSelf(block);
            }
        }

        /// <summary>
        /// Just after the bookmark's start.
        /// </summary>
        public bool MoveToBookmark(string bookmarkName)
        {
            return MoveToBookmark(bookmarkName, true, true);
        }

        /// <summary>
        /// To the bookmark's start or end, before or after it; false when there is no such bookmark.
        /// </summary>
        public bool MoveToBookmark(string bookmarkName, bool isStart, bool isAfter)
        {
            var bookmark = Document.Range.Bookmarks[bookmarkName];
            if (bookmark == null)
                return false;
            OpenXmlElement anchor = isStart ? (OpenXmlElement)bookmark.Start : bookmark.End;
            var paragraph = anchor.Ancestors<W.Paragraph>().FirstOrDefault();
            if (paragraph == null)
            {
                // A bookmark between paragraphs gets a paragraph of its own for the cursor.
                paragraph = new W.Paragraph();
                anchor.InsertAfterSelf(paragraph);
                _paragraph = paragraph;
                _before = null;
                return true;
            }
            while (anchor.Parent != paragraph)
                anchor = anchor.Parent;
            _paragraph = paragraph;
            _before = isAfter ? anchor.NextSibling() : anchor;
            return true;
        }

        public void MoveToDocumentEnd()
        {
            var body = Document.Body;
            _paragraph = body.Elements<W.Paragraph>().LastOrDefault();
            if (_paragraph == null)
            {
                _paragraph = new W.Paragraph();
                var sectionProperties = body.Elements<W.SectionProperties>().LastOrDefault();
                if (sectionProperties != null)
                    sectionProperties.InsertBeforeSelf(_paragraph);
                else
                    body.AppendChild(_paragraph);
            }
            _before = null;
        }

        private void MoveToStartOf(W.Paragraph paragraph)
        {
            _paragraph = paragraph;
            _before = paragraph.ChildElements.FirstOrDefault(c => !(c is W.ParagraphProperties));
        }

        private void Insert(OpenXmlElement inline)
        {
            if (_before != null)
                _before.InsertBeforeSelf(inline);
            else
                _paragraph.AppendChild(inline);
        }

        /// <summary>
        /// Moves what follows the cursor into a new paragraph after this one and puts the cursor
        /// at its start.
        /// </summary>
        private W.Paragraph SplitParagraph()
        {
            var tail = new W.Paragraph();
            if (_paragraph.ParagraphProperties != null)
                tail.AppendChild(_paragraph.ParagraphProperties.CloneNode(true));
            for (var node = _before; node != null;)
            {
                var next = node.NextSibling();
                node.Remove();
                tail.AppendChild(node);
                node = next;
            }
            _paragraph.InsertAfterSelf(tail);
            MoveToStartOf(tail);
            return tail;
        }
    }
}
