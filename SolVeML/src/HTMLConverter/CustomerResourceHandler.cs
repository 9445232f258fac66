/*
 * Acts as a file-system resource handler that rewrites references only for resources that were
 * found, and leaves missing ones as written in the source.
 */
using Aspose.Html.Saving;
using Aspose.Html.Saving.ResourceHandlers;

namespace HTMLConverter
{
    public class CustomerResourceHandler : FileSystemResourceHandler
    {
        public CustomerResourceHandler(Aspose.Html.Url outputUrl) : base(outputUrl)
        {

        }

        public CustomerResourceHandler(string outputPath) : base(outputPath)
        {
        }

        public override string HandleResourceReference(Resource resource, ResourceHandlingContext context)
        {
            if (resource.Status != ResourceStatus.NotFound)
            {
                return base.HandleResourceReference(resource, context);
            }

            // A NotFound resource keeps its original reference instead of a rewritten local path.
            return resource.OriginalReference;
        }
    }
}
