using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities.Security;

namespace Evvitor.Web.Binders.Api
{
    /// <summary>
    /// Binds the context of the routed storage collection and tenant for a signed-in user; without
    /// a user the binding yields null, which the actions answer as an invalid request.
    /// </summary>
    public class ApiContextBinder : HttpModelBinderBase
    {
        protected override object BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            if (!typeof(IContext).IsAssignableFrom(bindingContext.ModelType) || !(HttpContext.Current?.User is EvvitorPrincipal))
            {
                return null;
            }

            return ContextService.Current;
        }
    }
}
