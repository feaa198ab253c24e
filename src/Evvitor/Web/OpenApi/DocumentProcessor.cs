/*
 * NSwag document processor that sets a fixed contact name, email and URL on the info section of
 * the generated OpenAPI document, replacing any contact set before it runs.
 */
using NSwag;
using NSwag.Generation.Processors.Contexts;
using NSwag.Generation.Processors.Security;

namespace Evvitor.Web.OpenApi
{
    public class DocumentProcessor : NSwag.Generation.Processors.IDocumentProcessor
    {
        public void Process(DocumentProcessorContext context)
        {
            context.Document.Info.Contact = new OpenApiContact
            {
                Name = "Example Vendor",
                Email = "support@vendor.example",
                Url = "https://www.vendor.example"
            };
        }
    }
}
