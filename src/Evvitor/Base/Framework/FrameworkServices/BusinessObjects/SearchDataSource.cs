/*
 * Lists the results of a stored search. Given a valid search entity, it combines that entity's
 * search expression with the view's attribute filters, runs one storage query and resolves each
 * hit through the view's data source. Without a valid proxy the base listing is used. For Access
 * and Viewer roles, results are further limited to entries visible in viewer mode that are not
 * expired.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class SearchDataSource : SearchDataSourceBase
    {
        public SearchDataSource(SettingsBase settings) : base(settings)
        {
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            if (proxy?.IsValid != true)
            {
                return base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);
            }

            // A search entity without a compiled expression lists nothing.
            var databaseExpression = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_SEARCH_COMPILED_EXPRESSION");
            if (databaseExpression == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            // A missing expression becomes an empty string before naming filters are built from
            // it.
            var transientExpression = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_SEARCH_EXPRESSION") ?? "";

            if (paging != null)
            {
                // Search results are paged without a selected entity.
                paging.SelectedEntity = null;
            }

            var rawFilter = GetAttributeFilters(token, filter);
            // A null combined filter means there is nothing to search for, so the result is empty.
            var combinedFilter = FacetViewFilterUtility.CreateOrAddNamingFilters(token, SearchAttributes, transientExpression, rawFilter);

            if (combinedFilter == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var result = token.Context.Storage.UseFindArgs()
                .OrderBy(sorting.IsNotEmpty() ? sorting : FacetView.OrderBy)
                .WithTypeStrings(GetFilterableEntityTypes())
                .Filter(combinedFilter)
                .WithPaging(paging)
                .WithContextToken(token)
                .WithLastVersionStrategy(lastVersionStrategy)
                .WithPermissionType(PermissionType.OpenElement);


            var entities = result.Execute();
            // Hits are resolved by OriginKey through the token's facet view data source, and hits
            // it cannot resolve are dropped.
            var proxies = entities.Select(x => token.FacetView.DataSource.GetProxy(token, x.OriginKey)).ExcludeNullValues();

            // Roles other than Access and Viewer, or a context with no release behaviour, get
            // every resolved hit.
            if (!token.Role.In(Role.Access, Role.Viewer) || releaseBehaviour == null)
            {
                return proxies;
            }

            return proxies.Where(p => releaseBehaviour.IsVisibleInViewerMode(p, token) && !releaseBehaviour.IsInStateExpired(p.PrimaryEntity));
        }
    }
}
