/*
 * Binds IContext parameters to the web application's storage context. It returns null when the
 * parameter type isn't an IContext, or when that context is missing or invalid. Unlike the other
 * binders, it reads WebApplication.Current.StorageContext rather than ContextService.Current.
 */
using System;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Binders
{
    public class ContextBinder : ModelBinderBase
    {
        #region BindModel method.

        protected override object BindModel(System.Web.Mvc.ControllerContext controllerContext, System.Web.Mvc.ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, System.Collections.Generic.IEnumerable<string>> getCollectionValue, Func<string, Base.Framework.FrameworkServices.Configuration.Rules.RouteInformation> getRouteInformation = null)
        {
            if (!typeof(IContext).IsAssignableFrom(bindingContext.ModelType))
            {
                return null;
            }

            // Evaluates the context.
            IContext context = Base.WebUtilities.WebApplication.Current.StorageContext;

            if (context == null || !context.IsValid)
            {
                return null;
            }

            return context;
        }

        #endregion
    }
}
