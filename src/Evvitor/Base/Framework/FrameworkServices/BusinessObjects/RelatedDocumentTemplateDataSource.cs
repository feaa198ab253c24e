using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.BusinessObjects;
using System.Collections.Generic;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Integrates the Related Documents View Handler into the Content Framework.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.GridDataSource" />
    public class RelatedDocumentTemplateDataSource : GridDataSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RelatedDocumentTemplateDataSource"/> class.
        /// </summary>
        /// <param name="settings">The settings configured in the <see cref="FacetType"/>.</param>
        public RelatedDocumentTemplateDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        /// <summary>
        /// Gets the root proxies.
        /// </summary>
        /// <param name="token">The token, may be null.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <returns></returns>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            // Facet filtering runs after the proxies are loaded, so the template query in
            // GetProxiesInternal is narrowed again by the facet rules; the null passed as the last
            // argument is handed to Filter as it stands.
            return this.Filter(this.GetProxies(token, proxy, paging), token, null);
        }

        /// <summary>
        /// Gets the proxies without facet filtering.
        /// </summary>
        /// <param name="token">The token, may be null.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <param name="sorting">The sorting, may be null.</param>
        /// <param name="filter">The filter, may be null.</param>
        /// <param name="lastVersionStrategy">The last version strategy.</param>
        /// <returns></returns>
        /// <exception cref="ParameterException">proxy</exception>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), "GetProxiesInternal");
            }

            // The proxy supplies only the facet name and element type key for the filter; it is
            // not passed on as the parent, so templates are looked up by these attributes rather
            // than below the proxy.
            var facetValue = proxy.FacetType.Name;
            var elementType = proxy.ElementType;
            // All three conditions must hold: a template shows only if it is valid for this facet,
            // valid for this element type and its state attribute equals AVTX_SHOW. Any caller
            // filter is replaced here, not combined.
            var textTemplateViewFilter = new And(
                new ViewAttributeFilter("ATX_VALID_FOR_FACET", facetValue, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                new ViewAttributeFilter("ATX_VALID_FOR_ELEMENT_TYPE", elementType.Key, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                new ViewAttributeFilter("AT_STATE_1", "AVTX_SHOW", ViewAttributeFilter.ViewAttributeFilterOperator.Equals)
            );

            // Null replaces the proxy here because the template query is not scoped to a parent
            // element; the proxy has already been used to build the filter.
            return base.GetProxiesInternal(token, null, paging, sorting, textTemplateViewFilter, lastVersionStrategy);
        }
    }
}
