// Stands in for Aspose.Words (a paid library that cannot be had here): the options and enums
// that SolVeML passes.
namespace Aspose.Words
{
    public enum ImportFormatMode
    {
        UseDestinationStyles
    }

    public enum BreakType
    {
        LineBreak,
        PageBreak
    }

    public enum Underline
    {
        None,
        Single
    }

    public class ImportFormatOptions
    {
        public bool KeepSourceNumbering { get; set; }
    }
}
