// Stands in for Aspose.Words' Range, BookmarkCollection and Bookmark (a paid library that cannot
// be had here): the bookmarks and hyperlink fields of a document's body.
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class Range
    {
        private readonly Document _document;

        internal Range(Document document)
        {
            _document = document;
        }

        public BookmarkCollection Bookmarks
        {
            get { return new BookmarkCollection(_document); }
        }

        public IEnumerable<Aspose.Words.Fields.Field> Fields
        {
            get { return _document.Body.Descendants<W.Hyperlink>().ToList().Select(h => new Aspose.Words.Fields.FieldHyperlink(_document, h)); }
        }
    }

    public class BookmarkCollection
    {
        private readonly Document _document;

        internal BookmarkCollection(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Null when the document has no bookmark of that name.
        /// </summary>
        public Bookmark this[string name]
        {
            get
            {
                var start = _document.Body.Descendants<W.BookmarkStart>().FirstOrDefault(b => b.Name == name);
                return start == null ? null : new Bookmark(_document, start);
            }
        }
    }

    public class Bookmark
    {
        private readonly Document _document;
        internal readonly W.BookmarkStart Start;

        internal Bookmark(Document document, W.BookmarkStart start)
        {
            _document = document;
            Start = start;
        }

        public string Name
        {
            get { return Start.Name; }
        }

        internal W.BookmarkEnd End
        {
            get { return _document.Body.Descendants<W.BookmarkEnd>().FirstOrDefault(e => e.Id.Value == Start.Id.Value); }
        }

        /// <summary>
        /// The runs between the bookmark's start and end, in document order.
        /// </summary>
        private List<W.Run> Runs()
        {
            var all = _document.Body.Descendants().ToList();
            int first = all.IndexOf(Start), last = all.IndexOf(End);
            return all.Skip(first + 1).Take(last - first - 1).OfType<W.Run>().ToList();
        }

        /// <summary>
        /// Setting it replaces the bookmark's runs with one run holding the text.
        /// </summary>
        public string Text
        {
            get { return string.Concat(Runs().SelectMany(r => r.Elements<W.Text>()).Select(t => t.Text)); }
            set
            {
                foreach (var run in Runs())
                {
                    run.Remove();
                }
                if (!string.IsNullOrEmpty(value))
                    Start.InsertAfterSelf(new W.Run(new W.Text(value) { Space = SpaceProcessingModeValues.Preserve }));
            }
        }

        /// <summary>
        /// Removes the bookmark; its text stays.
        /// </summary>
        public void Remove()
        {
            End?.Remove();
            Start.Remove();
        }
    }
}
