/*
 * Narrows an attribute's selectable values to the related contexts shown in the Detail view of the
 * facet that belongs to an element type. The element type is read from an entity attribute, or
 * optionally from a diagram of the entity. From that type the filter finds the facet and builds a
 * context token extended by the type's inheritance hierarchy. It then turns the view's grouped
 * related contexts into labelled, sorted selectable values. Settings are read once in the
 * constructor and shared by every FilterSelection call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

using static Evvitor.RuleSetHelper;
using static Evvitor.FrameworkServicesLocalizationUtility;
using ContextToken = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class RelatedContextSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;
        private readonly IContextService _contextService;

        private readonly string _selectedElementTypeAttribute;
        private readonly string _useElementTypeOfDiagram;

        /// <summary>
        /// Initializes a new instance of the <see cref="RelatedContextSelectionFilter"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        public RelatedContextSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;

            // The context service is fetched once here and later supplies the current role for the
            // context token.
            _contextService = ServiceLocator.Current.GetService<IContextService>();

            // Both settings are optional: a missing SelectedElementTypeAttribute leaves null, and
            // a missing or blank UseElementTypeOfDiagram turns off the diagram lookup in
            // FilterSelection.
            _selectedElementTypeAttribute =
                settings.TryGetValue("SelectedElementTypeAttribute", out var setting) ? setting.Value : null;
            _useElementTypeOfDiagram =
                settings.TryGetValue("UseElementTypeOfDiagram", out setting) ? setting.Value : null;
        }

        /// <inheritdoc />
        public bool IsNullable => true;

        /// <inheritdoc />
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType,
            IEntity entity,
            string type,
            ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Base values pass through unchanged; only FilterSelection narrows the list.
            return baseDictionary;
        }

        /// <inheritdoc />
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity,
            string type,
            IEnumerable<ISelectableValue> baseSelection)
        {
            // With a diagram type configured, the attribute is read from the first diagram among
            // the entity's shapes whose Type equals that setting; if no shape has such a diagram,
            // the original entity is kept.
            if (!string.IsNullOrWhiteSpace(_useElementTypeOfDiagram))
            {
                var diagram = StorageUtility.GetShapesOfEntity(entity)
                                            .Select(s => s.Diagram)
                                            .ExcludeNullValues()
                                            .FirstOrDefault(d => d.Type.Equals(_useElementTypeOfDiagram));

                entity = diagram ?? entity;
            }

            var elementType = StorageUtility.GetAttributeValue<string>(entity, _selectedElementTypeAttribute,
                CultureInfo.InvariantCulture);

            // Each early return yields an empty list: a blank attribute, an element type unknown
            // to the rule set, no facet for its mapped entity type, or a facet without a Detail
            // view.
            if (string.IsNullOrWhiteSpace(elementType))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            if (!_context.RuleSet.ElementTypes.TryGetValue(elementType, out var elementTypeDef))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var entityTypeString = elementTypeDef.PrimaryMapping.EntityTypeString;
            var facet = _context.Rules.DetermineFacetByEntityType(entityTypeString);
            if (facet == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            if (!facet.Type.FacetViews.TryGetValue("Detail", out var facetView))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var baseContextToken = new ContextToken(_context, _contextService.CurrentRole,
                _context.Storage.CurrentUserEntity, facet, facetView);

            // The primary mapped type's inheritance hierarchy plus RelatedListWidget extends the
            // token's filters; if no mapped type is found, this is null and passed on as such.
            var typeHierarchy =
                RuleSetHelper.GetPrimaryMappedEntityType(elementTypeDef, _context)
                   ?.InheritanceHierarchy.Union(
                        StorageUtility.YieldThis("RelatedListWidget"));

            var contextToken = ContextToken.CreateContextTokenWithExtendedFilters(baseContextToken, typeHierarchy);

            // Only RelatedContextBase items other than LinkedEntitiesContext are kept, each
            // context once with the first group it appears in. The label joins the group name and
            // the context's overview-page name, so group Processes and context Inputs give
            // Processes - Inputs. Values are sorted by label and keyed by the context Key, and a
            // null from AsSelectable becomes an empty list.
            var selectableValues = facetView.DataSource.GetGroups(contextToken)
                .SelectMany(g => g.Group.OrderedItems
                    .Select(i => (RelContext: i as RelatedContextBase, Group: g)))
                .Where(t => t.RelContext != null && !(t.RelContext is LinkedEntitiesContext))
                .DistinctBy(t => t.RelContext)
                .Select(t => (t.RelContext, t.Group,
                    FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(t.Group, _context.Storage) + " - " +
                    FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(t.RelContext, _context.Storage, null, CultureVariant.OverviewPage,
                        FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(t.RelContext, _context.Storage))))
                .OrderBy(t => t.Item3)
                .AsSelectable(t => t.RelContext.Key, t => t.Item3) ?? Enumerable.Empty<ISelectableValue>();

            // A last pass removes duplicate selectable values before returning.
            return AttributeSelectionFilterUtility.GetAllUniqueSelectableValues(selectableValues);
        }
    }
}
