// Stands in for GetOwinContext() of Microsoft.Owin.Host.SystemWeb (namespace System.Web): the OWIN view of the
// current request (Microsoft.Owin/OwinContext.cs).
using Microsoft.Owin;

namespace System.Web
{
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context) => new OwinContext(new HttpContextWrapper(context));

        public static IOwinContext GetOwinContext(this HttpContextBase context) => new OwinContext(context);
    }
}
