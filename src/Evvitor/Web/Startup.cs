using Microsoft.Owin;
using Owin;

[assembly: OwinStartup(typeof(Evvitor.Web.Startup))]

namespace Evvitor.Web
{
    /// <summary>
    /// OWIN startup: the sign-in pipelines (OAuth, SAML, Evvitor OpenID Connect)
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Configure the OWIN pipeline
        /// </summary>
        /// <param name="app">Application builder</param>
        public void Configuration(IAppBuilder app)
        {
            AuthConfig.RegisterAuth(app);
        }
    }
}
