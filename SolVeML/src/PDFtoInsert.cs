/*
 * Holds a PDF file name, the bookmark where it goes, and the page number to insert it at.
 */
namespace SolVeML
{
    class PDFtoInsert
    {
        public string BookmarkLocation { get; set; }
        public string PDFfilename { get; set; }
        public int PageNumberToInsertAt { get; internal set; }
    }
}
