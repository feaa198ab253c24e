using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System.Web;

namespace Evvitor
{
    /// <summary>
    /// Helper class to manage <see cref="RuleSet"/> objects.
    /// </summary>
    public static class RuleSetHelper
    {
        #region Public Fields

        /// <summary>
        /// contains all known hierarchical layouts
        /// </summary>
        public static readonly string[] HIERARCHICAL_LAYOUTS =
        {
            "ProcessHouseLayout",
            "CategoryLayout",
            "OverviewLayout",
            "HierarchyLayout",
            "OrganigramLayout"
        };

        #endregion Public Fields

        #region Public Methods

        /// <summary>
        /// Determines a diagram layout based on an entity and a diagram type.
        /// </summary>
        /// <param name="ruleSet">The rule set.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="diagramType">Type of the entity or the diagram that typically contains this entity.</param>
        /// <returns>The matching diagram layout.</returns>
        public static string DetermineLayout(this RuleSet ruleSet, IEntity entity, out string diagramType)
        {
            diagramType = null;

            if (ruleSet == null)
                return null;

            if (entity == null)
                return null;

            // Only diagrams report their own type here; for other entities diagramType stays null
            // unless the item branch sets it.
            if (entity is IDiagram)
                diagramType = entity.Type;

            var elementType = ruleSet.GetElementType(entity);

            // For an item the linked diagrams decide the element type and the diagram type,
            // replacing whatever the item's own type resolved to above. If no linked diagram
            // resolves, the layout becomes null even when the item itself has an element type.
            if (entity is IItem)
            {
                // try to derive a diagram type from the item using its usual linked diagram
                elementType = ((IItem)entity)
                    .GetLinkedDiagrams()
                    .ExcludeAssociationDiagrams()
                    .ExcludeReleaseCycleDiagrams()
                    .Select(d => ruleSet.GetElementType(d))
                    .Where(t => t != null)
                    .FirstOrDefault();
                // The diagram type is the first diagram mapping of the resolved element type;
                // TryGet falls back to an empty sequence when no element type was found, leaving
                // diagramType null.
                diagramType = CommonUtility.TryGet(elementType, t => t.OrderedMappings, Enumerable.Empty<ElementMapping>())
                    .Where(m => m.Type == ElementMappingType.Diagram)
                    .Select(m => m.EntityTypeString)
                    .FirstOrDefault();
            }

            return elementType?.LayoutName;
        }

        /// <summary>
        /// Returns a <see cref="ElementType"/> based on an entity type.
        /// </summary>
        /// <param name="ruleSet">The rule set.</param>
        /// <param name="entityType">Type of the entity.</param>
        /// <returns>The matching element type.</returns>
        public static ElementType GetElementType(this RuleSet ruleSet, IEntityType entityType)
        {
            if (ruleSet == null || entityType == null)
                return null;

            // The first element type in configured order with a mapping of this exact name wins,
            // compared case sensitively.
            var elementType = ruleSet.OrderedElementTypes.Where(x => x.OrderedMappings.Any(m => m.EntityTypeString.Equals(entityType.Name))).FirstOrDefault();

            return elementType;
        }

        /// <summary>
        /// Returns a <see cref="ElementType"/> based on entity type string.
        /// </summary>
        /// <param name="ruleSet">The rule set.</param>
        /// <param name="entityTypeString">Type of the entity string.</param>
        /// <returns>The matching element type.</returns>
        public static ElementType GetElementType(this RuleSet ruleSet, string entityTypeString)
        {
            if (ruleSet == null || String.IsNullOrEmpty(entityTypeString))
                return null;

            var elementType = ruleSet.OrderedElementTypes
                .Where(x => x.OrderedMappings.Any(m => m.EntityTypeString.Equals(entityTypeString))).FirstOrDefault();

            return elementType;
        }

