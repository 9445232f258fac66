// Stands in for Aspose.Words' Font (a paid library that cannot be had here): the formatting that
// a DocumentBuilder gives the runs it writes.
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class Font
    {
        private const double DefaultSize = 11;

        public double Size { get; set; } = DefaultSize;
        public bool Hidden { get; set; }
        public bool Bold { get; set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Empty;
        public Underline Underline { get; set; }

        public void ClearFormatting()
        {
            Size = DefaultSize;
            Hidden = false;
            Bold = false;
            Color = System.Drawing.Color.Empty;
            Underline = Underline.None;
        }

        /// <summary>
        /// Run properties in the order the schema asks for.
        /// </summary>
        internal W.RunProperties RunProperties()
        {
            var properties = new W.RunProperties();
            if (Bold)
                properties.AppendChild(new W.Bold());
            if (Hidden)
                properties.AppendChild(new W.Vanish());
            if (!Color.IsEmpty)
                properties.AppendChild(new W.Color { Val = Color.R.ToString("X2") + Color.G.ToString("X2") + Color.B.ToString("X2") });
            properties.AppendChild(new W.FontSize { Val = ((int)(Size * 2)).ToString() });
            if (Underline == Underline.Single)
                properties.AppendChild(new W.Underline { Val = W.UnderlineValues.Single });
            return properties;
        }
    }
}
