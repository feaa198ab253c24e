// Stands in for the option, provider, context and notification types of Microsoft.Owin.Security.Cookies,
// .Provider, .Notifications, .MicrosoftAccount and .OpenIdConnect (not served, see Owin/IAppBuilder.cs): the
// members AuthConfig sets and its callbacks read.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.Provider
{
    public abstract class BaseContext
    {
        protected BaseContext(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; }

        public IOwinRequest Request => OwinContext.Request;

        public IOwinResponse Response => OwinContext.Response;
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base("Cookies")
        {
        }

        /// <summary>
        /// Null unless set in this stub; Microsoft.Owin's options start with ".AspNet.Cookies".
        /// </summary>
        public string CookieName { get; set; }

        public TimeSpan ExpireTimeSpan { get; set; } = TimeSpan.FromDays(14);
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class BaseNotification<TOptions> : BaseContext
    {
        public BaseNotification(IOwinContext context, TOptions options) : base(context)
        {
            Options = options;
        }

        public TOptions Options { get; }
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context, TOptions options) : base(context, options)
        {
        }

        public TMessage ProtocolMessage { get; set; }
    }

    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public SecurityTokenValidatedNotification(IOwinContext context, TOptions options) : base(context, options)
        {
        }

        public TMessage ProtocolMessage { get; set; }

        public AuthenticationTicket AuthenticationTicket { get; set; }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions() : base("OpenIdConnect")
        {
        }

        public string Authority { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string ResponseType { get; set; }

        public string RedirectUri { get; set; }

        public HttpMessageHandler BackchannelHttpHandler { get; set; }

        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }

    /// <summary>
    /// Both callbacks start null in this stub; Microsoft.Owin's notifications start with callbacks
    /// that do nothing, so there the middleware can call them unchecked.
    /// </summary>
    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }

        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
    }
}

namespace Microsoft.Owin.Security.MicrosoftAccount
{
    public class MicrosoftAccountAuthenticationOptions : AuthenticationOptions
    {
        /// <summary>
        /// AuthenticationMode stays Active in this stub, while Microsoft.Owin's Microsoft account
        /// options start as Passive.
        /// </summary>
        public MicrosoftAccountAuthenticationOptions() : base("Microsoft")
        {
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public IMicrosoftAccountAuthenticationProvider Provider { get; set; }

        public HttpMessageHandler BackchannelHttpHandler { get; set; }
    }

    public interface IMicrosoftAccountAuthenticationProvider
    {
        void ApplyRedirect(MicrosoftAccountApplyRedirectContext context);

        Task Authenticated(MicrosoftAccountAuthenticatedContext context);
    }

    public class MicrosoftAccountAuthenticationProvider : IMicrosoftAccountAuthenticationProvider
    {
        public Action<MicrosoftAccountApplyRedirectContext> OnApplyRedirect { get; set; }

        public Func<MicrosoftAccountAuthenticatedContext, Task> OnAuthenticated { get; set; }

        /// <summary>
        /// This does nothing while OnApplyRedirect is null; Microsoft.Owin's provider starts with a
        /// handler that redirects the response to context.RedirectUri.
        /// </summary>
        public virtual void ApplyRedirect(MicrosoftAccountApplyRedirectContext context) => OnApplyRedirect?.Invoke(context);

        public virtual Task Authenticated(MicrosoftAccountAuthenticatedContext context) => OnAuthenticated?.Invoke(context) ?? Task.CompletedTask;
    }

    public class MicrosoftAccountApplyRedirectContext : BaseContext
    {
        public MicrosoftAccountApplyRedirectContext(IOwinContext context, string redirectUri) : base(context)
        {
            RedirectUri = redirectUri;
        }

        public string RedirectUri { get; }
    }

    public class MicrosoftAccountAuthenticatedContext : BaseContext
    {
        public MicrosoftAccountAuthenticatedContext(IOwinContext context) : base(context)
        {
        }
    }
}
