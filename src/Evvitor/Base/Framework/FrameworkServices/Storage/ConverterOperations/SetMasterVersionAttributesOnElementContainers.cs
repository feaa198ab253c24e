/*
 * Copies three release-cycle version-origin-key attributes from each element container's version
 * container onto the element container itself. The storage overload of Run finds element
 * containers of the configured types and calls Perform on each. The entity overload resolves the
 * one element container that owns an entity and calls Perform on it. Both rely on the context's
 * release behaviour to resolve containers: the storage overload throws if it is missing, while the
 * entity overload returns false. Both overloads report whether at least one container was updated.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetMasterVersionAttributesOnElementContainers : CustomOperationBase
    {
        /// <summary>
        /// Attribute keys read from the version container and written under the same key to the
        /// element container, so the element container mirrors its version container's values.
        /// </summary>
        private const string AttributeVersionOriginKeyReleased = "application/x-attribute.release-cycle.version-originkey-released";
        private const string AttributeVersionOriginKeyReleasedOrLastInProcess = "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process";
        private const string AttributeVersionOriginKeyLastInProcessOrReleased = "application/x-attribute.release-cycle.version-originkey-last-in-process-or-released";

        private readonly IContext _context;
        /// <summary>
        /// Type filter for the storage-wide search, parsed from the ElementContainerTypes setting;
        /// a missing key yields an empty set.
        /// </summary>
        private readonly HashSet<string> _elementContainerTypes;

        public SetMasterVersionAttributesOnElementContainers(IContext context, OperationSetting settings)
        {
            _context = context;
            if (settings != null)
            {
                _elementContainerTypes = settings.TryGetValue("ElementContainerTypes", out var setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
            }
        }

        /// <summary>
        /// Returns false both when no element container is found and when none of the found
        /// containers has a version container.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var releaseCycleBehaviour = _context?.Behaviours?.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                throw new System.InvalidOperationException("No release behavior given.");
            }
            // Only items of kind ElementContainer are searched, narrowed by the configured type
            // keys, with PermissionType.None as the permission argument.
            var elementContainers = storage.FindEntities<IItem>(StorageUtility.YieldThis<ItemKind>(ItemKind.ElementContainer), _elementContainerTypes, null, null, null, null, PermissionType.None);
            if (elementContainers.IsEmpty())
            {
                return false;
            }
            // Counts successful updates; for example, three containers of which one has no version
            // container give a count of 2 and a true result.
            var retVal = 0;
            foreach (var elementContainer in elementContainers)
            {
                if (Perform(elementContainer))
                {
                    retVal++;
                }
            }
            return retVal > 0;
        }

        /// <summary>
        /// A null entity, a missing release behaviour or an entity without an element container all
        /// return false instead of throwing.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
            {
                return false;
            }
            var releaseCycleBehaviour = _context?.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                return false;
            }
            var elementContainer = releaseCycleBehaviour.GetElementContainer(entity);
            return elementContainer != null && Perform(elementContainer);
        }

        /// <summary>
        /// Expects _context and its release behaviour to be present, which both Run overloads check
        /// before calling. Returns false without writing anything when the container has no version
        /// container.
        /// </summary>
        private bool Perform(IItem elementContainer)
        {
            var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;
            var versionContainer = releaseCycleBehaviour.GetVersionContainer(elementContainer);
            if (versionContainer == null)
            {
                return false;
            }
            // Each attribute is read from the version container with the invariant culture and
            // written to the element container; the three copies are independent of each other.
            StorageUtility.SetAttributeValue(elementContainer, AttributeVersionOriginKeyReleased, StorageUtility.GetAttributeValue(versionContainer, AttributeVersionOriginKeyReleased, CultureInfo.InvariantCulture));
            StorageUtility.SetAttributeValue(elementContainer, AttributeVersionOriginKeyReleasedOrLastInProcess, StorageUtility.GetAttributeValue(versionContainer, AttributeVersionOriginKeyReleasedOrLastInProcess, CultureInfo.InvariantCulture));
            StorageUtility.SetAttributeValue(elementContainer, AttributeVersionOriginKeyLastInProcessOrReleased, StorageUtility.GetAttributeValue(versionContainer, AttributeVersionOriginKeyLastInProcessOrReleased, CultureInfo.InvariantCulture));
            return true;
        }
    }
}
