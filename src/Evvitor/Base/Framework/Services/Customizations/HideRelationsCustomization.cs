using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization hides list items (<see cref="RelatedContextBase"/> and <see cref="ActionDefinition"/> relations) and
    /// fields (<see cref="RelatedFilter"/> and <see cref="Filter"/> relations) definitions based on an element type.
    /// </summary>
    public class HideRelationsCustomization : ConfigCustomizationBase
    {
        /// <summary>
        /// Also used as the ConfigurationEntityType that line 110 compares the entity type against.
        /// </summary>
        internal const string TYPE = "OTX_CUSTOMIZATION_HIDE_RELATIONS";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type hides list items and fields in a <see cref="FacetType"/> based on an element type.
        /// </summary>
        /// <param name="context"> The <seealso cref="IContext"/> which contains the configuration for the Viewer.</param>
        /// <param name="entity"> The <see cref="IEntity"/> containing the customization information as attributes. </param>
        /// <returns> <see langword="true"/> if the customization was applied without errors, <see langword="false"/> if not. </returns>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (entity == null ||
                    !StringComparer.OrdinalIgnoreCase.Equals(this.ConfigurationEntityType, entity.Type))
                {
                    return false;
                }

                // Both names are trimmed, so surrounding spaces in the stored definition do not
                // break the dictionary lookups below.
                string facetTypeName = entity.GetAttributeValue<string>(
                    "ATX_VALID_FOR_FACET",
                    CultureInfo.InvariantCulture)?.Trim();
                string elementTypeName = entity.GetAttributeValue<string>(
                    "ATX_VALID_FOR_ELEMENT_TYPE",
                    CultureInfo.InvariantCulture)?.Trim();

                // Each lookup depends on the one before it, so any missing piece ends the method
                // with false and nothing is changed.
                if (context?.Views == null ||
                    String.IsNullOrWhiteSpace(facetTypeName) ||
                    String.IsNullOrWhiteSpace(elementTypeName) ||
                    !context.RuleSet.FacetTypes.TryGetValue(facetTypeName, out FacetType facetType) ||
                    !facetType.ElementTypes.TryGetValue(elementTypeName, out ElementType elementType))
                {
                    return false;
                }

                // Every mapped entity type of the element type counts as a match, not just the
                // primary mapping.
                HashSet<string> types = elementType.Mappings.Keys.ToHashSet();

                // release cycle element types have special types of element- and version containers
                ReleaseCycleElementType releaseCycleElementType = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(
                        elementType.PrimaryMapping.EntityTypeString);
                // Container types are added so relations that point to the element or version
                // container are hidden as well.
                if (releaseCycleElementType != null)
                {
                    if (releaseCycleElementType.HasElementContainerType)
                    {
                        types.Add(releaseCycleElementType.ElementContainerType);
                    }

                    if (releaseCycleElementType.HasVersionContainerType)
                    {
                        types.Add(releaseCycleElementType.VersionContainerType);
                    }
                }

                // The matches are copied into a list first because the loop below removes items
                // from the same OrderedItems collections; removing while enumerating would throw.
                List<(GroupDefinition Group, RelatedContextBase RelatedContext)> relatedContextsInGroups = context.Views.OrderedGroupDefinitions
                    .SelectMany(g =>
                        g.OrderedItems.OfType<RelatedContextBase>()
                            .Where(r => r.RelatedFilters.Any(f => types.Contains(f.Key)))
                            .Select(r => (Group: g, RelatedContext: r))).ToList();

                foreach ((GroupDefinition Group, RelatedContextBase RelatedContext) t in relatedContextsInGroups)
                {
                    // A relation whose every filter targets a hidden type would be empty
                    // afterwards, so the whole item is removed from the group.
                    bool hideKeys = t.RelatedContext.RelatedFilters.All(f => types.Contains(f.Key));

                    if (hideKeys)
                    {
                        t.Group.OrderedItems.Remove(t.RelatedContext);
                    }
                    else
                    {
                        // Mixed relations keep their other targets; only the filters for the
                        // element type's own mappings are removed, not those for the container
                        // types.
                        foreach (var kvp in elementType.Mappings)
                        {
                            if (t.RelatedContext.RelatedFilters.TryGetValue(kvp.Key, out RelatedFilter filter))
                            {
                                t.RelatedContext.OrderedRelatedFilters.Remove(filter);
                            }
                        }
                    }
                }

                // Filter actions
                var actionsInGroup = context.Views.OrderedGroupDefinitions.SelectMany(
                        g =>
                            g.OrderedItems.OfType<ActionDefinition>()
                                .Where(
                                    a =>
                                        StringComparer.OrdinalIgnoreCase.Equals(a.DialogFacetType, facetTypeName) &&
                                        a.Filters.Select(f => f.Key).Any(f => types.Contains(f)))
                                .Select(a => (Group: g, Action: a))).ToList();

                // Actions are hidden for every transaction, not just the viewer, because Hide is
                // passed false here.
                foreach (var t in actionsInGroup)
                {
                    this.Hide(t.Action.Filters, false);
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogException();
                return false;
            }
        }
    }
}
