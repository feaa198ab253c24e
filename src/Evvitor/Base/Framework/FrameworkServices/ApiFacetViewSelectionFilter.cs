#region Using Directives

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

using static Evvitor.Base.Framework.FrameworkServices.Utilities.MethodHelper;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

#endregion

// ncrunch: rdi default
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Offers facet views as choices. The stored view name is resolved across the business facets,
    /// or else all views of the facet named in the valid-for-facet attribute are offered.
    /// </summary>
    internal class ApiFacetViewSelectionFilter : IAttributeSelectionFilter
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiFacetViewSelectionFilter"/> class.
        /// </summary>
        public ApiFacetViewSelectionFilter()
        {
            // The context is resolved per call through the service, not captured here, so each
            // call sees the current request.
            _contextService = ServiceLocator.Current.GetService<IContextService>(null);
        }

        #endregion

        #region IAttributeSelectionFilter Members

        /// <summary>
        /// Inidcates if nullValue shall be included as an attribute selection on server side.
        /// </summary>
        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        /// <summary>
        /// Retrieves the selectable facet views.
        /// </summary>
        /// <param name="entity">The entity to retrieve the attributes for.</param>
        /// <param name="type">The type of the attribute.</param>
        /// <param name="baseSelection">The base selection.</param>
        /// <returns>The selectable facet views.</returns>
        public IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            IContext context = _contextService?.Current;

            if (context == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            string entityValidForFacetApiName = entity.GetAttributeValue<string>("ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);
            string entityViewApiName = entity.GetAttributeValue<string>(type, CultureInfo.InvariantCulture);

            FacetView entityFacetView = null;

            // This path applies only when a view is already stored and no facet restriction is
            // set.
            if (!string.IsNullOrWhiteSpace(entityViewApiName) && string.IsNullOrWhiteSpace(entityValidForFacetApiName))
            {
                // Any stops at the first business facet type that has the view name, so
                // entityFacetView keeps that match. If there are no business facets, Any is false.
                if (context.Rules.Facets
                    .Where(f => f.Value.Type.Kind == FacetTypeKind.Business)
                    .Any(f => f.Value.Type.FacetViews.TryGetValue(entityViewApiName, out entityFacetView)))
                {
                    return MethodHelper.AsSelectable(entityFacetView.YieldThis());
                }
            }

            // Confirming the needed elementfilter selection.
            if (string.IsNullOrWhiteSpace(entityValidForFacetApiName))
            {
                // Without a facet restriction, and with no resolvable stored view, nothing is
                // selectable.
                return Enumerable.Empty<ISelectableValue>();
            }

            if (!context.RuleSet.FacetTypes.TryGetValue(entityValidForFacetApiName, out FacetType facetType))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // ncrunch: no coverage start
            return MethodHelper.AsSelectable(facetType.FacetViewsByApiName.Values);
            // ncrunch: no coverage end
        }
        #endregion

        #region Fields

        private readonly IContextService _contextService;

        #endregion

    }
}
