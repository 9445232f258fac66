// Stands in for Aspose.Words' Document (a paid library that cannot be had here): a Word document
// held in memory through DocumentFormat.OpenXml. It opens .docx and .dotx files, and an .htm or
// .html file as its text paragraphs; it saves .docx, and .pdf through PdfRenderer.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using HtmlAgilityPack;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    /// <summary>
    /// A node knows its document; here the document is the only node.
    /// </summary>
    public abstract class Node
    {
        public Document Document
        {
            get { return (Document)this; }
        }
    }

    public class Document : Node
    {
        internal readonly WordprocessingDocument Package;

        /// <summary>
        /// An empty document with one paragraph.
        /// </summary>
        public Document()
        {
            Package = WordprocessingDocument.Create(new MemoryStream(), WordprocessingDocumentType.Document);
            Package.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph()));
        }

        public Document(string fileName) : this()
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".htm" || extension == ".html")
            {
                Body.RemoveAllChildren();
                foreach (var text in HtmlParagraphs(fileName))
                {
                    Body.AppendChild(new W.Paragraph(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve })));
                }
                return;
            }
            Package.Dispose();
            var stream = new MemoryStream();
            var bytes = File.ReadAllBytes(fileName);
            stream.Write(bytes, 0, bytes.Length);
            Package = WordprocessingDocument.Open(stream, true);
        }

        internal MainDocumentPart MainPart
        {
            get { return Package.MainDocumentPart; }
        }

        internal W.Body Body
        {
            get { return MainPart.Document.Body; }
        }

        public Range Range
        {
            get { return new Range(this); }
        }

        /// <summary>
        /// The pages that saving the document as .pdf would give now.
        /// </summary>
        public int PageCount
        {
            get { return PdfRenderer.PageCount(Body); }
        }

        /// <summary>
        /// The source's content at the end of the document, beginning on a new page.
        /// </summary>
        public void AppendDocument(Document source, ImportFormatMode mode, ImportFormatOptions options)
        {
            var sectionProperties = Body.Elements<W.SectionProperties>().LastOrDefault();
            var blocks = ImportBlocks(source);
            blocks.Insert(0, new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
            foreach (var block in blocks)
            {
                if (sectionProperties != null)
                    sectionProperties.InsertBeforeSelf(block);
                else
                    Body.AppendChild(block);
            }
        }

        /// <summary>
        /// Word updates the fields (the table of contents among them) when it opens the saved file.
        /// </summary>
        public void UpdateFields()
        {
            var settingsPart = MainPart.DocumentSettingsPart ?? MainPart.AddNewPart<DocumentSettingsPart>();
            if (settingsPart.Settings == null)
                settingsPart.Settings = new W.Settings();
            settingsPart.Settings.RemoveAllChildren<W.UpdateFieldsOnOpen>();
            settingsPart.Settings.AddChild(new W.UpdateFieldsOnOpen { Val = true });
        }

        public void Save(string fileName)
        {
            if (Path.GetExtension(fileName).ToLowerInvariant() == ".pdf")
            {
                PdfRenderer.Save(Body, fileName);
                return;
            }
            Package.Save();
            using (var copy = (WordprocessingDocument)Package.Clone(fileName, true))
            {
                if (copy.DocumentType != WordprocessingDocumentType.Document)
                    copy.ChangeDocumentType(WordprocessingDocumentType.Document);
            }
        }

        /// <summary>
        /// Copies of the source's body blocks, with their hyperlinks, images and bookmark ids made
        /// valid in this document.
        /// </summary>
        internal List<OpenXmlElement> ImportBlocks(Document source)
        {
            var blocks = source.Body.ChildElements.Where(e => !(e is W.SectionProperties)).Select(e => e.CloneNode(true)).ToList();
            foreach (var link in blocks.SelectMany(b => b.Descendants<W.Hyperlink>()).Where(h => h.Id != null))
            {
                var relationship = source.MainPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == link.Id.Value);
                link.Id = relationship == null ? null : MainPart.AddHyperlinkRelationship(relationship.Uri, relationship.IsExternal).Id;
            }
            foreach (var blip in blocks.SelectMany(b => b.Descendants<DocumentFormat.OpenXml.Drawing.Blip>()).Where(b => b.Embed != null))
            {
                var image = (ImagePart)source.MainPart.GetPartById(blip.Embed.Value);
                var copy = MainPart.AddImagePart(image.ContentType);
                using (var data = image.GetStream())
                {
                    copy.FeedData(data);
                }
                blip.Embed = MainPart.GetIdOfPart(copy);
            }
            int nextId = Body.Descendants<W.BookmarkStart>().Select(b => int.Parse(b.Id.Value)).DefaultIfEmpty(0).Max() + 1;
            var newIds = new Dictionary<string, string>();
            foreach (var start in blocks.SelectMany(b => b.Descendants<W.BookmarkStart>()))
            {
                newIds[start.Id.Value] = (nextId++).ToString();
                start.Id = newIds[start.Id.Value];
            }
            foreach (var end in blocks.SelectMany(b => b.Descendants<W.BookmarkEnd>()).Where(e => newIds.ContainsKey(e.Id.Value)))
            {
                end.Id = newIds[end.Id.Value];
            }
            return blocks;
        }

        private static IEnumerable<string> HtmlParagraphs(string fileName)
        {
            var html = new HtmlDocument();
            html.Load(fileName);
            var blocks = html.DocumentNode.SelectNodes("//p|//h1|//h2|//h3|//h4|//h5|//h6|//li|//pre");
            var texts = blocks == null
                ? html.DocumentNode.InnerText.Split('\n')
                : blocks.Select(b => b.InnerText);
            return texts.Select(t => HtmlEntity.DeEntitize(t).Trim()).Where(t => t.Length > 0).ToList();
        }
    }
}
