/*
 * Prepares, from a context's method, the relating attribute types, the CLR entity types that use
 * them, and the entity type keys that use them. A second constructor takes all three values ready
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class SetRelationAttributeTypesCommand : ISetRelationAttributeTypesCommand
    {
        public SetRelationAttributeTypesCommand(IContext context)
        {
            var relationAttributeTypes = MethodHelper.GetAllRelatingAttributeTypes(context.Method);
            // For each relating attribute type that is found in EntityTypesByAttributeType, this
            // collects the storable type names of its entity types. It drops repeated names before
            // mapping each one to a Type. Attribute types that are missing from the map contribute
            // nothing.
            var entityTypes = relationAttributeTypes.SelectMany(a => context.Method.EntityTypesByAttributeType.TryGetValue(a.Key, out var entityTypes)
                    ? entityTypes.Select(t => t.StorableTypeName)
                    : Enumerable.Empty<string>())
                .Distinct()
                .Select(x => MethodHelper.GetEntityTypeFromName(x))
                .ToHashSet();

            // This uses the same lookup, but collects entity type keys, unconverted, into a set of
            // distinct strings.
            var typeStrings = relationAttributeTypes
                .SelectMany(a => context.Method.EntityTypesByAttributeType.TryGetValue(a.Key, out var entityTypes)
                    ? entityTypes.Select(t => t.Key)
                    : Enumerable.Empty<string>())
                .ToHashSet();

            RelationAttributeTypes = relationAttributeTypes;
            EntityTypes = entityTypes;
            TypeStrings = typeStrings;
        }

        /// <summary>
        /// Stores the three given values as they are, with no derivation and no null checks.
        /// </summary>
        public SetRelationAttributeTypesCommand(Dictionary<string, bool> relationAttributeTypes, HashSet<Type> entityTypes, HashSet<string> typeStrings)
        {
            RelationAttributeTypes= relationAttributeTypes ?? null;
            EntityTypes = entityTypes;
            TypeStrings = typeStrings;
        }

        public Type CommandType => typeof(ISetRelationAttributeTypesCommand);

        public HashSet<Type> EntityTypes { get; }

        public Dictionary<string, bool> RelationAttributeTypes { get; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }

        public HashSet<string> TypeStrings { get; }
    }
}
