/*
 * Adapts Web API's IModelBinder to a simpler hook. The public BindModel passes subclasses three
 * lookups, each tied to the current action and binding contexts: one for a single value, one for a
 * collection and one for RouteInformation. Each lookup tries the value provider with several key
 * shapes in a fixed order: model-prefixed dotted, model-prefixed bracketed, then bare. After that
 * it can try request headers and action parameter defaults, which subclasses switch on through
 * ReadHeaders and ReadParametersDefaultValues, and a single value finally falls back to route
 * data. Binding succeeds exactly when the subclass returns a non-null model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using System.Web.Http.Routing;

namespace Evvitor.Web.Binders.Api
{
    public abstract class HttpModelBinderBase : IModelBinder
    {
        protected abstract object BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null);

        protected HttpModelBinderBase()
        {
            // The service is resolved when the binder is constructed, so the service locator must
            // be set up before any binder is created.
            ContextService = ServiceLocator.Current.GetService<IContextService>();
        }

        protected IContextService ContextService { get; }
        /// <summary>
        /// When true, request headers are tried after all value-provider keys, for both single and
        /// indexed values; it is off unless a subclass overrides it.
        /// </summary>
        protected virtual bool ReadHeaders => false;

        /// <summary>
        /// When true, GetValue falls back to the default declared on the action parameter whose
        /// name equals the requested property.
        /// </summary>
        protected virtual bool ReadParametersDefaultValues => false;

        /// <summary>
        /// Model is assigned even when it is null, so a failed bind leaves no earlier model behind.
        /// </summary>
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            bindingContext.Model = BindModel(actionContext, bindingContext,
                                             p => GetValue(actionContext, bindingContext, p),
                                             p => GetCollectionValue(actionContext, bindingContext, p),
                                             p => GetRouteInformationValue(bindingContext, p));
            return bindingContext.Model != null;
        }

        /// <summary>
        /// Reads one of two forms. If the bare name yields a raw string array, its non-empty
        /// entries are kept in order. Otherwise indexed keys are probed from 0 upward; for
        /// ModelName "q" and property "ids", index 0 tries "q.ids[0]", then "q[ids][0]", then
        /// "ids[0]", then the header "ids[0]" when enabled.
        /// </summary>
        private IEnumerable<string> GetCollectionValue(HttpActionContext actionContext, ModelBindingContext bindingContext, string propertyName)
        {
            var result = new List<string>();

            var value = bindingContext.ValueProvider.GetValue(propertyName)?.RawValue as string[];
            if (value != null)
            {
                for (var i = 0; i < value.Length; i++)
                {
                    if (!string.IsNullOrEmpty(value[i]))
                    {
                        result.Add(value[i]);
                    }
                }
            }
            else
            {
                // Probing stops at the first missing index, so a request with ids[0] and ids[2]
                // but no ids[1] yields only the first value.
                for (var i = 0; i < Int32.MaxValue; i++)
                {
                    var s = bindingContext.ValueProvider.GetValue(string.Format("{0}.{1}[{2}]", bindingContext.ModelName, propertyName, i))?.AttemptedValue ??
                            bindingContext.ValueProvider.GetValue(string.Format("{0}[{1}][{2}]", bindingContext.ModelName, propertyName, i))?.AttemptedValue ??
                            bindingContext.ValueProvider.GetValue(string.Format("{0}[{1}]", propertyName, i))?.AttemptedValue ??
                            (!ReadHeaders ? null : actionContext.Request.Headers.GetValues(string.Format("{0}[{1}]", propertyName, i))?.FirstOrDefault());

                    // The literal "null", in any case, counts as absent and ends the list.
                    if (string.IsNullOrWhiteSpace(s) || "null".Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    result.Add(s);
                }
            }

            return result;
        }

        /// <summary>
        /// Every RouteInformation field is read from
        /// "&lt;ModelName&gt;.&lt;property&gt;.&lt;field&gt;" and then from
        /// "&lt;property&gt;.&lt;field&gt;"; for model "m" and property "route", Action comes from
        /// "m.route.action" or "route.action". Fields found under neither key stay null.
        /// </summary>
        private RouteInformation GetRouteInformationValue(ModelBindingContext bindingContext, string propertyName)
        {
            string fv(string subPropertyName)
            {
                return bindingContext.ValueProvider.GetValue(string.Concat(bindingContext.ModelName, ".", propertyName, ".", subPropertyName))?.AttemptedValue ??
                       bindingContext.ValueProvider.GetValue(string.Concat(propertyName, ".", subPropertyName))?.AttemptedValue;
            }

            return new RouteInformation
                   {
                       Action = fv("action"),
                       Area = fv("area"),
                       Controller = fv("controller"),
                       Data = fv("data"),
                       Extension = fv("extension"),
                       Id = fv("id"),
                       Lcid = fv("lcid"),
                       RouteName = fv("routeName"),
                       StorageCollection = fv("storagecollection"),
                       SubId = fv("subId"),
                       Tenant = fv("tenant"),
                       Variant = fv("variant"),
                       RenderMode = fv("renderMode")
                   };
        }

        /// <summary>
        /// Lookup order for ModelName "token" and property "view": "token.view", "token[view]",
        /// "view", the header "view" if enabled, the default of the action parameter "view" if
        /// enabled, and finally the route value "view".
        /// </summary>
        private string GetValue(HttpActionContext actionContext, ModelBindingContext bindingContext, string propertyName)
        {
            var value = bindingContext.ValueProvider.GetValue(string.Concat(bindingContext.ModelName, ".", propertyName))?.AttemptedValue ??
                        bindingContext.ValueProvider.GetValue(string.Concat(bindingContext.ModelName, "[", propertyName, "]"))?.AttemptedValue ??
                        bindingContext.ValueProvider.GetValue(propertyName)?.AttemptedValue ??
                        (!ReadHeaders ? null : actionContext.Request.Headers.GetValues(propertyName)?.FirstOrDefault()) ??
                        (!ReadParametersDefaultValues ? null : $"{Array.Find(actionContext.ActionDescriptor.ActionBinding.ParameterBindings, x => x.Descriptor.ParameterName == propertyName)?.Descriptor.DefaultValue}");
            // Blank values and the literal "null", in any case, are treated as missing.
            if (!string.IsNullOrWhiteSpace(value) && !"null".Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            // As the last fallback, the route value is cast directly to string.
            return (string)actionContext.ControllerContext.RouteData.Values[propertyName];
        }
    }
}
