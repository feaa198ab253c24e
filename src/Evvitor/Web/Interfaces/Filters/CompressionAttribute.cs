/*
 * Before the action runs, wraps the response's output filter in a gzip or deflate stream, so
 * everything written afterwards is compressed, and sets the matching Content-Encoding header.
 */
namespace Evvitor.Web.Interfaces.Filters
{
    using System;
    using System.IO.Compression;
    using System.Web.Mvc;

    /// <summary>
    /// Compresses the action's response with gzip or deflate when the client accepts it.
    /// </summary>
    public class CompressionAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var acceptEncoding = filterContext.HttpContext.Request.Headers["Accept-Encoding"];
            var response = filterContext.HttpContext.Response;
            // Without an Accept-Encoding header or an output filter to wrap, the response stays as
            // it is.
            if (string.IsNullOrEmpty(acceptEncoding) || response.Filter == null)
            {
                return;
            }

            // Gzip wins when the header names both encodings; the test is a case-insensitive
            // substring match.
            if (acceptEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "gzip");
            }
            else if (acceptEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "deflate");
            }
            else
            {
                return;
            }

            // Added only once an encoding is chosen, so caches keep compressed and plain replies
            // apart.
            response.AppendHeader("Vary", "Accept-Encoding");
        }
    }
}