        /// <summary>
        /// Attempts to find an <see cref="ElementType"/> based on a literal type value, found in either a Figure/item or Diagram/type attribute.
        /// </summary>
        /// <param name="ruleSet">The rule set.</param>
        /// <param name="type">The literal type string.</param>
        /// <param name="types">The types from the XML Model Import Metadata.</param>
        /// <returns>An <see cref="ElementType"/> if a match is found, otherwise null.</returns>
        [SuppressMessage("Potential Code Quality Issues", "RECS0017:Possible compare of value type with 'null'", Justification = "There may be nulls.")]
        public static ElementType GetElementType(this RuleSet ruleSet, string type, IDictionary<string, IEnumerable<IType>> types)
        {
            if (types == null || String.IsNullOrWhiteSpace(type))
                return null;

            // Element types are searched across all metadata groups in enumeration order; other
            // IType entries are skipped, and a match on the element type name is accepted as well
            // as a mapping name.
            return types.SelectMany(t => t.Value)
                .FirstOrDefault(t =>
                {
                    if (!(t is ElementType))
                        return false;

                    var elementType = (ElementType)t;

                    if (elementType.Name == type)
                        return true;

                    if (elementType.OrderedMappings.Any(m => m.EntityTypeString.Equals(type)))
                        return true;

                    return false;
                }) as ElementType;
        }

        /// <summary>
        /// Returns the filtered default <see cref="FacetView"/> for a <see cref="ICombinedFacetView"/>.
        /// </summary>
        /// <param name="combinedView">The combined facet view.</param>
        /// <param name="context">The context object.</param>
        /// <returns>The filtered sub <see cref="FacetView"/>.</returns>
        public static FacetView GetFilteredDefaultAtomicFacetView(this ICombinedFacetView combinedView, IContext context)
        {
            var refs = combinedView.GetFilteredFacetViewRefs(context).ToList();
            // A single default ref is preferred, otherwise the first ref. SingleOrDefault throws
            // if more than one ref is marked default, and viewRef is null when the filters leave
            // no refs, so the lookup below fails.
            var viewRef = refs.SingleOrDefault(r => r.IsDefault) ?? refs.FirstOrDefault();
            var subView = combinedView.FacetType.FacetViews[viewRef.Key];

            // Combined views are unwrapped recursively until an atomic view is reached, each level
            // applying the same context filters.
            if (subView is ICombinedFacetView)
                return GetFilteredDefaultAtomicFacetView((ICombinedFacetView)subView, context);

            return subView;
        }

        /// <summary>
        /// Returns <see cref="IFacetViewRef"/> objects.
        /// </summary>
        /// <param name="combinedFacetView">The combined facet view.</param>
        /// <param name="context">The context object.</param>
        /// <returns>The filtered sub facet view refs.</returns>
        public static IEnumerable<IFacetViewRef> GetFilteredFacetViewRefs(this ICombinedFacetView combinedFacetView, IContext context)
        {
            // Refs are kept only when their tags pass the context's current filters, so the result
            // can vary between contexts.
            return combinedFacetView.GetAllFacetViewRefs().GetValidByTags(context.GetFilters());
        }

        /// <summary>
        /// Gets incoming hierarchical element relation types.
        /// </summary>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>
        /// Resulting list of incoming hierarchical element relations types.
        /// </returns>
        public static IEnumerable<HierarchicalElementRelationType> GetIncomingHierarchicalElementRelationTypes(this ElementType elementType)
        {
            if (elementType == null)
                throw new ParameterException(nameof(elementType), nameof(GetIncomingHierarchicalElementRelationTypes));

            // A relation is incoming when its child type equals this element type's primary
            // mapping, compared ignoring case.
            var hierarchicalElementRelationTypes = elementType.FacetType.OrderedHierarchicalElementRelationTypes.CheckNull().Where(
                x => StringComparer.OrdinalIgnoreCase.Equals(x.ChildPrimaryType, elementType.PrimaryMapping.EntityTypeString));

            return hierarchicalElementRelationTypes;
        }

