// Stands in for Aspose.Words' Drawing.Shape (a paid library that cannot be had here): the size
// of a shape as SolVeML scales it.
namespace Aspose.Words.Drawing
{
    public class Shape
    {
        public bool AspectRatioLocked { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }
}
