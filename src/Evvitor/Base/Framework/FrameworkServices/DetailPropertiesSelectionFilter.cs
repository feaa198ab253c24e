/*
 * Builds the selectable values for the detail-property table from the entity's facet type and
 * facet view attributes. FilterSelection reads both attributes and looks up the facet type, its
 * facet view and the matching facet rule in the context. It then creates an editor-role context
 * token and narrows it to a detail-view token. It returns every property of that view's
 * data-source groups, sorted by localized name. When any lookup fails, FilterSelection returns an
 * empty sequence, and CompleteSelection passes the base dictionary through unchanged.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Selektionsfilter für das Anzeigen der Detail-Merkmale in der Merkmalstabelle.
    /// </summary>
    public class DetailPropertiesSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// Source of the rule set, the rules and the storage used for localization; the constructor
        /// guarantees it is non-null.
        /// </summary>
        private readonly IContext _context;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="DetailPropertiesSelectionFilter"/>-Klasse.
        /// </summary>
        /// <param name="context">Der Kontext.</param>
        public DetailPropertiesSelectionFilter(IContext context)
        {
            // The check happens here, so FilterSelection can dereference the context without
            // checking it again.
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <inheritdoc/>
        public bool IsNullable => false;

        /// <inheritdoc/>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Basisauswahl unverändert zurückgeben.
            return baseDictionary;
        }

        /// <inheritdoc/>
        public IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity,
            string type,
            IEnumerable<ISelectableValue> baseSelection)
        {
            // Both values are read with the invariant culture; the first names the facet type and
            // the second names a view within that type, and both must be non-blank.
            string facetTypeName = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);
            string facetViewName = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALID_FOR_VIEW", CultureInfo.InvariantCulture);

            // Leere Auswahl zurückgeben, wenn die Kombination ungültig ist.
            if (string.IsNullOrWhiteSpace(facetTypeName) || string.IsNullOrWhiteSpace(facetViewName))
                return Enumerable.Empty<ISelectableValue>();

            // Facet type laden.
            if (!_context.RuleSet.FacetTypes.TryGetValue(facetTypeName, out FacetType facetType))
                return Enumerable.Empty<ISelectableValue>();

            // Facet view laden.
            if (!facetType.FacetViews.TryGetValue(facetViewName, out FacetView facetView))
                return Enumerable.Empty<ISelectableValue>();

            // If the view defines no primary type filters, every primary type key of the facet
            // type is used instead, so the detail-view token always receives candidate types.
            SyncableLinkedList<TypeRef> primaryTypeFilters = facetView.PrimaryTypeFilters;

            // Rule laden.
            if (!_context.Rules.Facets.TryGetValue(facetType.Name, out BusinessObjects.Facet facetRule))
                return Enumerable.Empty<ISelectableValue>();

            // Kontext-Token erzeugen.
            var baseContextToken = ContextToken.CreateContextToken(facetRule, _context, Role.Editor);

            // Exemplarische Primärtyp-Filter laden (egal welcher primäre Typ).
            IEnumerable<string> primaryTypes = primaryTypeFilters.IsEmpty() ? facetType.ElementTypesByPrimaryType.Keys : primaryTypeFilters.Select(x => x.Key);

            // An empty result is returned when no detail-view token can be derived from these
            // primary types.
            if (!ContextToken.TryCreateDetailViewContextToken(baseContextToken, primaryTypes, out ContextToken contextToken))
                return Enumerable.Empty<ISelectableValue>();

            // Each group's properties are flattened while the owning group is kept for the label;
            // each value's key is the property's group item key and its text is the display name
            // plus the group key, e.g. "Weight (Dimensions)".
            return contextToken.FacetView.DataSource.GetGroups(contextToken)
                .SelectMany(x => x.Properties.Select(y =>
                {
                    // The localized name is computed once per property and reused for both sorting
                    // and the label.
                    return new { Group = x, Property = y, DisplayName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(y, _context.Storage) };
                }))
                .OrderBy(x => x.DisplayName)
                .AsLocalizedSelectable(x => x.Property.GroupItem.Key, (x, _) => x.DisplayName + $" ({x.Group.Group.Key})");
        }
    }
}
