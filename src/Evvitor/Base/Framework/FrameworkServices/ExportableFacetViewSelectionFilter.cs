using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Handles the completion of facet views by context behaviour conditions.
    /// </summary>
    public class ExportableFacetViewSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContextService _contextService;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportableFacetViewSelectionFilter"/> class.
        /// </summary>
        public ExportableFacetViewSelectionFilter()
        {
            // The context service is taken once at construction, so a filter created before the
            // service is registered keeps a null service.
            _contextService = ServiceLocator.Current.GetService<IContextService>();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is nullable.
        /// </summary>
        public bool IsNullable => true;

        /// <summary>
        /// Takes a dictionary of values and completes a filtering process.
        /// </summary>
        /// <param name="entityType">Concrete entity type.</param>
        /// <param name="entity">The filter entity.</param>
        /// <param name="type">The filter type.</param>
        /// <param name="baseDictionary">The complete dictionary.</param>
        /// <returns>Returns the finished value dictionary for the filter.</returns>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(Method.IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Completion does not change anything; all narrowing happens in FilterSelection.
            return baseDictionary;
        }

        /// <summary>
        /// Takes a collection of selectable values and filters them according to the filters implementation.
        /// </summary>
        /// <param name="entity">The filter entity.</param>
        /// <param name="type">The filter type.</param>
        /// <param name="baseSelection">The base selection.</param>
        /// <returns>Returns a filtered selection for the attribute's type.</returns>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            IContext context = _contextService?.Current;
            // The facet is determined from the entity named by the base-context-key attribute, not
            // from the filtered entity itself.
            IEntity baseEntity = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, entity.GetAttributeValue<string>("application/x-attribute.base-context-key"));
            Facet facet = context.Rules.DetermineFacet(baseEntity);
            // Only exportable views of that facet's type are offered; with no facet the list is
            // empty instead of null.
            return facet?.Type.FacetViews.Values.Where(fv => fv.IsExportable).Select(fv => new FacetViewSelectableValue(fv, context)) ?? Enumerable.Empty<ISelectableValue>();
        }

        private class FacetViewSelectableValue : ISelectableValue
        {
            private readonly FacetView _facetView;
            private IContext _context;

            public FacetViewSelectableValue(FacetView facetView, IContext context)
            {
                _facetView = facetView;
                _context = context;
            }

            public string Key => _facetView.Key;
            /// <summary>
            /// The view key is used as the name as well; the displayed label comes from TextKey.
            /// </summary>
            public string Name => _facetView.Key;
            public string RequiredLicense => null;
            public int SortOrder => 0;
            public IAttributeSymbol Symbol => null;
            public string TextKey => _facetView.TextKey;

            public bool Equals(ISelectableValue other)
            {
                // Two values are equal when both are facet view values with the same key, so the
                // same view listed twice counts as a duplicate.
                return other != null && other is FacetViewSelectableValue && Key.Equals(other.Key);
            }
        }
    }
}
