// Stands in for Owin.Security.Providers.LinkedIn (not served): the LinkedIn sign-in options and provider callbacks
// that AuthConfig sets (plain stand-in, see Owin/IAppBuilder.cs).
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Provider;

namespace Owin.Security.Providers.LinkedIn
{
    public class LinkedInAuthenticationOptions : AuthenticationOptions
    {
        public LinkedInAuthenticationOptions() : base("LinkedIn")
        {
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public ILinkedInAuthenticationProvider Provider { get; set; }

        public HttpMessageHandler BackchannelHttpHandler { get; set; }
    }

    public interface ILinkedInAuthenticationProvider
    {
        void ApplyRedirect(LinkedInApplyRedirectContext context);

        Task Authenticated(LinkedInAuthenticatedContext context);
    }

    public class LinkedInAuthenticationProvider : ILinkedInAuthenticationProvider
    {
        public Action<LinkedInApplyRedirectContext> OnApplyRedirect { get; set; }

        public Func<LinkedInAuthenticatedContext, Task> OnAuthenticated { get; set; }

        /// <summary>
        /// Nothing happens while OnApplyRedirect is null, while the library's provider starts with
        /// a handler that redirects the response to context.RedirectUri.
        /// </summary>
        public virtual void ApplyRedirect(LinkedInApplyRedirectContext context) => OnApplyRedirect?.Invoke(context);

        public virtual Task Authenticated(LinkedInAuthenticatedContext context) => OnAuthenticated?.Invoke(context) ?? Task.CompletedTask;
    }

    public class LinkedInApplyRedirectContext : BaseContext
    {
        public LinkedInApplyRedirectContext(Microsoft.Owin.IOwinContext context, string redirectUri) : base(context)
        {
            RedirectUri = redirectUri;
        }

        public string RedirectUri { get; }
    }

    public class LinkedInAuthenticatedContext : BaseContext
    {
        public LinkedInAuthenticatedContext(Microsoft.Owin.IOwinContext context) : base(context)
        {
        }
    }
}
