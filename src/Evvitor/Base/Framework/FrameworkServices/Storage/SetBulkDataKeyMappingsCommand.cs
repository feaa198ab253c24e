/*
 * Builds, from a method's type dictionaries, the key attribute mappings used for bulk data. The
 * constructor walks the diagram, file, item, lane, shape, user group and user types in that fixed
 * order. For each type, a static helper yields a mapping if that type has key attributes. The
 * mapping pairs the entity type key with the matching entity interface and lists its key attribute
 * type keys.
 */
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class SetBulkDataKeyMappingsCommand : ISetBulkDataKeyMappingsCommand
    {
        public SetBulkDataKeyMappingsCommand(IMethod method)
        {
            // The list is created before the null check, so with a null method KeyMappings is an
            // empty list rather than null.
            KeyMappings = new List<ISetBulkDataKeyMappingsCommand.KeyMapping>();

            if (method is null)
                return;

            // Only the dictionary values are used. Each loop tags its mappings with a different
            // entity interface, and the list keeps this loop order.
            foreach (var diagramType in method.DiagramTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<IDiagram>(diagramType.Value));

            foreach (var fileType in method.FileTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<IFile>(fileType.Value));

            foreach (var itemType in method.ItemTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<IItem>(itemType.Value));

            foreach (var laneType in method.LaneTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<ILane>(laneType.Value));

            foreach (var shapeType in method.ShapeTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<IShape>(shapeType.Value));

            foreach (var userGroupType in method.UserGroupTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<IUserGroup>(userGroupType.Value));

            foreach (var userType in method.UserTypes)
                KeyMappings.AddRange(GetKeyAttributeMappings<IUser>(userType.Value));
        }

        public System.Type CommandType => typeof(ISetBulkDataKeyMappingsCommand);

        public List<ISetBulkDataKeyMappingsCommand.KeyMapping> KeyMappings { get; }

        public IEnumerable<System.Type> SupportedCommandTypes { get; set; }

        /// <summary>
        /// Yields at most one mapping per entity type. For example, an entity type with five
        /// ordered attributes, two of them having the Key flag, gives one mapping that lists those
        /// two keys in attribute order. An entity type with no key attributes yields nothing.
        /// </summary>
        private static IEnumerable<ISetBulkDataKeyMappingsCommand.KeyMapping> GetKeyAttributeMappings<TEntity>(IEntityType entityType) where TEntity : IEntity
        {
            // The keys are collected into a list so their count can be checked and the same list
            // handed to the mapping.
            var keyAttributeTypes = entityType
                .OrderedAttributeTypes
                .Where(x => x.Kind.HasFlag(KindType.Key))
                .Select(x => x.Key)
                .ToList();

            if (keyAttributeTypes.Count > 0)
            {
                yield return new ISetBulkDataKeyMappingsCommand.KeyMapping
                {
                    EntityTypeString        = entityType.Key,
                    EntityType              = typeof(TEntity),
                    KeyAttributeTypeStrings = keyAttributeTypes
                };
            }
        }
    }

    #endregion ARGS IMPLEMENTATIONS
}
