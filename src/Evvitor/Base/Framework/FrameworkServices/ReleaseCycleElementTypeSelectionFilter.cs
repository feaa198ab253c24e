/*
 * Lists the element types that a customization-change release cycle can still be made valid for.
 * Candidates are business-facet element types whose primary entity type is versioned under the
 * release behaviour. Container kinds and types already listed by another release cycle item are
 * removed. The remaining ordered element types of the rule set become localized choices labelled
 * facet name, arrow, element type name, sorted by display name. The edited entity is left out of
 * the claimed set, so its own picks stay selectable.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;

    using Evvitor;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;

    public class ReleaseCycleElementTypeSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;

        public ReleaseCycleElementTypeSelectionFilter(IContext context, AttributeSelectionFilterDefinition settings)
        {
            // Only the context is kept, and the definition settings do not affect filtering.
            this._context = context;
        }

        #region IAttributeSelectionFilter Members

        public bool IsNullable => false;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        #endregion

        public IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity,
            string type,
            IEnumerable<ISelectableValue> baseSelection)
        {
            var elementTypes = this._context?.RuleSet?.OrderedElementTypes;
            // With no ordered element types, there is nothing to offer and the result is empty.
            if (elementTypes.IsEmpty())
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var configuredElementTypeNames = new HashSet<string>();

            // A null entity skips the claimed-type collection, so no type is excluded as already
            // configured.
            if (entity != null)
            {
                var releaseCycles = entity.Storage.FindEntities(
                    typeof(IItem).YieldThis(),
                    ItemKind.CFG.YieldThis(),
                    "OTX_CUSTOMIZATION_CHANGE_RELEASE_CYCLE".YieldThis());
                // The edited item is matched by origin key, e.g. if cycle R1 lists X and Y, then
                // while R2 is edited X and Y are hidden, but R2's own picks are not counted
                // against it.
                foreach (var releaseCycle in
                    releaseCycles.Where(c => c.OriginKey != entity.OriginKey))
                {
                    // A missing or non-collection value counts as listing no element types.
                    var validElementTypes = releaseCycle.GetAttributeValue(
                                                "ATX_VALID_FOR_ELEMENT_TYPES",
                                                CultureInfo.InvariantCulture) as IEnumerable<string>
                                            ?? Enumerable.Empty<string>();
                    configuredElementTypeNames.UnionWith(validElementTypes);
                }
            }

            return elementTypes.Where(
                    e =>
                        {
                            // A type already claimed by another cycle is rejected first, before
                            // any lookup is done.
                            if (configuredElementTypeNames.Contains(e.Key))
                            {
                                return false;
                            }

                            // Element types whose item type defaults to an element or version
                            // container kind are excluded.
                            if (this._context.Method.TryFindItemType(e.PrimaryMapping.EntityTypeString, out var itemType)
                                && itemType.DefaultKind.In(ItemKind.ElementContainer, ItemKind.VersionContainer))
                            {
                                return false;
                            }

                            // Only business facet types reach the versioning test, and all other
                            // kinds are rejected.
                            if (e.FacetType.Kind.In(FacetTypeKind.Business))
                            {
                                return this.Filter(this._context, e);
                            }

                            return false;
                        })
                .AsLocalizedSelectable(
                    e => e.Key,
                    (e, c) => e.FacetType.GetLocalizedDisplayName(this._context.Storage, c) + " -> " + e.GetLocalizedDisplayName(this._context.Storage, c))
                .OrderBy(e => e.GetLocalizedDisplayName(this._context.Storage));
        }

        /// <summary>
        /// Determines if the <paramref name="elementType"/> is a versioned element type.
        /// </summary>
        /// <param name="context">The <see cref="IContext"/> to retrieve the <see cref="ReleaseCycleElementType"/> in the corresponding ruleset.</param>
        /// <param name="elementType">The <see cref="ElementType"/> to test for.</param>
        /// <returns>Returns true if the <paramref name="elementType"/> is a versioned element type, otherwise false.</returns>
        protected bool Filter(IContext context, ElementType elementType)
        {
            // Without a mapped entity type, the element type cannot be versioned and is rejected.
            var entityType = elementType.GetPrimaryMappedEntityType(context);
            if (entityType == null)
            {
                return false;
            }

            // All three must hold: the release behaviour knows the type, that type supports
            // versions, and the entity type name is its version entity.
            return context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(entityType.Name, out var releaseCycleElementType) && releaseCycleElementType.SupportsVersions && releaseCycleElementType.IsVersionEntity(entityType.Name);
        }
    }
}
