/*
 * Fills the release-cycle version attributes on container items through the context's release
 * behaviour. Containers are either those of the configured types or, when none are configured, all
 * element and version containers. A container that already carries any of the three version
 * attributes is skipped unless Force is set. For each remaining container, the behaviour's
 * UpdateLatestVersionAttributes runs first. SetAttributesFallbackIfNecessary then fills any
 * attribute still blank from the last subjacent version, when all of those versions are expired.
 * Any exception is logged together with the container and its linked diagrams and then rethrown.
 * The first failing container therefore ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services.ContextService;
using System.Diagnostics;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetVersionAttributesOnContainers : CustomOperationBase
    {
        /// <summary>
        /// Both messages take the debugging name, the type and the origin key as their three
        /// placeholders; the container line and the linked diagram lines are logged as a small
        /// indented tree.
        /// </summary>
        private const string MESSAGE__CONTAINER = "Container '{0}' of type '{1}'  with OriginKey '{2}' to set "
                                                    + "version attribute for.";
        private const string MESSAGE__LINKED_DIAGRAM = "Linked diagram '{0}' of type '{1}' with OriginKey '{2}'.";

        private readonly HashSet<string> _containerTypes;
        private readonly IContext _context;
        private readonly bool _force;

        public SetVersionAttributesOnContainers(IContext context, OperationSetting settings)
        {
            _context = context;

            if (settings != null)
            {
                if (settings.TryGetValue("ContainerTypes", out KeyValueSetting value))
                {
                    _containerTypes = value.SplitValueToHashSet();
                }
                else
                {
                    _containerTypes = new HashSet<string>();
                }

                // Force is on only when the setting exists and its value converts to true; with
                // Force, containers are processed even if version attributes are already present.
                _force = settings.TryGetValue("Force", out value) && value.ValueToBool();
            }
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Without a release behaviour there is no way to compute version attributes, so
            // nothing is done and false is returned.
            ReleaseCycleBehaviourBase releaseBehaviour = _context.Behaviours.ReleaseBehaviour;

            if (releaseBehaviour == null)
            {
                return false;
            }

            IEnumerable<IItem> containers = GetContainers(storage);

            if (containers.IsEmpty())
            {
                return false;
            }

            int updateCount = 0;

            foreach (IItem container in containers)
            {
                // Already-populated containers are skipped and do not count as updated.
                if (SkipIfAttributeIsSet(container))
                {
                    continue;
                }

                try
                {
                    releaseBehaviour.UpdateLatestVersionAttributes(container);
                    // The fallback must run after the regular update because it only fills
                    // attributes the update left blank.
                    SetAttributesFallbackIfNecessary(releaseBehaviour, container);

                    updateCount++;
                }
                catch (Exception ex)
                {
                    options?.EventLog?.LogException(ex);
                    options?.EventLog?.LogInformation("   * " + string.Format(
                                                                    MESSAGE__CONTAINER,
                                                                    container.GetDebuggingName(),
                                                                    container.Type,
                                                                    container.OriginKey));

                    foreach (IDiagram linkedDiagram in container.GetLinkedDiagrams())
                    {
                        options?.EventLog?.LogInformation("   - " + string.Format(
                                                                        MESSAGE__LINKED_DIAGRAM,
                                                                        linkedDiagram.GetDebuggingName(),
                                                                        linkedDiagram.Type,
                                                                        linkedDiagram.OriginKey));
                    }

                    // The rethrow stops the loop, so containers after the failing one are not
                    // processed.
                    throw;
                }
            }

            // True only when at least one container was actually updated.
            return updateCount > 0;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
            {
                return false;
            }

            ReleaseCycleBehaviourBase releaseBehaviour = _context.Behaviours.ReleaseBehaviour;

            if (releaseBehaviour == null)
            {
                return false;
            }

            // Both the element container and the version container of the entity are resolved.
            IItem container = releaseBehaviour.GetElementContainer(entity);
            IItem versionContainer = releaseBehaviour.GetVersionContainer(entity);

            // The entity is skipped only when the element container is already populated and the
            // version container is either missing or also populated; in every other case the
            // update below runs on the element container.
            if (SkipIfAttributeIsSet(container))
            {
                if ((versionContainer == null) || SkipIfAttributeIsSet(versionContainer))
                {
                    return false;
                }
            }

            try
            {
                releaseBehaviour.UpdateLatestVersionAttributes(container);
                SetAttributesFallbackIfNecessary(releaseBehaviour, container);

                return true;
            }
            catch (Exception ex)
            {
                options?.EventLog?.LogException(ex);
                options?.EventLog?.LogInformation("   * " + string.Format(
                                                                MESSAGE__CONTAINER,
                                                                container.GetDebuggingName(),
                                                                container.Type,
                                                                container.OriginKey));

                foreach (IDiagram linkedDiagram in container.GetLinkedDiagrams())
                {
                    options?.EventLog?.LogInformation("   - " + string.Format(
                                                                    MESSAGE__LINKED_DIAGRAM,
                                                                    linkedDiagram.GetDebuggingName(),
                                                                    linkedDiagram.Type,
                                                                    linkedDiagram.OriginKey));
                }

                throw;
            }
        }

        private static void SetAttributesFallbackIfNecessary(
                                ReleaseCycleBehaviourBase releaseBehaviour,
                                IItem container)
        {
            const string ATTRIBUTE_TYPE_VERSION_RELEASED
                                = "application/x-attribute.release-cycle.version-originkey-released";
            const string ATTRIBUTE_TYPE_VERSION_RELEASED_OR_IN_PROCESS
                                = "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process";
            const string ATTRIBUTE_TYPE_VERSION_IN_PROCESS_OR_RELEASED
                                = "application/x-attribute.release-cycle.version-originkey-last-in-process-or-released";

            // The fallback is considered when any one of the three attributes is null, empty or
            // whitespace, which is a stricter notion of missing than the null check in
            // SkipIfAttributeIsSet.
            if (string.IsNullOrWhiteSpace(container.GetAttributeValue<string>(ATTRIBUTE_TYPE_VERSION_RELEASED))
                || string.IsNullOrWhiteSpace(
                            container.GetAttributeValue<string>(ATTRIBUTE_TYPE_VERSION_RELEASED_OR_IN_PROCESS))
                || string.IsNullOrWhiteSpace(container.GetAttributeValue<string>(
                                                                                ATTRIBUTE_TYPE_VERSION_IN_PROCESS_OR_RELEASED)))
            {
                IEnumerable<IEntity> subjacentVersionEntities = releaseBehaviour.GetSubjacentVersionEntities(container);

                // The fallback applies only when there is at least one subjacent version and every
                // one of them is expired; a single non-expired version leaves the attributes as
                // the regular update set them.
                if (subjacentVersionEntities.IsNotEmpty()
                            && subjacentVersionEntities.All(releaseBehaviour.IsInStateExpired))
                {
                    // Example: with expired versions v1 then v2 in the returned order, all three
                    // attributes are set to v2's origin key, overwriting any of them that were
                    // already filled.
                    string originKey = subjacentVersionEntities.Last().OriginKey;

                    container.SetAttributeValue(ATTRIBUTE_TYPE_VERSION_RELEASED, originKey);
                    container.SetAttributeValue(ATTRIBUTE_TYPE_VERSION_RELEASED_OR_IN_PROCESS, originKey);
                    container.SetAttributeValue(ATTRIBUTE_TYPE_VERSION_IN_PROCESS_OR_RELEASED, originKey);
                }
            }
        }

        private IEnumerable<IItem> GetContainers(IStorage storage)
        {
            // A non-empty ContainerTypes setting takes precedence, and the storage result is
            // filtered again so only items of exactly those types are returned.
            if (!_containerTypes.IsEmpty())
            {
                return storage.FindEntities<IItem>(null, _containerTypes)
                                .Where(e => e.Type.In(_containerTypes));
            }

            // Without configured types, every item of kind ElementContainer or VersionContainer is
            // treated as a container.
            return storage.FindEntities<IItem>(
                                            new[]
                                                    {
                                                        ItemKind.ElementContainer,
                                                        ItemKind.VersionContainer
                                                    });
        }

        private bool SkipIfAttributeIsSet(IItem container)
        {
            if (_force)
            {
                return false;
            }

            // A container counts as already done as soon as any one of the three attributes is
            // non-null; an empty string counts as set here.
            string versionKey = container.GetAttributeValue<string>(
                                                                "application/x-attribute.release-cycle.version-originkey-last-in-process-or-released");

            if (versionKey != null)
            {
                return true;
            }

            versionKey = container.GetAttributeValue<string>(
                                                        "application/x-attribute.release-cycle.version-originkey-released");

            if (versionKey != null)
            {
                return true;
            }

            versionKey = container.GetAttributeValue<string>(
                                                "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process");

            if (versionKey != null)
            {
                return true;
            }

            return false;
        }
    }
}
