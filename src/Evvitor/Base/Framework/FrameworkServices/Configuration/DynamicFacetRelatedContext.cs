using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.Utilities.Search;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Dynamic facet related context.
    /// </summary>
    public class DynamicFacetRelatedContext : RelatedEntitiesContext, IDynamicFacetRelatedContext
    {
        /// <summary>
        /// Gets if the context allows creating new instances when they are not already available.
        /// </summary>
        /// <value>
        /// <c>true</c> if the context allows creating new instances; otherwise, <c>false</c>.
        /// </value>
        public override bool CanAddNew => false;

        /// <summary>
        /// Determines if the context can associate items with the source item.
        /// A facet must be selected and the maximum occurrence must not be reached.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns><c>true</c> if the relation is allowed; otherwise, <c>false</c>.</returns>
        public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
        {
            // Adding is impossible until ATX_WIDGET_DIAGRAM_FACET names a known facet;
            // GetCanAddErrorMessage reports that case first.
            if (GetFacet(contextProxy) == null)
            {
                return false;
            }

            // A MaxOccurrence of 0 means unlimited; otherwise the stored origin keys are counted,
            // so 3 keys with a maximum of 3 block adding.
            return base.CanAdd(token, contextProxy) &&
                   (MaxOccurrence == 0 ||
                    GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute).Count() < MaxOccurrence);
        }

        /// <summary>
        /// Gets the alert message that is to be displayed when the related context does not allow adding instances.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns>The error message.</returns>
        public override string GetCanAddErrorMessage(ContextToken token, ProxyBase contextProxy)
        {
            var facet = GetFacet(contextProxy);
            if (facet == null)
            {
                return Resources.OpResult_NoFacetSelected;
            }

            return base.GetCanAddErrorMessage(token, contextProxy);
        }

        /// <summary>
        /// Gets all candidates for definining the relation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="filterText">The filter text.</param>
        /// <param name="limit">The limit.</param>
        /// <returns>Enumerable of candidates.</returns>
        public override IEnumerable<ProxyBase> GetCandidates(
            ContextToken token,
            ProxyBase contextProxy,
            string filterText = null,
            int limit = 0)
        {
            var facet = GetFacet(contextProxy);
            if (facet == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // Candidates are limited to the element types of the chosen facet's type, not to the
            // context's own relation types.
            var types = facet.Type.ElementTypesByPrimaryType.Keys;

            // A missing search configuration is passed on through CheckNull.
            var filter = SearchExpression.CompileViewFilterByUsingKeywords(token, filterText,
                token.Context.Configuration.Search?.OrderedIndexAttributes.CheckNull());

            return StorageFindEntitiesUtility.UseFindArgs(token.Context.Storage)
                .WithContextToken(token)
                .WithCulture(ExternalServices.GetDataCulture())
                .WithLimit(limit > 0 ? limit : 20)
                .WithTypeStrings(types)
                .Filter(filter)
                .Execute()
                .Select(e => ProxyBase.Get(token.Context, e));
        }

        /// <summary>
        /// Gets dialog views to show when editing. Needs to register those dialog views using the consistent DialogFacetView syntax.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="contextProxy">The context proxy.</param>
        /// <returns>The dialog facet views by key.</returns>        
        protected override IDictionary<string, DialogFacetViewRef> GetDialogFacetViewsInternal(IContext context, ProxyBase contextProxy = null)
        {
            var facet = GetFacet(contextProxy);

            if (facet == null)
            {
                // Without a facet an empty read-only dictionary is returned, while the other path
                // returns a normal dictionary.
                return new ReadOnlyDictionary<string, DialogFacetViewRef>(new Dictionary<string, DialogFacetViewRef>());
            }

            var dialogFacets = new Dictionary<string, DialogFacetViewRef>();

            // TreeList is preferred; Grid is used only when the facet type has no TreeList view.
            var facetViewFound = facet.Type.FacetViews.TryGetValue("TreeList", out FacetView facetView) ||
                                 facet.Type.FacetViews.TryGetValue("Grid", out facetView);

            if (facetViewFound)
            {
                // At most one dialog view is registered, keyed by the found view's key.
                dialogFacets = StorageUtility.YieldThis(facetView).ToDictionary(x => x.Key, x => new DialogFacetViewRef { Facet = x.FacetType.Name });
            }

            return dialogFacets;
        }

        /// <summary>
        /// Gets the referenced facet or null.
        /// </summary>
        /// <param name="contextProxy">The context proxy to get the attribute value for resolving the facet</param>
        /// <returns>The facet or null.</returns>
        private Facet GetFacet(ProxyBase contextProxy)
        {
            // An empty, whitespace or unknown facet key yields null, and every caller treats null
            // as no facet selected.
            var diagramFacetKey = contextProxy?.GetAttributeValue("ATX_WIDGET_DIAGRAM_FACET")?.ToString();

            return string.IsNullOrWhiteSpace(diagramFacetKey)
                   || !contextProxy.Context.Facets.TryGetValue(diagramFacetKey, out Facet facet)
                ? null
                : facet;
        }
    }
}
