/*
 * Two attribute selection filters that narrow the values offered for a selectable attribute.
 * StereoTypesSelectionFilter offers the stereotypes configured for an entity's element type,
 * mapping a dialog entity back to its base entity first. It hides those flagged as not selectable
 * by UI unless one is the entity's current stereotype. StatesOfElementTypeSelectionFilter offers
 * the states that are source or target of enabled release-cycle transitions, either for one
 * element type or for every element type of a facet, as named by attributes on the entity. The
 * first reads the context service's current context on each call; the second uses a context given
 * to its constructor.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class StereoTypesSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// Looked up once at construction; each call reads its Current context, and a missing
        /// service or context yields an empty result.
        /// </summary>
        private readonly IContextService _contextService;

        public StereoTypesSelectionFilter()
        {
            this._contextService = ServiceLocator.Current.GetService<IContextService>();
        }

        public bool IsNullable => true;

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            System.Collections.ObjectModel.ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            var context = _contextService?.Current;
            // Builds an empty read-only dictionary keyed by each value's Key.
            if (context == null)
                return Enumerable.Empty<ISelectableValue>().ToDictionary(x => x.Key).AsReadOnly();

            // fetch element type from base object if it is a dialog entity
            if (entityType is IItemType itemType
                && itemType.DefaultKind == ItemKind.DialogProxy
                && EntityHelper.GetBaseEntityFromDialogEntity(entity, out var set, out _))
            {
                // Swaps in the entity type of the base entity, so the stereotypes match the record
                // behind the dialog and not the dialog proxy type.
                entityType = context.Method.FindEntityType(set);
            }

            // The element type is found in the facet determined for the entity type, using the
            // entity type's name as the primary type; a missing entry gives an empty dictionary.
            if (entityType == null
                || !context.Rules.DetermineFacetByEntityType(entityType.Name).Type.ElementTypesByPrimaryType.TryGetValue(
                    entityType.Name, out var elementType))
            {
                return Enumerable.Empty<ISelectableValue>().ToDictionary(x => x.Key).AsReadOnly();
            }

            // Each stereotype is keyed by its origin key, and all three localized texts are the
            // stereotype's name for the given culture, without variant attribute evaluation.
            return context.Configuration.GetStereoTypes(elementType)
                .AsLocalizedSelectable(
                    t => t.OriginKey,
                    (t, c) => t.GetName(info: null, evaluateVariantAttribute: false, culture: c),
                    (t, c) => t.GetName(info: null, evaluateVariantAttribute: false, culture: c),
                    (t, c) => t.GetName(info: null, evaluateVariantAttribute: false, culture: c)
                ).ToDictionary(x => x.Key).AsReadOnly();
        }

        public System.Collections.Generic.IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity,
            string type,
            System.Collections.Generic.IEnumerable<ISelectableValue> baseSelection)
        {
            var context = _contextService?.Current;
            if (context == null || entity == null)
                return Enumerable.Empty<ISelectableValue>();

            // Here the type is derived from the entity itself, whereas CompleteSelection receives
            // it as a parameter.
            var entityType = context.Method.FindEntityType(entity);

            // fetch element type from base object if it is a dialog entity
            if (entityType is IItemType itemType
                && itemType.DefaultKind == ItemKind.DialogProxy
                && EntityHelper.GetBaseEntityFromDialogEntity(entity, out var set, out _))
            {
                // Only the entity is replaced, so the proxy below is built for the base entity.
                entity = set;
            }

            // get the stereotype and the element type from the current entity
            var proxy = ProxyBase.Get(context, entity);
            if (proxy == null || proxy.ElementType == null)
                return Enumerable.Empty<ISelectableValue>();

            // A null current stereotype makes the id comparison below false, so every flagged
            // stereotype is then hidden.
            var currentStereotype = proxy.GetStereoType(); // can be null
            return context.Configuration.GetStereoTypes(proxy.ElementType)
                .Where(s =>
                {
                    var isNotSelectableByUi = s.PrimaryEntity.GetAttributeValue<bool?>(
                        "application/x-attribute.is-not-selectable-by-ui"
                    );

                    // Only an exact true hides an entry, while null or false keep it; a flagged
                    // stereotype that the entity currently has stays listed.
                    return isNotSelectableByUi != true || s.Id == currentStereotype?.Id;
                })
                .AsLocalizedSelectable(
                    t => t.OriginKey,
                    (t, c) => t.GetName(info: null, evaluateVariantAttribute: false, culture: c),
                    (t, c) => t.GetName(info: null, evaluateVariantAttribute: false, culture: c),
                    (t, c) => t.GetName(info: null, evaluateVariantAttribute: false, culture: c)
                );
        }
    }

    public class StatesOfElementTypeSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// Fixed at construction and used by every call, unlike the per-call context lookup of the
        /// filter above.
        /// </summary>
        private readonly Framework.Services.ContextService.IContext _context;
        private readonly string _selectedElementTypeAttribute;
        private readonly string _selectedFacetTypeAttribute;

        public StatesOfElementTypeSelectionFilter(
            Framework.Services.ContextService.IContext context,
            Configuration.SettingsBase settings)
        {
            _context = context;
            // Both attribute names come from settings, with defaults when a key is absent; only
            // the element-type name must be non-blank, or construction throws.
            _selectedElementTypeAttribute = settings.TryGetValue("SelectedElementTypeAttribute",
                out var s)
                ? s.Value
                : "ATX_VALID_FOR_ELEMENT_TYPE";
            _selectedFacetTypeAttribute = settings.TryGetValue("SelectedFacetTypeAttribute", out s)
                ? s.Value
                : "ATX_VALID_FOR_FACET";

            if (string.IsNullOrWhiteSpace(_selectedElementTypeAttribute))
                throw new System.ArgumentException("'SelectedElementTypeAttribute' must be applied!");
        }

        public bool IsNullable => true;

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            System.Collections.ObjectModel.ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Pass-through: all narrowing for this filter happens in FilterSelection.
            return baseDictionary;
        }

        public System.Collections.Generic.IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity,
            string type,
            System.Collections.Generic.IEnumerable<ISelectableValue> baseSelection)
        {
            var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
            var selectedElementType = entity.GetAttributeValue<string>(_selectedElementTypeAttribute, null, System.Globalization.CultureInfo.InvariantCulture);
            var selectedFacetType = entity.GetAttributeValue<string>(_selectedFacetTypeAttribute, null, System.Globalization.CultureInfo.InvariantCulture);

            var elementTypes = new System.Collections.Generic.List<ElementType>();

            // Without a release behaviour there are no transitions, so no states are offered.
            if (releaseBehaviour == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // An element type named on the entity takes precedence; the facet's ordered element
            // types are used only when that name is blank or unknown. If neither resolves, the
            // list stays empty and so does the result.
            if (!string.IsNullOrWhiteSpace(selectedElementType)
                && _context.RuleSet.ElementTypes.TryGetValue(selectedElementType,
                    out var selectedElementTypeConfiguration))
            {
                elementTypes.Add(selectedElementTypeConfiguration);
            }
            else if (!string.IsNullOrWhiteSpace(selectedFacetType)
                     && _context.RuleSet.FacetTypes.TryGetValue(selectedFacetType, out var selectedFacetTypeConfiguration))
            {
                elementTypes.AddRange(selectedFacetTypeConfiguration.OrderedElementTypes);
            }

            // Each release-cycle element type's transitions are looked up by key in the
            // behaviour's table, and disabled ones are dropped. Both endpoint states of each
            // remaining transition are collected, and Distinct keeps each state once: transitions
            // A→B and B→C give A, B, C. Each state key is then mapped to its value type.
            return GetReleaseCycleElementTypes(elementTypes, releaseBehaviour)
                .SelectMany(rcet => rcet.OrderedTransitions
                    .Select(t => releaseBehaviour.Transitions[t.Key])
                    .Where(t => t.ExecutionMode != Configuration.ReleaseCycleTransitionExecutionMode.Disabled)
                    .SelectMany(t => StorageUtility.Yield(t.SourceState, t.TargetState))).Distinct()
                .Select(s => (ISelectableValue)_context.Method.ValueTypes[s]);
        }

        /// <summary>
        /// Yields the release-cycle entry for each element type in input order, keyed by its
        /// primary mapping's entity type string. Element types the behaviour has no entry for are
        /// skipped.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Configuration.ReleaseCycleElementType> GetReleaseCycleElementTypes(
            System.Collections.Generic.IEnumerable<ElementType> elementTypes, Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour)
        {
            foreach (var elementType in elementTypes)
            {
                var elementTypeKey = elementType.PrimaryMapping.EntityTypeString;
                if (releaseBehaviour.TryGetReleaseCycleElementType(elementTypeKey, out var rcet))
                {
                    yield return rcet;
                }
            }
        }
    }
}