        /// <summary>
        /// Gets the mapped diagram of an <see cref="IEntity"/> if it is not a <see cref="IDiagram"/>.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="context">The context.</param>
        /// <returns>The mapped diagram.</returns>
        public static IDiagram GetMappedDiagram(this IEntity entity, IContext context)
        {
            if (entity == null)
                return null;

            if (entity is IDiagram)
                return (IDiagram)entity;

            if (context == null)
                return null;

            var elementType = context.RuleSet.GetElementType(entity);
            if (elementType == null)
                return null;

            // If the entity is not of the primary type it is some secondary form, so the primary
            // entity is looked up; if it already is the primary type, only the secondary entities
            // can hold a different diagram.
            IEnumerable<IEntity> mappedEntities = elementType.PrimaryMapping.EntityTypeString != entity.Type
                ? GetPrimaryMappedEntity(elementType, entity).YieldThis()
                : GetSecondaryMappedEntities(elementType, entity);

            // Only a diagram among the mapped entities counts; items and users are ignored and
            // null is returned when none is a diagram.
            return mappedEntities.OfType<IDiagram>().FirstOrDefault();
        }

        /// <summary>
        /// Gets a mapping from a specified rule set.
        /// </summary>
        /// <param name="ruleSet">The rule set.</param>
        /// <param name="entity">The entity.</param>
        /// <returns> The mapping.</returns>
        public static ElementMapping GetMapping<TEntity>(this RuleSet ruleSet, TEntity entity) where TEntity : IEntity
        {
            if (ruleSet == null || entity == null)
                return null;

            // The first mapping of this exact type across all element types wins, whether primary
            // or secondary; the order follows the dictionary's values.
            var mapping = ruleSet.ElementTypes.Values.SelectMany(x => x.OrderedMappings)
                .FirstOrDefault(x =>
                {
                    return x.EntityTypeString.Equals(entity.Type);
                });

            return mapping;
        }

        /// <summary>
        /// Gets the outgoing hierarchical element relation types.
        /// </summary>
        /// <param name="elementType">Type of the element.</param>
        /// <param name="facetView">The facet view that should be used instead to determine the hierarchical element relationship types.</param>
        /// <returns>
        /// Resulting list of outgoing hierarchical element relations types.
        /// </returns>
        public static IEnumerable<HierarchicalElementRelationType> GetOutgoingHierarchicalElementRelationTypes(this ElementType elementType, FacetView facetView = null)
        {
            if (elementType == null)
                throw new ParameterException(nameof(elementType), nameof(GetOutgoingHierarchicalElementRelationTypes));

            if (facetView == null)
            {
                // Without a facet view the element type's own facet type supplies the relations;
                // CheckNull guards a missing list there.
                return elementType.FacetType.OrderedHierarchicalElementRelationTypes.CheckNull().Where(
                    x => StringComparer.OrdinalIgnoreCase.Equals(x.ParentPrimaryType, elementType.PrimaryMapping.EntityTypeString));
            }

            // With a facet view its facet type supplies the relations instead; that list is used
            // without a null check.
            return facetView.FacetType.OrderedHierarchicalElementRelationTypes.Where(
                x => StringComparer.OrdinalIgnoreCase.Equals(x.ParentPrimaryType, elementType.PrimaryMapping.EntityTypeString));
        }

