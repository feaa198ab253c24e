/*
 * Removes element containers and keeps only their latest editor version. The storage-level Run
 * finds every item whose type string is listed in the "ElementContainerTypes" setting and hands
 * each one to the entity-level Run. For each version linked to a container through "CTX_CONTAINS",
 * CanBeDeleted decides whether it goes. Versions that go are collected together with their shapes,
 * the neighbouring shapes of those shapes, and their related items. The version that stays loses
 * its container key and version-number attributes and takes over the container's shapes and
 * relations. The container and the items it still contains are then deleted in one Delete call on
 * the context's storage.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class DeleteElementContainerAndAllVersionsButLast : CustomOperationBase
    {
        private readonly IContext _context;
        /// <summary>
        /// Stays null when settings is null or the "ElementContainerTypes" setting is absent;
        /// otherwise it holds the split set of type strings.
        /// </summary>
        private readonly HashSet<string> _elementContainerTypes;

        public DeleteElementContainerAndAllVersionsButLast(IContext context, OperationSetting settings)
        {
            _context = context;
            if (settings != null)
            {
                _elementContainerTypes = settings.TryGetValue("ElementContainerTypes", out var value) ? value.SplitValueToHashSet() : null;
            }
        }

        /// <summary>
        /// Hands the container's shapes and item relations over to the surviving version. Each
        /// shape is re-pointed to the version item. Each related item has the container replaced by
        /// the version on the matching side, so these links are not lost when the container is
        /// deleted.
        /// </summary>
        private static void MoveRelationsFromContainerToVersionItem(IItem elementContainer, IItem versionItem)
        {
            foreach (var shape in elementContainer.GetShapes())
            {
                shape.Item = versionItem;
            }

            foreach (var targetItem in elementContainer.GetTargetItems())
            {
                targetItem.RemoveSourceItem(elementContainer);
                targetItem.AddSourceItem(versionItem);
            }

            foreach (var sourceItem in elementContainer.GetSourceItems())
            {
                sourceItem.RemoveTargetItem(elementContainer);
                sourceItem.AddTargetItem(versionItem);
            }
        }

        /// <summary>
        /// Checks if a version of an element container can be deleted.
        /// </summary>
        /// <param name="elementContainer">The element container of the version.</param>
        /// <param name="version">The version to check.</param>
        /// <param name="user">The current user.</param>
        /// <returns>True if the version is not the latest editor version of the element container, else false.</returns>
        public bool CanBeDeleted(IEntity elementContainer, IEntity version, IUser user = null)
        {
            // Attribute key under which the container stores the origin key of its latest editor
            // version, using the LastInProcessOrReleased strategy. For example, if the container
            // stores "V3", then version "V1" can be deleted and "V3" cannot. If nothing is stored,
            // no version is deletable.
            var ak = StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Editor, LastVersionStrategy.LastInProcessOrReleased);
            string latestEditor = elementContainer.GetAttributeValue<string>(ak, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(latestEditor))
            {
                if (latestEditor != version.OriginKey)
                {
                    return true;
                }
            }
            return false;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The search uses PermissionType.None. The |= in the loop makes every found item get
            // processed, not just those up to the first change.
            var entities = storage.UseFindArgs().AppendEntityTypes(typeof(IItem).YieldThis()).WithTypeStrings(_elementContainerTypes).WithPermissionType(PermissionType.None).Execute();
            bool changed = false;
            foreach (var entity in entities)
            {
                changed |= Run(entity, options);
            }
            return changed;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // The entity-level Run returns true for every item, even one with no versions, so the
            // storage-level Run reports a change whenever at least one container was found.
            if (!(entity is IItem elementContainer)) return false;

            var versions = elementContainer.GetConnectedTargetItems(null, "CTX_CONTAINS");

            if (versions != null)
            {
                var toBeDeleted = this.PrepareEntitiesToDelete(elementContainer, versions);
                // Deletion goes through the context's storage rather than the storage passed to
                // the storage-level Run.
                _context.Storage.Delete(toBeDeleted);
            }
            return true;
        }

        private HashSet<IEntity> PrepareEntitiesToDelete(IItem elementContainer, IEnumerable<IEntity> versions)
        {
            var toBeDeleted = new HashSet<IEntity>();

            foreach (var version in versions)
            {
                var versionItem = version.GetItemOfEntity();
                var canBeDeleted = this.CanBeDeleted(elementContainer, version, _context.Storage.GetSystemUser());

                if (canBeDeleted)
                {
                    foreach (var shape in versionItem.GetShapes())
                    {
                        // Source and target shapes connected to a deleted version's shapes are
                        // collected too. The HashSet makes a shape reached from two sides count
                        // once.
                        toBeDeleted.Add(shape);
                        toBeDeleted.UnionWith(shape.GetSourceShapes());
                        toBeDeleted.UnionWith(shape.GetTargetShapes());
                    }

                    toBeDeleted.UnionWith(versionItem.GetSourceItems());
                    toBeDeleted.UnionWith(versionItem.GetTargetItems());
                    toBeDeleted.Add(version);
                }
                else
                {
                    // Clearing these attributes detaches the kept version from the container's
                    // release cycle before the container is removed.
                    version.SetAttributeValue("application/x-attribute.release-cycle.element-container-originkey", null);
                    version.SetAttributeValue("AT_MAJOR_VERSION", null);
                    version.SetAttributeValue("AT_MINOR_VERSION", null);
                    
                    if (elementContainer != null)
                    {
                        // Must happen before the container is deleted below; otherwise the
                        // container's shapes and relations would be lost with it.
                        MoveRelationsFromContainerToVersionItem(elementContainer, versionItem);
                    }
                }
            }

            if (elementContainer != null)
            {
                // Items still contained at this point are deleted along with the container.
                foreach (var containedElements in elementContainer.GetTargetItems("CTX_CONTAINS"))
                {
                    toBeDeleted.Add(containedElements);
                }
                toBeDeleted.Add(elementContainer);
            }

            return toBeDeleted;
        }
    }
}
