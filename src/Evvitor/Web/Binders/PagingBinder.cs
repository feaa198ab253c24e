/*
 * Binds a Paging from the "page", "pageSize", "includeCount" and "pageSelectionKey" request
 * values, but only for an EvvitorPrincipal with a valid context. A missing or non-positive page
 * size is replaced by the user's list page size for the context, or by 0 when the principal has no
 * user.
 */
using System;
using System.Web.Mvc;

using Evvitor.Base.WebUtilities.Security;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Web.Binders
{
    public class PagingBinder : ModelBinderBase
    {
        #region BindModel method.

        protected override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, System.Collections.Generic.IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            if (!typeof(Paging).IsAssignableFrom(bindingContext.ModelType))
            {
                return null;
            }

            // Ensures the principal is valid.
            if (!(controllerContext.HttpContext.User is EvvitorPrincipal principal))
            {
                return null;
            }

            // Evaluates the context.
            IContext context = ContextService.Current;

            if (context == null || !context.IsValid)
            {
                return null;
            }

            //Parses the page and size.
            bool hasPage = long.TryParse(getValue?.Invoke("page"), out long page);
            bool hasPageSize = long.TryParse(getValue?.Invoke("pageSize"), out long pageSize);
            bool hasIncludeCount = bool.TryParse(getValue?.Invoke("includeCount"), out bool includeCount);

            // hasPageSize stays true for pageSize=0 or -5, so such values still count as paging
            // even though the size then comes from the user setting.
            if (pageSize <= 0)
            {
                pageSize = principal.User?.GetListPageSize(context) ?? 0;
            }

            // Get the pageSelectionKey.
            string pageSelectionKey = getValue?.Invoke("pageSelectionKey");
            // Only a null key skips the lookup; the entity with that origin key becomes
            // SelectedEntity.
            Base.Framework.IEntity pageSelectedEntity = pageSelectionKey == null ? null : context.Storage.LoadByOriginKey<Base.Framework.IEntity>(pageSelectionKey);

            // Ensures there's any paging.
            if (!(hasPage || hasPageSize || hasIncludeCount) && pageSelectedEntity == null)
            {
                // Null is returned only when none of the three values parsed and no entity was
                // found. For example, ?page=2 alone gives Page 2 with the user's page size.
                return null;
            }

            return new Paging()
            {
                Page = page,
                PageSize = pageSize,
                SelectedEntity = pageSelectedEntity,
            };
        }

        #endregion
    }
}
