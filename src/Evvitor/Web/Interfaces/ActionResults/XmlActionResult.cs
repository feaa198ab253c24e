/*
 * Streams an XDocument straight into the HTTP response as an MVC action result. The content type
 * defaults to text/xml and can be changed through MimeType, and the indentation mode defaults to
 * none and can be changed through Formatting.
 */
using System;
using System.Text;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;

namespace Evvitor.Web.Interfaces.ActionResults {
    public sealed class XmlActionResult : ActionResult {
        private readonly XDocument _document;

        public XmlActionResult(XDocument document) {
            if (document == null) {
                throw new ArgumentNullException("document");
            }
            _document = document;
            MimeType = "text/xml";
            Formatting = Formatting.None;
        }

        public Formatting Formatting { get; set; }
        public string MimeType { get; set; }

        public override void ExecuteResult(ControllerContext context) {
            // Clearing the response first discards any output already buffered, so nothing written
            // earlier ends up in front of the XML.
            context.HttpContext.Response.Clear();
            context.HttpContext.Response.ContentType = MimeType;
            // The encoding is always UTF-8 whatever MimeType says. Disposing the writer at the end
            // of the using block flushes the XML into the output stream.
            using (var writer = new XmlTextWriter(context.HttpContext.Response.OutputStream, Encoding.UTF8) { Formatting = Formatting }) {
                _document.WriteTo(writer);
            }
        }
    }
}
