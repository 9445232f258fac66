using System.Linq;

namespace SolVeML
{
    /// <summary>
    /// Metadata panel type
    /// </summary>
    public enum PanelType
    {
        /// <summary>
        /// First member, so it is the default value of an unset PanelType.
        /// </summary>
        undefined,          // we don't know this panel
        htmlbox,            // RTF box output is in HTML 
        /// <summary>
        /// Markdown kept inline differs from externalmarkdown, whose text comes from a separate
        /// file.
        /// </summary>
        inlinemarkdown,     // Panel composed of in line markdown
        texbox,             // RTF box
        externalmarkdown,   // Panel composed of text from external markdown file
        video,              // Video panel based on web video
        offlinevideo        // Video panel based on static video file
    }
}
