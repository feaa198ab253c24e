using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Special data source to find connected proxies in the release context.
    /// </summary>
    public class ConnectedReleasableProxiesDataSource : FacetViewDataSourceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectedReleasableProxiesDataSource"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
		public ConnectedReleasableProxiesDataSource(SettingsBase settings) 
			: base(settings)
        {
        }

        /// <summary>
        /// Gets the filterable element types available for this facet view, independent of the rule configuration.
        /// </summary>
        /// <param name="token">The context token.</param>
        public override IEnumerable<ElementType> GetAllFilterableElementTypes(ContextToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            // Only business facets are searched for candidate element types.
            IEnumerable<FacetType> businessFacets = token.Context.RuleSet.OrderedFacetTypes
                .Where(ft => ft.Kind == FacetTypeKind.Business);

            // Keeps element types that support versions and are not release containers themselves;
            // a type with no release cycle entry counts as not versioned.
            IEnumerable<ElementType> elementTypes = businessFacets
                .SelectMany(f => f.OrderedElementTypes)
                .Where(et => !token.Context.Behaviours.ReleaseBehaviour.IsContainer( et.GetPrimaryMappedEntityType(token.Context).Name) &&
                                                    (token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(et.PrimaryMapping.EntityTypeString)?.SupportsVersions ?? false));

            return elementTypes;
        }

        /// <summary>
        /// Gets the root proxies.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The context proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <returns>
        /// An enumerable of proxies.
        /// </returns>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            // Filtering is applied after the proxies are loaded, so paging is applied before
            // filtering and a page can come back shorter than requested.
            var unfilteredReleaseableObjects = GetProxies(token, proxy, paging);
            var filteredUnfilteredReleaseObjects = Filter(unfilteredReleaseableObjects, token, null);
            
            return filteredUnfilteredReleaseObjects;
        }

        /// <summary>
        /// Gets a collection of types that can be selected in a list view.
        /// </summary>
        public override IEnumerable<IType> GetSelectableTypes(ContextToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            // An explicit selectable type list on the facet view takes precedence over the derived
            // one.
            if (token.FacetView.SelectableTypes.IsNotEmpty())
            {
                return base.GetSelectableTypes(token);
            }

            IEnumerable<FacetType> businessFacets = token.Context.RuleSet.OrderedFacetTypes
                .Where(ft => ft.Kind == FacetTypeKind.Business);

            // Unlike the filterable types, containers are not excluded here; any type that
            // supports versions is selectable.
            IEnumerable<ElementType> elementTypes = businessFacets
                .SelectMany(f => f.OrderedElementTypes)
                .Where(et => (token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(et.PrimaryMapping.EntityTypeString)?.SupportsVersions ?? false));

            return elementTypes;
        }

        #region Document action checks
        /// <summary>
        /// Determines how the datasource allows or denies a move operation on the specifid proxy.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="moveAction">The move action.</param>
        /// <returns>
        /// <c>true</c> if the proxy is allowed to be moved, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            // This view is derived from the release data, so it allows no structural changes:
            // move, parent change, removal and insertion are all refused.
            return false;
        }

        /// <summary>
        /// Determines how the datasource allows or denies a parent change
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// <c>true</c> if the proxy is allowed to be moved, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        /// <summary>
        /// Determines how the datasource allows or denies a check for the removal of proxies, .
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// <c>true</c> if the proxy is allowed to be removed, otherwise <c>false</c>.
        /// </returns>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        /// <summary>
        /// Determines how the datasource allows or denies inserts on the specifid proxy.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="type">The type.</param>
        /// <returns>
        /// <c>true</c> if inserting is allowed, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, String type)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Gets the insertable dynamic types.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// A list of insertable types.
        /// </returns>
        protected override IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypesInternal(ContextToken token, ProxyBase proxy)
        {
            // Prevent (default) over insertion of dynamic elements
            // by returning an empty list of possible types
            return new Dictionary<CandidateDirection, IEnumerable<IType>>();
        }

        /// <summary>
        /// Gets the proxies.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The context proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <param name="sorting">A collection of sorting rules.</param>
        /// <param name="filter">The filter of the facet.</param>
        /// <param name="lastVersionStrategy">Defines a strategy how to get the LastVersion of the element.</param>
        /// <returns>
        /// An enumerable of proxies.
        /// </returns>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // An invalid token throws here, whereas GetProxyInternal returns null for one.
            ValidateToken(token, false, false);

            if (proxy == null || proxy.PrimaryEntity == null)
            {
                return System.Linq.Enumerable.Empty<ProxyBase>();
            }

            // Elements outside version management have no versioned objects, so the view is empty.
            if (!token.Context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(proxy.PrimaryEntity))
            {
                return System.Linq.Enumerable.Empty<ProxyBase>();
            }

            IEnumerable<IEntity> allEntities = token.Context.Behaviours.ReleaseBehaviour.FindAllFreezableEntities(proxy.PrimaryEntity, null);

            // Version entities are kept as they are; others are replaced by their last version for
            // the token's role and user, and those with none are dropped.
            return allEntities
                .Select(e => token.Context.Behaviours.ReleaseBehaviour.IsVersionEntity(e?.Type, false) ? e : token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(e, token.Role, token.User, LastVersionStrategy.DetectFromRole, false))
                .ExcludeNullValues()
                .Select(e => ProxyBase.Get(token.Context, e, null));
        }

        /// <summary>
        /// Returns a single proxy for the given id from the view.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="id">The primary key of the item.</param>
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            if (!TryValidateToken(token, false, false))
            {
                return null;
            }

            // Null, empty or blank ids return null without touching storage.
            if (String.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // The id is taken as an origin key, so the proxy is resolved from the stored origin
            // key, not from a version id.
            IEntity entity = StorageUtility.LoadByOriginKey<IEntity>(Context.Storage, id);
            
            if (entity == null)
            {
                return null;
            }    
                
            return ProxyBase.Get(token.Context, entity, null);
        }
    }
}
