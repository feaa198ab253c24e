/*
 * Turns the framework's single BindModel call into a call on a subclass overload that receives
 * three lookup delegates: one for scalar values, one for indexed collections and one for route
 * descriptions. Each delegate reads the value provider under several key shapes. When a subclass
 * sets ReadHeaders, request headers serve as a fallback, and the scalar lookup finally falls back
 * to route data. The context service is resolved once per binder instance, in the constructor.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Evvitor.Web.Binders
{
	public abstract class ModelBinderBase : IModelBinder
	{
		protected ModelBinderBase()
		{
			// The service is resolved at construction, so the locator must be configured before
			// any binder is created.
			ContextService = ServiceLocator.Current.GetService<IContextService>();
		}

		protected IContextService ContextService { get; }

		protected abstract object BindModel(ControllerContext controllerContext,
			ModelBindingContext bindingContext,
			Func<string, string> getValue,
			Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null);

		/// <summary>
		/// Subclasses return true to let headers supply values that the value provider lacks.
		/// </summary>
		protected virtual bool ReadHeaders => false;

		/// <summary>
		/// The lambdas capture this call's contexts, so subclasses can ask for any property name on
		/// demand.
		/// </summary>
		public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext) => BindModel(
			controllerContext,
			bindingContext,
			p => GetValue(controllerContext, bindingContext, p),
			p => GetCollectionValue(controllerContext, bindingContext, p),
			p => GetRouteInformationValue(bindingContext, p));

		private IEnumerable<string> GetCollectionValue(ControllerContext controllerContext, ModelBindingContext bindingContext, string propertyName)
		{
			var values = new List<string>();
			// A multi-value field arrives as a string array, and empty entries are dropped. For
			// example, ["a","","b"] yields a and b.
			string[] vp = bindingContext.ValueProvider.GetValue(propertyName)?.RawValue as string[];
			if (vp != null)
			{
				for (int i = 0; i < vp.Length; i++)
				{
					if (string.IsNullOrEmpty(vp[i])) continue;
					values.Add(vp[i]);
				}
			}
			else
			{
				// Otherwise the lookup probes indexed keys from 0 upward. The first blank or
				// "null" value ends the list, so any items after a gap are never read.
				for (int i = 0; i < int.MaxValue; i++)
				{
					// For model m and property p at index 0, the keys are tried in order as
					// m.p[0], then m[p][0], then p[0].
					var valueProviderResult = bindingContext.ValueProvider.GetValue($"{bindingContext.ModelName}.{propertyName}[{i}]") ??
						bindingContext.ValueProvider.GetValue($"{bindingContext.ModelName}[{propertyName}][{i}]") ??
						bindingContext.ValueProvider.GetValue($"{propertyName}[{i}]");
					string v = valueProviderResult?.AttemptedValue ??
						(ReadHeaders ? controllerContext.RequestContext.HttpContext.Request.Headers[$"{propertyName}[{i}]"] : null);
					if (string.IsNullOrWhiteSpace(v) || "null".Equals(v, StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
					values.Add(v);
				}
			}
			return values;
		}

		private RouteInformation GetRouteInformationValue(ModelBindingContext bindingContext, string propertyName)
		{
			// Each route part is read from a key such as m.p.action. A part whose key is absent
			// stays null.
			return new RouteInformation
			{
				Action = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".action")?.AttemptedValue,
				Area = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".area")?.AttemptedValue,
				Controller = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".controller")?.AttemptedValue,
				Data = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".data")?.AttemptedValue,
				Extension = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".extension")?.AttemptedValue,
				Id = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".id")?.AttemptedValue,
				Lcid = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".lcid")?.AttemptedValue,
				RouteName = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".routeName")?.AttemptedValue,
				StorageCollection = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".storagecollection")?.AttemptedValue,
				SubId = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".subId")?.AttemptedValue,
				Tenant = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".tenant")?.AttemptedValue,
				Variant = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".variant")?.AttemptedValue,
				RenderMode = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName + ".renderMode")?.AttemptedValue
			};
		}

		private string GetValue(
			ControllerContext controllerContext,
			ModelBindingContext bindingContext,
			string propertyName)
		{
			// Uses the same order as the collection lookup, without the index: m.p, then m[p],
			// then bare p.
			var queryValue = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "." + propertyName) ??
				bindingContext.ValueProvider.GetValue(bindingContext.ModelName + "[" + propertyName + "]") ??
				bindingContext.ValueProvider.GetValue(propertyName);
			var stringValue = queryValue?.AttemptedValue ?? 
				(ReadHeaders ? controllerContext.RequestContext.HttpContext.Request.Headers[propertyName] : null);
			// A blank value, or the literal "null" in any case, falls back to the route value of
			// the same name, which can itself be null.
			return !string.IsNullOrWhiteSpace(stringValue) && !"null".Equals(stringValue, StringComparison.OrdinalIgnoreCase) ? stringValue : 
				(string)controllerContext.RouteData.Values[propertyName];
		}
	}
}
