// Stands in for IOwinContext, IOwinRequest, IOwinResponse and OwinContext of Microsoft.Owin (not served, see
// Owin/IAppBuilder.cs): here an OWIN context is a view of the current ASP.NET request and response.
using System;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }

        IAuthenticationManager Authentication { get; }
    }

    public interface IOwinRequest
    {
        Uri Uri { get; }

        RequestCookieCollection Cookies { get; }

        IReadableStringCollection Query { get; }
    }

    public interface IOwinResponse
    {
        void Redirect(string location);
    }

    /// <summary>
    /// One object serves as context, request and response, so Request and Response return this
    /// context; in Microsoft.Owin they are separate request and response objects.
    /// </summary>
    public class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        private readonly HttpContextBase _httpContext;

        public OwinContext(HttpContextBase httpContext)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            Authentication = new AuthenticationManager(httpContext);
        }

        public IOwinRequest Request => this;

        public IOwinResponse Response => this;

        public IAuthenticationManager Authentication { get; }

        public Uri Uri => _httpContext.Request.Url;

        public RequestCookieCollection Cookies => new RequestCookieCollection(_httpContext.Request.Cookies);

        public IReadableStringCollection Query => new ReadableStringCollection(_httpContext.Request.QueryString);

        public void Redirect(string location) => _httpContext.Response.Redirect(location, false);
    }
}
