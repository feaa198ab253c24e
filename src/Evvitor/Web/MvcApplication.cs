using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Helpers;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.App_Start;
using Evvitor.Web.PluginManagement;
using System.Web;
using System.Web.Http;
using System.Web.Http.WebHost;
using System.Web.Mvc;
using System.Web.Routing;

namespace Evvitor.Web
{
    /// <summary>
    /// The web application (named in Global.asax); its base class opens the storage for system administration in Init
    /// </summary>
    public class MvcApplication : Base.WebUtilities.HttpApplication
    {
        /// <summary>
        /// Runs the start classes once per application; the order follows their comments
        /// </summary>
        protected void Application_Start()
        {
            LogConfig.ConfigureLogging();
            // Services before the plugins (they may replace registrations) and before the filters (they read the authorize services)
            ServicesConfig.ConfigureServices();
            WebPluginManager.RegisterFrameworkPlugins();
            // Also sets MenuHelpers.GetMenuItems to the web plugin manager's menu
            PluginBootstrapper.InitializePlugins();

            // The _api routes first, then the plugins' Web API and area routes, then the page routes that may overwrite them
            RouteConfig.RegisterRoutesBeforePlugins(RouteTable.Routes);
            RouteConfig.RegisterHttpControllerTypes(GlobalConfiguration.Configuration);
            PluginBootstrapper.InstallPlugins();
            RouteConfig.RegisterRoutesAfterPlugins(RouteTable.Routes);

            FilterConfig.RegisterFilterProviders(FilterProviders.Providers);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            BindersConfig.RegisterBinders();
            // The precompiled views of this assembly
            RazorGeneratorMvcStart.Start();

            if (ApplicationInsightsHelper.IsActivated)
            {
                ApplicationInsightsHelper.EnrichAppInsights();
            }
            else
            {
                ApplicationInsightsHelper.DisableTelemetry();
            }
        }

        /// <summary>
        /// Web API requests pass no authorize filter: the authorize services set their principal (HttpContext.User) here,
        /// the first service that answers decides, as in ServiceAuthorizeAttribute
        /// </summary>
        protected void Application_PostAcquireRequestState()
        {
            if (Context.Handler is HttpControllerHandler)
            {
                var httpContext = new HttpContextWrapper(Context);
                foreach (var authService in ServiceLocator.Current.GetAllServices<IAuthorizeService>())
                {
                    if (authService.AuthorizeCore(httpContext, out _) != null)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the storages of all web applications
        /// </summary>
        protected void Application_End()
        {
            WebApplication.DisposeAll();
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

            if (custom == "LoggedUserNameAndRole")
            {
                return context.User?.Identity?.Name + "|" + WebApplication.CurrentRoleString;
            }

            return base.GetVaryByCustomString(context, custom);
        }
    }
}
