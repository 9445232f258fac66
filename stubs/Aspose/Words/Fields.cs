// Stands in for Aspose.Words' Fields namespace (a paid library that cannot be had here): the
// hyperlinks of a document as hyperlink fields.
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words.Fields
{
    public enum FieldType
    {
        FieldHyperlink
    }

    public abstract class Field
    {
        public abstract FieldType Type { get; }
    }

    public class FieldHyperlink : Field
    {
        private readonly Document _document;
        private readonly W.Hyperlink _link;

        internal FieldHyperlink(Document document, W.Hyperlink link)
        {
            _document = document;
            _link = link;
        }

        public override FieldType Type
        {
            get { return FieldType.FieldHyperlink; }
        }

        /// <summary>
        /// The link's target; empty for a link within the document.
        /// </summary>
        public string Address
        {
            get
            {
                var relationship = _link.Id == null ? null : _document.MainPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == _link.Id.Value);
                return relationship == null ? "" : relationship.Uri.OriginalString;
            }
        }

        /// <summary>
        /// The bookmark a link within the document points at; null for other links.
        /// </summary>
        public string SubAddress
        {
            get { return _link.Anchor?.Value; }
        }

        public string DisplayResult
        {
            get { return string.Concat(_link.Descendants<W.Text>().Select(t => t.Text)); }
        }

        /// <summary>
        /// Setting it replaces the link's runs with one unformatted run holding the text.
        /// </summary>
        public string Result
        {
            get { return DisplayResult; }
            set
            {
                _link.RemoveAllChildren<W.Run>();
                if (!string.IsNullOrEmpty(value))
                    _link.AppendChild(new W.Run(new W.Text(value) { Space = SpaceProcessingModeValues.Preserve }));
            }
        }

        /// <summary>
        /// Replaces the link with its runs.
        /// </summary>
        public void Unlink()
        {
            foreach (var child in _link.ChildElements.ToList())
            {
                child.Remove();
                _link.InsertBeforeSelf(child);
            }
            _link.Remove();
        }
    }
}
