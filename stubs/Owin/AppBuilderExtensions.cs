// Stands in for the IAppBuilder extension methods of Microsoft.Owin, Microsoft.Owin.Security.*, Owin.Security.
// Providers.LinkedIn and Kentor.AuthServices.Owin (all in namespace Owin) that AuthConfig calls: each records its
// options on the builder; MapWhen builds the branch at once, as OWIN does.
using System;
using System.Collections.Generic;
using Kentor.AuthServices.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.MicrosoftAccount;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin.Security.Providers.LinkedIn;

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public const string DefaultSignInAsAuthenticationType = "security.DefaultSignInAsAuthenticationType";

        public static IAppBuilder MapWhen(this IAppBuilder app, Func<IOwinContext, bool> predicate, Action<IAppBuilder> configuration)
        {
            var branch = app.New();
            configuration(branch);
            app.Branches.Add(new KeyValuePair<Func<IOwinContext, bool>, IAppBuilder>(predicate, branch));
            return app;
        }

        /// <summary>
        /// This stores whatever it gets, while the library's version throws ArgumentNullException
        /// for a null, empty or white-space type.
        /// </summary>
        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
            => app.Properties[DefaultSignInAsAuthenticationType] = authenticationType;

        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options) => Use(app, options);

        public static IAppBuilder UseLinkedInAuthentication(this IAppBuilder app, LinkedInAuthenticationOptions options) => Use(app, options);

        public static IAppBuilder UseMicrosoftAccountAuthentication(this IAppBuilder app, MicrosoftAccountAuthenticationOptions options) => Use(app, options);

        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options) => Use(app, options);

        public static IAppBuilder UseKentorAuthServicesAuthentication(this IAppBuilder app, KentorAuthServicesAuthenticationOptions options) => Use(app, options);

        private static IAppBuilder Use(IAppBuilder app, object options)
        {
            app.Middleware.Add(options ?? throw new ArgumentNullException(nameof(options)));
            return app;
        }
    }
}
