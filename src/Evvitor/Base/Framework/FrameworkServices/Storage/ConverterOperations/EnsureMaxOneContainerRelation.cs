/*
 * Removes duplicate container parent relations from storage, driven by the types configured in the
 * context's release behaviour. It runs two passes through the base class's
 * RemoveDoubleParentRelations: first for element-container-to-version relations, then for
 * version-container-to-version relations. The result reports whether either pass removed anything.
 * Without a release behaviour it does nothing.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class EnsureMaxOneContainerRelation : EnsureMaxOneParentRelationBase
    {
        /// <summary>
        /// With a null context, Run returns false at its first check.
        /// </summary>
        public EnsureMaxOneContainerRelation() : this(null, new OperationSetting())
        {
        }

        public EnsureMaxOneContainerRelation(IContext context, OperationSetting settings) : base(context, settings)
        {
        }

        protected override bool Run(IStorage storage, Func<IEnumerable<string>, IEnumerable<IEntity>> context)
        {
            // The null-conditional chain covers a missing context, behaviours or release behaviour
            // alike.
            if (Context?.Behaviours?.ReleaseBehaviour == null)
            {
                return false;
            }

            // Deferred LINQ query, built per type that has an element container and enumerated
            // only when the base method reads it.
            var obsoleteRelations = Context.Behaviours.ReleaseBehaviour
                .Types
                .Values
                .Where(t =>
                    t.HasElementContainerType)
                .Select(t => new ParentRelation
                {
                    ParentType = t.ElementContainerType,
                    ChildType = t.VersionType,
                    MappingType = MethodHelper.FindEntityType(Context.Method, t.VersionType) is IItemType
                        ? RelationMappingType.Item
                        : RelationMappingType.Item,
                    IsReverse = false,
                    MappingEntityType = Context.Behaviours.ReleaseBehaviour.ContainerRelationType
                });

            var removed = RemoveDoubleParentRelations(storage, context, obsoleteRelations);

            // Same shape as the first query, but it selects types with a version container and
            // uses that container as the parent.
            var relations = Context.Behaviours.ReleaseBehaviour
                .Types
                .Values
                .Where(t =>
                    t.HasVersionContainerType)
                .Select(t => new ParentRelation
                {
                    ParentType = t.VersionContainerType,
                    ChildType = t.VersionType,
                    MappingType = MethodHelper.FindEntityType(Context.Method, t.VersionType) is IItemType
                        ? RelationMappingType.Item
                        : RelationMappingType.Item,
                    IsReverse = false,
                    MappingEntityType = Context.Behaviours.ReleaseBehaviour.ContainerRelationType
                });

            // The non-short-circuit | makes the second pass run even when the first already
            // removed relations.
            return removed | RemoveDoubleParentRelations(storage, context, relations);
        }
    }
}
