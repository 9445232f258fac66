/*
 * Collects each resource an Aspose.Html save hands it into its own memory stream, paired with that
 * resource, so callers can read the saved bytes afterwards.
 */
using Aspose.Html;
using Aspose.Html.Rendering.Image.Pages;
using Aspose.Html.Saving;
using Aspose.Html.Saving.ResourceHandlers;
using System;
using System.Collections.Generic;
using System.IO;
using HTMLConverter;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace DorriRio
{
    internal class HtmlMemoryResourceHandler : ResourceHandler
    {
        /// <summary>
        /// Grows in handling order, and nothing here disposes the streams.
        /// </summary>
        public List<Tuple<Stream, Resource>> Streams;
        public HtmlMemoryResourceHandler()
        {
            Streams = new List<Tuple<Stream, Resource>>();
        }

        public override void HandleResource(Resource resource, ResourceHandlingContext context)
        {
            var stream = new MemoryStream();
            Streams.Add(new Tuple<Stream, Resource>(stream, resource));

            resource.WithOutputUrl(new Url(Path.GetFileName(resource.OriginalUrl.Pathname), "memory:///"))
                .Save(stream, context);
        }


    }
}
