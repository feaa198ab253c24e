using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// To add missing entities in hierarchy as orphaned
    /// </summary>
    public class AddMissingEntitiesAsOrphanedInHierarchy : StorageConverter.CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly string _hierarchyName;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddMissingEntitiesAsOrphanedInHierarchy"/> class.
        /// </summary>
        /// <param name="context">Update functionality to rebuild the hierarchy up to the last root element, even if versioned elements.
        /// Context is needed to have access to release behaviour.</param>
        /// <param name="settings">Settings of the converter</param>
        public AddMissingEntitiesAsOrphanedInHierarchy(IContext context, StorageConverter.OperationSetting settings)
        {
            // The context is required because the release behaviour decides how version types are
            // mapped.
            _context = context ?? throw new ArgumentNullException(nameof(context));

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // HierarchyName has no default; a missing setting fails at construction rather than at
            // run time.
            if (!settings.TryGetValue("HierarchyName", out KeyValueSetting hierarchyNameSetting))
            {
                throw new ArgumentException("Missing setting 'HierarchyName'.", nameof(settings));
            }

            _hierarchyName = hierarchyNameSetting.Value;
        }

        /// <summary>
        /// Version entity types are stored as their element container type, falling back to the
        /// type itself when there is no container type; the set removes duplicates.
        /// </summary>
        private static void AddHierarchyType(ReleaseCycleBehaviourBase releaseBehaviour, HashSet<string> hierarchyTypes, string type)
        {
            // If type is a version element, replace it with its element container type.
            if (releaseBehaviour.IsVersionEntity(type, false))
            {
                hierarchyTypes.Add(releaseBehaviour.GetReleaseCycleElementType(type).ElementContainerType ?? type);
            }
            else
            {
                hierarchyTypes.Add(type);
            }
        }

        public override bool Run(IStorage storage, StorageConverter.ConverterOptions options)
        {
            var hierarchyChanged = false;

            var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;

            // Find the hierarchy type by its name
            var facetType = _context.RuleSet.FacetTypes.FirstOrDefault(x => x.Key == _hierarchyName).Value;

            // If hierarchy contains VersionEntityTypes, replace them with their element container type.
            var typesInHierarchy = new HashSet<string>();

            if (facetType.IsHierarchical)
            {
                foreach (HierarchicalElementRelationType rel in facetType.OrderedHierarchicalElementRelationTypes)
                {
                    AddHierarchyType(releaseBehaviour, typesInHierarchy, rel.ParentPrimaryType);
                    AddHierarchyType(releaseBehaviour, typesInHierarchy, rel.ChildPrimaryType);
                }
            }

            // Check whether provider supports AddMissingHierarchyOrphanedCommand command
            var findProviderQuery = new EntityQuerySupport();

            // Providers that do not support the command are skipped, and the step reports no
            // change.
            if (storage.Execute(findProviderQuery) && findProviderQuery.SupportedCommandTypes.Contains(typeof(IAddMissingHierarchyOrphanedCommand)))
            {
                hierarchyChanged = storage.Execute(new AddMissingHierarchyOrphanedCommand(_hierarchyName, typesInHierarchy));
            }

            return hierarchyChanged;
        }
    }
}
