/*
 * Registers MVC's global model binders, one per parameter type, and replaces the fallback binder.
 * Any parameter type without an entry here, and without its own binder attribute, goes through
 * CustomModelBinder.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders;
using Evvitor.Web.Interfaces;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Evvitor.Web
{
    /// <summary>
    /// bind global used binders
    /// </summary>
    public static class BindersConfig
    {
        /// <summary>
        /// register the binders that all controllers use the same binder
        /// </summary>
        public static void RegisterBinders()
        {
            // The binder table is a dictionary keyed by type, so Add throws on a type that is
            // already present; running this method a second time fails at this first line.
            ModelBinders.Binders.Add(typeof(FacetViewSelection), new FacetViewSelectionBinder());
            ModelBinders.Binders.Add(typeof(ContextToken), new ContextTokenBinder());
            ModelBinders.Binders.Add(typeof(IContext), new ContextBinder());
            ModelBinders.Binders.Add(typeof(Paging), new PagingBinder());
            // MVC looks binders up by exact declared type, so only parameters declared as
            // IEnumerable<OrderByAttribute> reach SortingBinder. A List<OrderByAttribute>
            // parameter falls to the default binder.
            ModelBinders.Binders.Add(
                typeof(IEnumerable<OrderByAttribute>),
                new SortingBinder());
            ModelBinders.Binders.Add(
                typeof(ViewFilter),
                new FilteringBinder());
            ModelBinders.Binders.Add(
                typeof(FacetView),
                new BaseFacetViewBinder());
            ModelBinders.Binders.Add(
                typeof(RestApiVersion),
                new RestApiVersionBinder());
            ModelBinders.Binders.Add(
                typeof(RestParameters),
                new RestParametersBinder());
            ModelBinders.Binders.DefaultBinder = new CustomModelBinder();
        }
    }
}
