/*
 * Lists the tasks of the roles a role entry shows: items connected as "OT_FUNC" to each role named
 * by an "OriginKey:" filter on the token. A task is kept only if it appears on at least one
 * diagram that is not expired, is not a non-master variant, and whose facet type is "Processes";
 * the kept tasks then go through the storage finder for sorting, paging, filter, data culture and
 * OpenElement permission. Every task in the list is read-only, as is the list itself.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Linq;
using SettingsBase = Evvitor.Base.Framework.FrameworkServices.Configuration.SettingsBase;
using Task = System.Threading.Tasks.Task;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public partial class RoleEntryTaskDataSource : ElementsDataSource
    {

        #region Public Constructors

        public RoleEntryTaskDataSource(SettingsBase settings)
            : base(settings)
        {
            AllowAllPropertiesOnEmptyPrimaryTypeFilters = true;
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Example: an expired diagram is hidden; a variant diagram is shown only if it belongs to
        /// the master variant; a diagram that is not expired and not a variant is shown.
        /// </summary>
        private static bool IsGenerallyVisibleDiagram(ReleaseCycleBehaviourBase rcb, IDiagram d)
        {
            return !rcb.IsInStateExpired(d) && (!rcb.IsVariant(d) || rcb.IsOfMasterVariant(d));
        }

        /// <summary>
        /// The roles are the items named by the token's "OriginKey:" filters, which the role entry
        /// adds for the role it shows; keys that no longer load an item are left out.
        /// </summary>
        private static IEnumerable<IItem> GetSelectedRoles(ContextToken token)
        {
            return
                token.Filters
                    .Where(f => f.StartsWith("OriginKey:"))
                    .Select(f => token.Context.Storage.LoadByOriginKey<IItem>(f.Substring("OriginKey:".Length)))
                    .ExcludeNullValues();
        }

        #endregion Private Methods

        #region Public Methods

        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        public override bool IsReadOnlyCollection(ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        #endregion Public Methods

        #region Internal Methods

        internal override int GetCountInternal(ContextToken token, ViewFilter filter)
        {
            var paging =
                Paging.Limit(1);

            // The proxies are discarded; the count comes from the TotalCount the query leaves on
            // the one-entry paging.
            GetProxiesInternal(token, default, paging, default, filter);

            return
                (int)paging.TotalCount;
        }

        #endregion Internal Methods

        #region Protected Methods

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, Framework.Storage.LastVersionStrategy lastVersionStrategy = Framework.Storage.LastVersionStrategy.DetectFromRole)
        {
            var taskProxiesByDisplayingDiagrams =
                GetTaskProxiesOfSelectedRolesFilteredForVisibleProcesses(token);

            // With no sorting requested, the facet view's own order is used.
            sorting =
                sorting.IsEmpty()
                    ? FacetView.OrderBy
                    : sorting;

            // Only the task (Item1) of each pair is used here; the diagram list served only to
            // decide whether the task is kept.
            return
                taskProxiesByDisplayingDiagrams
                    .Select(t => t.Item1.PrimaryEntity)
                    .FindEntities(token.Context.Storage
                        .UseViewArgs()
                        .OrderBy(sorting)
                        .WithPaging(paging)
                        .Filter(filter)
                        .WithCulture(ExternalServices.GetDataCulture())
                        .WithPermissionType(PermissionType.OpenElement)
                        .WithContextToken(token))
                    .Select(e => ProxyBase.Get(token.Context, e));

        }

        /// <summary>
        /// Pairs each task of the selected roles with the proxies of its visible process diagrams;
        /// a task with no such diagram is not returned.
        /// </summary>
        protected IEnumerable<(ProxyBase, List<ProxyBase>)> GetTaskProxiesOfSelectedRolesFilteredForVisibleProcesses(ContextToken token)
        {
            var rcb =
                token.Context.Behaviours.ReleaseBehaviour;

            var taskProxiesOfSelectedRoles =
                GetTaskProxiesOfSelectedRoles(token, GetSelectedRoles(token));

            var result =
                FilterTaskProxiesOfSelectedRolesForVisibleProcesses(token, rcb, taskProxiesOfSelectedRoles);

            return result;
        }

        private IEnumerable<(ProxyBase, List<ProxyBase>)> FilterTaskProxiesOfSelectedRolesForVisibleProcesses(ContextToken token, ReleaseCycleBehaviourBase rcb, IEnumerable<ProxyBase> taskProxiesOfSelectedRoles)
        {
            // The diagram list is built per task and materialized with ToList so its Count can be
            // tested; the visibility check runs before diagram proxies are created, and the
            // "Processes" facet test after.
            var taskProxiesFilteredToThoseWithVisibleProcesses =
                taskProxiesOfSelectedRoles
                    .Select(p => (p, p.GetDisplayingDiagrams()
                        .Where(d => IsGenerallyVisibleDiagram(rcb, d))
                        .Select(d => ProxyBase.Get(token.Context, d))
                        .Where(pd => pd.FacetType.Name == "Processes")
                        .ToList()))
                    .Where(tuple => tuple.Item2.Count > 0);

            return
                taskProxiesFilteredToThoseWithVisibleProcesses;
        }

        private IEnumerable<ProxyBase> GetTaskProxiesOfSelectedRoles(ContextToken token, IEnumerable<IItem> selectedRoles)
        {
            // Tasks are gathered role by role without merging, so a task connected to two selected
            // roles is yielded twice.
            return
                selectedRoles
                    .SelectMany(r => r.GetConnectedItems("OT_FUNC"))
                    .Select(t => ProxyBase.Get(token.Context, t));
        }

        #endregion Protected Methods

    }

}
