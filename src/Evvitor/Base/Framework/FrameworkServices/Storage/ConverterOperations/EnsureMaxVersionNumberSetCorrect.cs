/*
 * Raises the max major and minor version attributes on element or version containers so they are
 * at least the highest version among the container's subjacent version entities, grouped by
 * variant. Both Run overloads lead into EnsureMaxVersionNumberSetCorrectForEntity: the entity
 * overload for the element container of one entity, the storage overload for every element
 * container item. That method first collects the maximum version and the version container for
 * each variant, then compares the stored attributes and writes higher values. A failure in either
 * phase is logged to the event log and report log and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// This converter operation checks and sets the max version number, e.g. after it changed. In contrast to the function faced for that
    /// operation this cares for catching technical exceptions during the operation and to report them via ReportLog and Eventlog.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.CustomOperationBase" />
    public class EnsureMaxVersionNumberSetCorrect : CustomOperationBase
    {
        /// <summary>
        /// Group name used for every report log entry written by this operation.
        /// </summary>
        public const string GROUP__ENSURE_MAX_VERSION_NUMBER_SET_CORRECT = "Ensure max version number is set correct";

        /// <summary>
        /// The master variant
        /// </summary>
        private const string MASTERVARIANT = "Master";

        /// <summary>
        /// Message constant: Failed to determine subjacent version entities to ensure max version number is set correct.
        /// </summary>
        private const string MESSAGE__FAILED_TO_DERTERMINE_SUBJACENT_ENTITIES =
            "Failed to determine subjacent version entities to set max version number on container with OriginKey '{0}' and OriginApp '{1}'.";

        /// <summary>
        /// Message constant: Failed to set correct max version number on container.
        /// </summary>
        private const string MESSAGE__FAILED_TO_SET_MAX_VERSION_NUMBER =
            "Failed to set correct max version number on container with OriginKey '{0}' and OriginApp '{1}'.";

        /// <summary>
        /// The release cycle bahaviour.
        /// </summary>
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        /// <summary>Initializes a new instance of the <see cref="EnsureMaxVersionNumberSetCorrect"/> class.</summary>
        /// <param name="context">The context.</param>
        /// <param name="setting">The setting</param>
        public EnsureMaxVersionNumberSetCorrect(IContext context, OperationSetting setting)
        {
            // The release behaviour is captured once here and used by all later calls; the setting
            // parameter is not read.
            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
        }

        /// <summary>
        /// The run conversion operation.
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <param name="options">The converter options.</param>
        /// <returns>True if changes were made, false otherwise.</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // The entity overload resolves the entity's element container and runs the same check
            // on it.
            var container = _releaseBehaviour.GetElementContainer(entity);
            return EnsureMaxVersionNumberSetCorrectForEntity(container, options);
        }

        /// <summary>
        /// The run conversion operation.
        /// </summary>
        /// <param name="context">The instance of storage.</param>
        /// <param name="options">The converter options.</param>
        /// <returns>True if changes were made, false otherwise.</returns>
        public override bool Run(IStorage context, ConverterOptions options)
        {
            var result = false;
            // Finds all items of kind ElementContainer with LastVersionStrategy.DetectFromRole and
            // no permission filter.
            var containerEntities = context.FindEntities(
                new[] { typeof(IItem) },
                new[] { ItemKind.ElementContainer },
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                LastVersionStrategy.DetectFromRole,
                PermissionType.None);
            foreach (var containerEntity in containerEntities)
            {
                // The |= keeps processing every container after one has changed and returns true
                // if any container changed.
                result |= EnsureMaxVersionNumberSetCorrectForEntity(containerEntity, options);
            }
            return result;
        }

        private bool EnsureMaxVersionNumberSetCorrectForEntity(IEntity container, ConverterOptions options)
        {
            var result = false;
            var maxVersions = new Dictionary<string, Version>();
            var versionContainers = new Dictionary<string, IEntity>();
            // Containers whose type is not a release cycle element type are skipped and return
            // false.
            if (!_releaseBehaviour.TryGetReleaseCycleElementType(container.Type, out var elementType))
            {
                return false;
            }

            try
            {
                foreach (var subjacent in _releaseBehaviour.GetSubjacentVersionEntities(container))
                {
                    if (!_releaseBehaviour.TryGetVersion(subjacent, out var version))
                    {
                        // A version entity without a readable version counts as the element type's
                        // initial version, for example 1.0 when the initial major is 1 and the
                        // initial minor is 0.
                        version = new Version(elementType.InitialMajorVersion, elementType.InitialMinorVersion);
                    }
                    const string attributeTypeVariantSource = "application/x-attribute.variant-source";
                    // Entities without the variant-source attribute are grouped under the master
                    // variant.
                    var variant = subjacent.GetAttributeValue<string>(attributeTypeVariantSource) ?? MASTERVARIANT;
                    // The first subjacent entity of each variant decides which version container
                    // is used for that variant.
                    if (!versionContainers.ContainsKey(variant))
                    {
                        versionContainers.Add(variant, _releaseBehaviour.GetVersionContainer(subjacent));
                    }

                    // Keeps the highest version per variant: versions 1.2, 2.0 and 1.5 under the
                    // master variant leave 2.0.
                    if (!maxVersions.ContainsKey(variant))
                    {
                        maxVersions.Add(variant, version);
                    }
                    else if (version.CompareTo(maxVersions[variant]) > 0)
                    {
                        maxVersions[variant] = version;
                    }
                }
            }
            catch
            {
                // Both logs receive the container's origin key and app, and the rethrow leaves the
                // exception to the caller, so no attribute of this container is written.
                options?.EventLog.LogEvent(this, TraceEventType.Error, 0, MESSAGE__FAILED_TO_DERTERMINE_SUBJACENT_ENTITIES, container.OriginKey, container.OriginApp);
                options?.ReportLog?.Log(
                    ReportLogType.Error,
                    GROUP__ENSURE_MAX_VERSION_NUMBER_SET_CORRECT,
                    string.Format(MESSAGE__FAILED_TO_DERTERMINE_SUBJACENT_ENTITIES, container.OriginKey, container.OriginApp),
                    new ReportLogMessageProperty("Classification", "Determine subjacent version entities"),
                    new ReportLogMessageProperty("OriginKey", container.OriginKey),
                    new ReportLogMessageProperty("EntityType", container.Type));
                throw;
            }
            foreach (var maxItem in maxVersions)
            {
                var variant = maxItem.Key;
                try
                {
                    // Without variant support the maxima are written on the element container
                    // itself; with variants, on the version container collected for that variant.
                    var versionContainer = elementType.SupportsVariants ? versionContainers[variant] : container;
                    const string attributeTypeMaxMajor = "application/x-attribute.release-cycle.max-major-version";
                    var maxMajor = versionContainer.GetAttributeValue<int>(attributeTypeMaxMajor);
                    const string attributeTypeMaxMinor = "application/x-attribute.release-cycle.max-minor-version";
                    var maxMinor = versionContainer.GetAttributeValue<int>(attributeTypeMaxMinor);
                    var version = new Version(maxMajor, maxMinor);
                    // Version.CompareTo orders by major, then minor, and the value is only ever
                    // raised: stored 2.1 against found 2.3 writes 2.3, while stored 3.0 against
                    // found 2.3 is left unchanged.
                    if (version.CompareTo(maxItem.Value) < 0)
                    {
                        version = maxItem.Value;
                        // Both parts are written with the invariant culture.
                        versionContainer.SetAttributeValue(attributeTypeMaxMajor, CultureInfo.InvariantCulture, version.Major);
                        versionContainer.SetAttributeValue(attributeTypeMaxMinor, CultureInfo.InvariantCulture, version.Minor);
                        result = true;
                    }
                }
                catch
                {
                    // The details report whether the variant's version container exists; the
                    // rethrow stops processing of the remaining variants.
                    options?.EventLog.LogEvent(this, TraceEventType.Error, 0, MESSAGE__FAILED_TO_SET_MAX_VERSION_NUMBER, container.OriginKey, container.OriginApp);
                    options?.ReportLog?.Log(
                        ReportLogType.Error,
                        GROUP__ENSURE_MAX_VERSION_NUMBER_SET_CORRECT,
                        string.Format(MESSAGE__FAILED_TO_SET_MAX_VERSION_NUMBER, container.OriginKey, container.OriginApp),
                        new ReportLogMessageProperty("Classification", "Set correct max version number"),
                        new ReportLogMessageProperty("Details", $"Version container entity for variant '{variant}': " + (versionContainers[variant] != null ? "exists" : "missing")),                         new ReportLogMessageProperty("OriginKey", versionContainers[variant]?.OriginKey),                        new ReportLogMessageProperty("OriginApp", versionContainers[variant]?.OriginApp),                        new ReportLogMessageProperty("EntityType", versionContainers[variant]?.Type));                    throw;
                }
            }
            // True only if at least one variant's stored maximum was raised.
            return result;
        }
    }
}
