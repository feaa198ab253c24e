/*
 * Narrows the base context's displayed items to those the facet view's data source returns for the
 * context proxy, using either the facet configured on this context or the incoming token's facet
 * view. The result is read-only and new items cannot be added.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

    #endregion


    /// <summary>
    /// Contains the specialized functionality for a <see cref="DisplayedChildrenContext" /> context object.
    /// </summary>
    public class DisplayedChildrenContext : DisplayedItemsContext
    {
        /// <inheritdoc />
        public override bool CanAddNew
        {
            get { return false; }
        }


        /// <inheritdoc />
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            // Runs the full GetInternal, including the data-source query.
            return GetInternal(token, contextProxy).IsEmpty();
        }


        /// <inheritdoc />
        protected override IEnumerable<ProxyBase> GetInternal(
            ContextToken token, ProxyBase contextProxy)
        {
            IEnumerable<ProxyBase> filteredItems = base.GetInternal(token, contextProxy);

            // When Facet names a known facet, the token is rebuilt for it, using the configured
            // FacetView if that view exists and the facet type's default atomic facet view
            // otherwise; if not, the incoming token's facet view is used.
            if (!string.IsNullOrEmpty(Facet) && token.Context.Facets.TryGetValue(Facet, out Facet facet) == true)
            {
                FacetView facetView;

                if (!string.IsNullOrEmpty(FacetView)
                    && facet.Type.FacetViews.TryGetValue(FacetView, out facetView) == true)
                {
                    token = new ContextToken(
                        token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);
                }
                else
                {
                    token = new ContextToken(
                        token.Context, token.Role, token.User, facet, facet.Type.DefaultAtomicFacetView,
                        token.CancellationToken);
                }
            }

            // Intersect keeps only data-source proxies that the base context also returned, in
            // data-source order and without duplicates.
            return token.FacetView.DataSource.GetProxies(token, contextProxy).Intersect(filteredItems);
        }

        /// <inheritdoc />
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            return true;
        }

 
    }
}
