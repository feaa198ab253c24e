/*
 * Attaches an entity to a parent in a storage hierarchy. The constructor reads a parent origin key
 * and an optional hierarchy name from the operation settings. Run loads the parent by that key,
 * then either writes the named hierarchy directly or searches the entity's facet for a
 * parent-child relation type that fits both entities. The type sets used in that search come from
 * GetPossibleMappingEntityTypes, which widens each entity's own type with its rule mappings and
 * its release-cycle container and version types.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdateHierarchyWithParent : CustomEntityOperationBase
    {
        private readonly IContext _context;
        private readonly string _hierarchyName;
        private readonly string _parentOriginKey;

        public UpdateHierarchyWithParent(IContext context, OperationSetting settings)
        {
            _context = context;
            // Both settings fall back to an empty string when absent; an empty hierarchy name
            // makes Run search the facet instead of writing a fixed hierarchy.
            _parentOriginKey = settings.TryGetValue("ParentOriginKey", out var parentOriginKeyValue) ? parentOriginKeyValue.Value : string.Empty;
            _hierarchyName = settings.TryGetValue("HierarchyName", out parentOriginKeyValue) ? parentOriginKeyValue.Value : string.Empty;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var entityTypes = GetPossibleMappingEntityTypes(entity);
            var storage = entity.Storage;
            // When no parent is found, GetPossibleMappingEntityTypes yields an empty set, and the
            // facet search below then accepts the relation regardless of its parent type.
            var parent = storage.LoadByOriginKey<IEntity>(_parentOriginKey);
            var parentEntityTypes = GetPossibleMappingEntityTypes(parent);
            var facet = _context.Rules.DetermineFacetByEntityType(entity.Type);
            if (!string.IsNullOrEmpty(_hierarchyName))
            {
                storage.UpdateHierarchy(parent, entity, _hierarchyName);
                return true;
            }

            // Relation types are tried in the facet's order and the first match wins. The
            // hierarchy written is always named after the facet type, so the relation types only
            // decide whether a write happens.
            foreach (var hierarchicalElementRelationType in facet.Type.OrderedHierarchicalElementRelationTypes)
            {
                var hierarchyName = facet.Type.Name;
                if (hierarchicalElementRelationType.ChildPrimaryType.In(entityTypes) &&
                    (parent == null || hierarchicalElementRelationType.ParentPrimaryType.In(parentEntityTypes)))
                {
                    storage.UpdateHierarchy(parent, entity, hierarchyName);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects every type the entity may count as: the mapping keys of its element type if the
        /// rule set knows one, otherwise its own type, plus the release-cycle container type when
        /// one exists and the version type. The HashSet drops duplicates, and a null entity gives
        /// an empty set.
        /// </summary>
        private IEnumerable<string> GetPossibleMappingEntityTypes(IEntity entity)
        {
            var types = new HashSet<string>();
            if (entity == null)
            {
                return types;
            }

            if (_context.RuleSet.TryGetElementType(entity, out var elementType))
            {
                foreach (var mapping in elementType.Mappings)
                {
                    types.Add(mapping.Key);
                }
            }
            else
            {
                types.Add(entity.Type);
            }

            if (_context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(entity.Type, out var releaseCycleElementType))
            {
                if (releaseCycleElementType.HasElementContainerType)
                {
                    types.Add(releaseCycleElementType.ElementContainerType);
                }

                types.Add(releaseCycleElementType.VersionType);
            }

            return types;
        }
    }
}
