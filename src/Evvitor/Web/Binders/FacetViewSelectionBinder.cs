/*
 * Binds FacetViewSelection parameters by passing the value, collection and route lookups from
 * ModelBinderBase to BindersUtility.GetFacetViewSelection. Parameters of any other type get null.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Evvitor.Web.Binders
{
	public class FacetViewSelectionBinder : ModelBinderBase
	{
		protected override object BindModel(ControllerContext controllerContext,
			ModelBindingContext bindingContext,
			Func<string, string> getValue,
			Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null)
		{
			if (!typeof(FacetViewSelection).IsAssignableFrom(bindingContext.ModelType))
			{
				return null;
			}
			// All three lookup delegates are forwarded, including getRouteInformation, which the
			// context-token and sorting binders do not use.
			return BindersUtility.GetFacetViewSelection(controllerContext, ContextService, getValue, getCollectionValue, getRouteInformation);
		}
	}
}