        /// <summary>
        /// Get parent <see cref="FacetView"/> for given <see cref="FacetView"/>.
        /// <para>
        /// This is done, because sub <see cref="FacetView" />s will not have their own <see cref="FacetViewRef"/>s
        /// to contain a facet view ref (unlike their parent <see cref="FacetView"/>s) and without a facet view ref.
        /// We do not know the facet view ref key.
        /// </para>
        /// </summary>
        /// <param name="ruleSet">The rule set</param>
        /// <param name="context">The context.</param>
        /// <param name="facetView">The sub facet view</param>
        /// <returns>The parent facet view</returns>
        public static FacetView GetParentFacetView(this RuleSet ruleSet, IContext context, FacetView facetView)
        {
            if (ruleSet == null)
                return null;

            if (facetView == null)
                return null;

            if (facetView.FacetType == null)
                return null;

            // The facet type is matched by name in this rule set, so a view whose facet type
            // belongs to another rule set instance still finds its parent.
            var facetType = ruleSet.OrderedFacetTypes.FirstOrDefault(ft => ft.Name == facetView.FacetType.Name);
            if (facetType == null)
                return null;

            // The parent is the first combined view whose filtered refs contain the view's key; a
            // ref hidden by the current filters is not found.
            return facetType.OrderedFacetViews.FirstOrDefault(f => f is ICombinedFacetView && ((ICombinedFacetView)f).GetFilteredFacetViewRefs(context).Any(fvr => fvr.Key == facetView.Key));
        }

        /// <summary>
        /// Gets a primary mapped entity of a given <paramref name="entity"/>.
        /// </summary>
        /// <param name="elementType">
        /// The element Type whose primary mapped entity is to be retrieved.
        /// </param>
        /// <param name="entity">
        /// The entity whose mapped entity is to be retrieved.
        /// </param>
        /// <returns>
        /// The matching primary mapped entity.
        /// </returns>
        public static IEntity GetPrimaryMappedEntity(this ElementType elementType, IEntity entity)
        {
            if (elementType == null)
                throw new ArgumentNullException(nameof(elementType));

            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            // The first ordered mapping is treated as the primary one; First throws if the element
            // type has no mappings.
            var primaryMapping = elementType.OrderedMappings.First();
            var primaryType = primaryMapping.EntityType;
            var primaryTypeName = primaryMapping.EntityTypeString;

            // An entity that already has the primary type is returned unchanged.
            if (primaryType.IsAssignableFrom(entity.GetType()))
                return entity;

            if (entity is IShape && primaryType == typeof(IItem))
                return ((IShape)entity).Item;

            // The shape's item must not be null here; its linked diagrams are filtered by the
            // primary type name and the first match wins.
            if (entity is IShape && primaryType == typeof(IDiagram))
                return ((IShape)entity).Item.GetLinkedDiagrams(primaryTypeName).FirstOrDefault();

            if (entity is IDiagram && primaryType == typeof(IItem))
                return ((IDiagram)entity).GetLinkedItems(primaryTypeName).FirstOrDefault();

            if (entity is IItem && primaryType == typeof(IDiagram))
                return ((IItem)entity).GetLinkedDiagrams(primaryTypeName).FirstOrDefault();

            return null;
        }

        /// <summary>
        /// Returns the primary mapped entity of a given <paramref name="entity"/> based on its <see cref="ElementType"/>.
        /// </summary>
        /// <remarks>
        /// This method will not return secondary mapped entities!
        /// If you need secondary mappings use <see cref="GetSecondaryMappedEntities(ElementType, IEntity)"/>.
        /// </remarks>
        /// <param name="entity">The entity whose primary mapping is to be retrieved.</param>
        /// <returns>
        /// The matching primary mapped entity.
        /// </returns>
        public static IEntity GetPrimaryMappedEntity(this IEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            // get default RuleSet
            var ruleSet = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.RuleSet);

            ElementType elementType = null;
            switch (entity)
            {
                // Shapes are first replaced by the entity they stand for, so the element type
                // below is looked up for the item or child diagram and never for the shape itself.
                case IShape shape:

                    // special case for structure dependency building
                    // -> for structure dependency buildings we need the mapped entity of the DependencyShape in the diagram not
                    // the child diagram which is only a library item shortcut
                    if (shape.IsStructureBuilding())
                    {
                        var childDiagram = shape.GetChildDiagram();
                        // Structure buildings resolve to their child diagram when one exists and
                        // otherwise fall back to the shape's item.
                        entity = childDiagram ?? (IEntity) shape.Item;
                    }
                    else
                        entity = shape.Item;

                    break;
            }

