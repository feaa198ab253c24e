/*
 * Grid data source for user groups that keeps permission data consistent when a group is removed.
 * Remove collects the entities referenced by the group's permissions before deleting it. Only if
 * removal succeeds does it recalculate permissions on their proxies, grouped by the facet type
 * used for calculation. Removal is limited to user group entities, and element types consolidate
 * only when both map to user groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Group user data source, identifies datasource user group facet types
    /// </summary>
    public class UserGroupsDataSource : GridDataSource
    {
        #region Constructor
        public UserGroupsDataSource(SettingsBase settings)
            : base(settings)
        { }
        #endregion


        #region Overrides of GridDataSourceBase

        protected override Boolean DoNotCalculatePermissionsDuringInsert
        {
            get { return true; }
        }


        public override Boolean Remove(ContextToken token, ProxyBase proxy)
        {
            // when removing a user group, the permission data must be cleared
            IUserGroup group = proxy?.PrimaryEntity as IUserGroup;
            // Collected before base.Remove runs. It is null when the proxy holds no user group.
            List<IEntity> referencedBy = group?.GetPermissableEntitiesReferencedByPermissionUserGroup(proxy.Context).ToList();

            Boolean removeResult = base.Remove(token, proxy);
            if (removeResult && referencedBy.IsNotEmpty())
            {
                // Entities that yield no proxy are dropped before grouping.
                IEnumerable<ProxyBase> apectedProxies = referencedBy.Select((IEntity e) => ProxyBase.Get(token.Context, e)).ExcludeNullValues();
                // Proxies without a facet for calculation are grouped under a null key and
                // recalculated with a null facet.
                foreach (IGrouping<String, ProxyBase> grp in apectedProxies.ToLookup(p => p.GetFacetForCalculation()?.Type.Name))
                {
                    Facet facet = grp.Key != null ? token.Context.Facets[grp.Key] : null;
                    grp.RecalculatePermissionsForRestrictable(facet);
                }
            }

            return removeResult;
        }


        protected override Boolean CanConsolidateElementTypes(ElementType elementTypeA, ElementType elementTypeB)
        {
            return elementTypeA.PrimaryMapping.Type == ElementMappingType.UserGroup && elementTypeB.PrimaryMapping.Type == ElementMappingType.UserGroup;
        }


        protected override Boolean? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // Non-group entities get a definite false, while groups defer to the base rules.
            return !(proxy.PrimaryEntity is IUserGroup) ? false : // only user groups can be removed; also prevent falling back on default
                base.CanRemoveInternal(token, proxy);
        }


        #endregion
    }
}
