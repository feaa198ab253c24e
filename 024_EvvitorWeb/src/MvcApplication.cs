using Evvitor.Web.Interfaces.App_Start;
using System.Web;

namespace Evvitor.Web
{
    /// <summary>
    /// The web application (named in Global.asax)
    /// </summary>
    public class MvcApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Runs the start classes once per application; the order follows their comments
        /// </summary>
        protected void Application_Start()
        {
            LogConfig.ConfigureLogging();
            // The precompiled views of this assembly
            RazorGeneratorMvcStart.Start();
        }

        /// <summary>
        /// Output cache keys of the OutputCache attributes (VaryByCustom)
        /// </summary>
        /// <param name="context">HTTP context</param>
        /// <param name="custom">Key of the attribute</param>
        /// <returns>Value the cached output varies by</returns>
        public override string GetVaryByCustomString(HttpContext context, string custom)
        {
            if (custom == "LoggedUserName")
            {
                return context.User?.Identity?.Name;
            }

            return base.GetVaryByCustomString(context, custom);
        }
    }
}
