using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents the data source component responsible for providing the pool data for a process variant</summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.GridDataSource" />
    public class AvailablePoolsDataSource : GridDataSource
    {
        /// <summary>
        /// Attribute on the process variant listing the origin keys of the pools it uses.
        /// </summary>
        private const string POOL_ATTRIBUTE_TYPE = "ATX_BPMN_POOLS";

        /// <summary>Initializes a new instance of the <see cref="AvailablePoolsDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public AvailablePoolsDataSource(SettingsBase settings) : base(settings)
        { }

        /// <summary>Returns the proxies of all elements in the repository with the element number as filter</summary>
        /// <param name="token">ContextToken</param>
        /// <param name="proxy">Proxy</param>
        /// <param name="paging">Paging</param>
        /// <returns>
        /// All proxies of this data source type that match the specified proxy
        /// </returns>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            // This overload has no sorting, filter or further filtering of its own; it passes a
            // null ViewFilter to Filter.
            return Filter(GetProxies(token, proxy, paging), token, null);
        }

        /// <summary>Returns the proxies of all elements in the repository with the element number as filter</summary>
        /// <param name="token">ContextToken</param>
        /// <param name="proxy">Proxy</param>
        /// <param name="paging">Paging</param>
        /// <param name="sorting">Sorting</param>
        /// <param name="filter">Optional: additional ViewFilter</param>
        /// <returns>
        /// All proxies of this data source type that match the specified proxy
        /// </returns>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter)
        {
            // Sorting falls back to the facet view's default order when none is given or the list
            // is empty.
            IEnumerable<OrderByAttribute> effectiveSorting = LinqUtility.IsNotEmpty(sorting) ? sorting : token.FacetView.OrderBy;

            return GetProxies(token, proxy, paging, effectiveSorting, filter, LastVersionStrategy.DetectFromRole);
        }

        /// <summary>Gets the proxies internal.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <param name="sorting">The sorting.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="lastVersionStrategy">The last version strategy.</param>
        /// <returns>A enumerable list of proxies.</returns>
        /// <exception cref="T:Evvitor.Base.Framework.Exceptions.ParameterException">proxy;GetProxiesInternal</exception>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // The pools are chosen from the proxy's process variant, so without a proxy there is
            // nothing to match against.
            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), nameof(GetProxiesInternal));
            }

            // The caller's filter is dropped and the base call is given no proxy, so all elements
            // are loaded and the pool test below does the filtering. Paging applies before that
            // test, so a page can come back short.
            List<ProxyBase> elements = base.GetProxiesInternal(token, null, paging, sorting, null, lastVersionStrategy).ToList();

            return elements.Where
                (p =>
                 {
                     // Elements with no element container can't be matched to a pool and are left
                     // out.
                     IItem elementContainer = token.Context.Behaviours.ReleaseBehaviour.GetElementContainer(p.PrimaryEntity);

                     if (elementContainer == null)
                     {
                         return false;
                     }

                     // Read once per element; the variant's pool list does not change within this
                     // call.
                     IEnumerable<string> poolAttributes = proxy.PrimaryEntity.GetOriginKeys(POOL_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);

                     if (!poolAttributes.Contains(elementContainer.OriginKey))
                     {
                         // If the process variant doesn't have this pool, skip
                         return false;
                     }

                     return true;
                 }
                );
        }

        /// <summary>Gets the proxy internal.</summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>A proxy.</returns>
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // Loads the entity through this data source's own Context, not token.Context.
            IEntity entity = Context.Storage.LoadByOriginKey<IEntity>(id);
            
            if (entity == null)
            {
                return null;
            }

            // Falls back to the loaded entity when it has no mapped entity.
            entity = FindMappedEntity(token, entity) ?? entity;

            return ProxyBase.Get(token.Context, entity);
        }
    }
}
