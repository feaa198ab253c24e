/*
 * Lists the visible "Processes" diagrams that show tasks of the roles named in the token's
 * "OriginKey:" filters, instead of the tasks themselves. It reuses the base class's pairing of
 * each task with its visible process diagrams and flattens those pairs into one list of diagrams.
 * Paging, sorting, filter and the OpenElement permission are applied by the storage query.
 * GetCountInternal counts by running that same query with a one-row page.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class RoleEntryTaskProcessDataSource : RoleEntryTaskDataSource
    {
        /// <summary>
        /// Adds no setup; the base constructor already allows all properties on empty primary type
        /// filters.
        /// </summary>
        public RoleEntryTaskProcessDataSource(SettingsBase settings)
            : base(settings)
        {
        }


        /// <summary>
        /// Counts with a one-row page and takes the total reported by the query.
        /// </summary>
        internal override int GetCountInternal(ContextToken token, ViewFilter filter)
        {
            var paging =
                Paging.Limit(1);

            // The proxies this call returns are discarded; only the total it records in the paging
            // is used.
            GetProxiesInternal(token, default, paging, default, filter);

            return
                (int)paging.TotalCount;
        }

        protected override System.Collections.Generic.IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, System.Collections.Generic.IEnumerable<OrderByAttribute> sorting, ViewFilter filter, Framework.Storage.LastVersionStrategy lastVersionStrategy = Framework.Storage.LastVersionStrategy.DetectFromRole)
        {
            // Lists the visible processes that display tasks of the selected roles, not the tasks.
            var processProxies =
                GetTaskProxiesOfSelectedRolesFilteredForVisibleProcesses(token)
                    .SelectMany(t => t.Item2);

            // Without an explicit sort, the facet view's default order is used.
            sorting =
                sorting.IsEmpty()
                    ? FacetView.OrderBy
                    : sorting;

            // A process shown for several tasks is kept once before storage applies paging and
            // filter.
            var result =
                processProxies
                    .Distinct()
                    .Select(p => p.PrimaryEntity)
                    .FindEntities(token.Context.Storage
                        .UseViewArgs()
                        .OrderBy(sorting)
                        .WithPaging(paging)
                        .Filter(filter)
                        .WithCulture(ExternalServices.GetDataCulture())
                        .WithPermissionType(PermissionType.OpenElement)
                        .WithContextToken(token))
                    .Select(e => ProxyBase.Get(token.Context, e));

            // Example: task T1 is shown in process P, and task T2 is shown in P and Q; the result
            // holds P and Q once each.
            return
                result;
        }
    }
}
