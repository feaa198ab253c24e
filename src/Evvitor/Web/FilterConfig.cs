/*
 * Sets up MVC filtering at startup in two parts. One part adds a filter provider that MVC asks for
 * filters on each action. The other builds the global filter list, giving most entries an
 * increasing Order value. An error handler, service authorization and any IFilterService instances
 * from the service locator are added only when configured or found.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Web.ErrorHandler;
using Evvitor.Web.Filters;
using Evvitor.Web.Helpers;
using Evvitor.Web.Interfaces;
using System.Web.Mvc;

namespace Evvitor.Web
{
    /// <summary>
    /// register mvc filters
    /// </summary>
    public static class FilterConfig
    {
        /// <summary>
        /// Register filters
        /// </summary>
        /// <param name="providers">Filter providers</param>
        public static void RegisterFilterProviders(FilterProviderCollection providers)
        {
            providers.Add(new SamlFilterProvider());
        }

        /// <summary>
        /// register global filters
        /// </summary>
        /// <param name="filters">Filters</param>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // This handler is added before the counter starts, so it gets no Order value from it.
            if (ApplicationInsightsHelper.IsActivated)
            {
                filters.Add(new AiHandleErrorAttribute());
            }

            // Each numbered filter takes the next Order. Logging gets 0 and principal gets 1. With
            // an authorize service, that filter gets 2 and the route checks get 3 and 4. Without
            // one, the route checks get 2 and 3.
            var order = 0;
            filters.Add(new LogExceptionAttribute { Order = order++ });
            filters.Add(new EvvitorPrincipalFilterAttribute { Order = order++ });

            var authorizeServices = ServiceLocator.Current.GetAllServices<IAuthorizeService>();
            if (authorizeServices.IsNotEmpty())
            {
                filters.Add(new ServiceAuthorizeAttribute { Order = order++ });
            }

            // Service filters keep whatever Order they already carry; the counter is not applied
            // to them and does not advance.
            foreach (var filterService in ServiceLocator.Current.GetAllServices<IFilterService>())
            {
                filters.Add(filterService);
            }

            filters.Add(new RouteRoleAuthorizeAttribute(Base.WebUtilities.WebApplication.ExportSubFolderName) { Order = order++ });
            filters.Add(new RouteRoleAuthorizeAttribute("editor") { Order = order++ });
        }
    }
}
