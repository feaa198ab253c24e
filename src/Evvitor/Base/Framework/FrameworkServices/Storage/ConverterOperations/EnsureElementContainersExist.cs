using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Converter operation to ensure that all elements have element containers.
    /// </summary>
    public class EnsureElementContainersExist : CustomOperationBase
    {
        /// <summary>
        /// The attributes to copy if new element containers are created.
        /// </summary>
        private readonly HashSet<string> _attributesToCopy;

        /// <summary>
        /// The context.
        /// </summary>
        private readonly IContext _context;

        /// <summary>
        /// If set to true element types which have element containers themselves will be included.
        /// </summary>
        private readonly bool _includeEntitiesWithVersionContainerType;

        /// <summary>Initializes a new instance of the <see cref="EnsureElementContainersExist"/> class.</summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        public EnsureElementContainersExist(IContext context, OperationSetting settings)
        {
            // With null settings no attribute list is passed and types that have a version
            // container type are excluded.
            _context = context;
            if (settings != null)
            {
                _attributesToCopy = settings.TryGetValue("AttributesToCopy", out var setting)
                                        ? setting.SplitValueToHashSet()
                                        : null;
                _includeEntitiesWithVersionContainerType = settings.TryGetValue("IncludeVersionContainers", out var setting2) && setting2.ValueToBool();
            }
        }

        /// <summary>
        /// The run conversion operation.
        /// </summary>
        /// <param name="storage">The instance of storage.</param>
        /// <param name="options">The converter options.</param>
        /// <returns>True if changes were made, false otherwise.</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return false;
            }

            // By default only release types without a version container type are used. The setting
            // includes all of them. The search runs on their version types.
            var entityTypes = releaseBehaviour.Types.Values
                                              .Where(t => _includeEntitiesWithVersionContainerType || t.VersionContainerType == null)
                                              .Select(t => t.VersionType)
                                              .ToArray();
            if (entityTypes.IsEmpty())
            {
                return false;
            }

            var versionEntities = storage.FindEntities<IItem, IDiagram>(
                null,
                entityTypes,
                null,
                null,
                null,
                null,
                null,
                null,
                PermissionType.None);
            foreach (var versionEntity in versionEntities)
            {
                releaseBehaviour.EnsureContainers(versionEntity, _attributesToCopy);
            }
            // Returns true whenever any version entity was found, even if EnsureContainers changed
            // nothing.
            return versionEntities.IsNotEmpty();
        }

        /// <summary>
        /// The run conversion operation on a specific entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="options">The converter options.</param>
        /// <returns>True if changes were made, false otherwise.</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
            // Entities that are not version entities are skipped.
            if (releaseBehaviour?.IsVersionEntity(entity) != true)
            {
                return false;
            }

            return releaseBehaviour.EnsureContainers(entity, _attributesToCopy);
        }
    }
}