            // Entities that are not diagrams, items, users or groups leave elementType null, so
            // the method returns null for them.
            switch (entity)
            {
                case IDiagram diagram:
                    elementType = ruleSet.GetElementType(diagram);
                    break;

                case IItem item:
                    elementType = ruleSet.GetElementType(item);
                    break;

                case IUser user:
                    elementType = ruleSet.GetElementType(user);
                    break;

                case IUserGroup group:
                    elementType = ruleSet.GetElementType(group);
                    break;
            }

            if (elementType == null)
                return null;

            return elementType.GetPrimaryMappedEntity(entity);
        }

        /// <summary>
        /// Gets a primary mapped type of a given <see cref="ElementType"/>.
        /// </summary>
        /// <param name="elementType">
        /// The element type whose primary mapped entity type is to be retrieved.
        /// </param>
        /// <param name="context">The context.</param>
        /// <returns>
        /// The matching primary mapped type.
        /// </returns>
        public static IEntityType GetPrimaryMappedEntityType(this ElementType elementType, IContext context)
        {
            if (elementType == null)
                throw new ParameterException(nameof(elementType), "GetPrimaryMappedEntityType");

            if (context == null)
                throw new ParameterException(nameof(context), "GetPrimaryMappedEntityType");

            // As with entities, the first ordered mapping is primary; the type is resolved by name
            // through the context's method, and null is returned when no method is set.
            var primaryMapping = elementType.OrderedMappings.First();
            var primaryTypeName = primaryMapping.EntityTypeString;
            var method = context.Method;

            if (method == null)
                return null;

            return method.FindEntityType(primaryTypeName);
        }

        /// <summary>
        /// Gets the secondary mapped entities of a given <paramref name="entity"/>.
        /// </summary>
        /// <param name="elementType">
        /// The element type whose secondary mapped entities are to be retrieved.
        /// </param>
        /// <param name="entity">
        /// The entity whose mapped element types are to be retrieved.
        /// </param>
        /// <returns>
        /// All matching secondary mapped entities.
        /// </returns>
        public static IEntity[] GetSecondaryMappedEntities(this ElementType elementType, IEntity entity)
        {
            if (elementType == null)
                throw new ArgumentNullException(nameof(elementType));

            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            var results = new List<IEntity>();

            // Every mapping after the first counts as secondary, so this loop mirrors the primary
            // lookup for each of them.
            var secondaryMappings = elementType.OrderedMappings.Skip(1);
            foreach (var secondaryMapping in secondaryMappings)
            {
                var secondaryType = secondaryMapping.EntityType;
                var secondaryTypeName = secondaryMapping.EntityTypeString;

                // The checks below are not exclusive: one mapping can add the entity itself and a
                // linked entity, so the result may hold duplicates.
                if (secondaryType.IsAssignableFrom(entity.GetType()))
                    results.Add(entity);

                if (entity is IShape && secondaryType == typeof(IItem))
                    results.Add(((IShape)entity).Item);

                if (entity is IShape && secondaryType == typeof(IDiagram))
                    results.Add(((IShape)entity).Item.GetLinkedDiagrams().Where(d => d.Type == secondaryTypeName).FirstOrDefault());

                if (entity is IDiagram && secondaryType == typeof(IItem))
                    results.Add(((IDiagram)entity).GetLinkedItems().Where(i => i.Type == secondaryTypeName).FirstOrDefault());

                if (entity is IItem && secondaryType == typeof(IDiagram))
                    results.Add(((IItem)entity).GetLinkedDiagrams().Where(d => d.Type == secondaryTypeName).FirstOrDefault());
            }

            // Lookups that found no linked item or diagram add null, which is removed here, so an
            // entity with no matches yields an empty array rather than null.
            return results.ExcludeNullValues().ToArray();
        }

        #endregion Public Methods
    }
}
