using Owin;

namespace Evvitor.Web
{
    /// <summary>
    /// OWIN startup (found by its name: class Startup in the assembly's namespace): the sign-in pipelines (OAuth, SAML, Evvitor OpenID Connect)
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
