/*
 * HTTP handler that answers a request with a redirect to a URL fixed at construction.
 */
namespace Evvitor.Web.Interfaces.Routing
{
    using System.Web;

    class RedirectHandler : IHttpHandler
    {
        string _newUrl;

        public RedirectHandler(string newUrl)
        {
            _newUrl = newUrl;
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Passing false skips Response.End and its ThreadAbortException; CompleteRequest then
            // skips the rest of the pipeline.
            context.Response.Redirect(_newUrl, false);
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
