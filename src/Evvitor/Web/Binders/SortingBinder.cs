/*
 * Binds IEnumerable<OrderByAttribute> parameters from the single "sorting" value, which
 * BindersUtility.GetOrderByAttributes parses against the current context.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Evvitor.Web.Binders
{
	public class SortingBinder : ModelBinderBase
	{
		protected override object BindModel(ControllerContext controllerContext,
			ModelBindingContext bindingContext,
			Func<string, string> getValue,
			Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null)
		{
			if (!typeof(IEnumerable<OrderByAttribute>).IsAssignableFrom(bindingContext.ModelType))
			{
				return null;
			}

			var sorting = getValue?.Invoke("sorting");
			// A blank or absent sorting value yields an empty sequence rather than null, so
			// callers can enumerate it without a null check.
			if (string.IsNullOrWhiteSpace(sorting))
			{
				return Enumerable.Empty<OrderByAttribute>();
			}
			// If no context service was resolved, the null-conditional passes a null context on to
			// the parser.
			return BindersUtility.GetOrderByAttributes(ContextService?.Current, sorting);
		}
	}
}
