/*
 * MVC binder for ContextToken parameters. It ignores other model types and passes the controller
 * context, the context service and the request value lookup from ModelBinderBase to
 * BindersUtility.GetContextToken.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities.Security;
using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Evvitor.Web.Binders
{
	public class ContextTokenBinder : ModelBinderBase
	{
		protected override object BindModel(ControllerContext controllerContext,
			ModelBindingContext bindingContext,
			Func<string, string> getValue,
			Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null)
		{
			// Returning null for other types leaves them unbound by this binder.
			if (!typeof(ContextToken).IsAssignableFrom(bindingContext.ModelType))
			{
				return null;
			}
			return BindersUtility.GetContextToken(controllerContext, ContextService, getValue);
		}
	}
}
