/*
 * Checks one entity's release structure and logs every gap it finds. Run looks up the entity's
 * element container through the release behaviour taken from the context, and stops at once if
 * there is none. It then checks the entity's own version containers and the subjacent version
 * entities of the element container. Each failed check goes through a static helper, which writes
 * to the event log and the report log. The helper clears the shared result flag, and checking goes
 * on, so one call reports every problem. The constructor settings decide whether version numbers
 * are checked too.
 */
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class CheckContainerExistence : CustomEntityOperationBase
    {
        #region Constants

        /// <summary>
        /// Group caption shared by every log entry. The event log gets it prefixed to the message
        /// template. The report log gets it as a separate group argument.
        /// </summary>
        private const string GROUP__CHECK_CONTAINER_EXISTENCE = "Check the existence of element container and version container for diagrams";
        private const string MESSAGE__NO_ELEMENT_CONTAINER = "Failed to determine element container for entity '{0}' of type  '{1}' with origin key {2} and origin app '{3}'.";
        private const string MESSAGE__NO_VERSION_CONTAINERS = "Failed to determine version containers (typically - but not always - items) for element container '{0}' of type  '{1}' with origin key {2} and origin app '{3}'.";
        private const string MESSAGE__NO_VERSION_CONTAINERS_FOR_VERSION_ENTITY_WITHOUT = "Failed to determine version containers (typically - but not always - item) for subjacent version entity (typically - but not always - a diagram) '{0}' of type  '{1}' with origin key {2} and origin app '{3}' on container item '{4}' of type  '{5}' with origin key {6} and origin app '{7}'.";
        private const string MESSAGE__NO_VERSION_NUMBER_FOR_SUBJACENT_VERSION_ENTITY = "Failed to determine version number from subjacent version entity (typically - but not always - a diagram) '{0}' of type  '{1}' with origin key {2} and origin app '{3}' on element container '{4}' of type  '{5}' with origin key {6} and origin app '{7}'.";
        private const string MESSAGE__SUBJACENT_VERSION_ENTITY_WITHOUT_ELEMENT_CONTAINER = "Failed to determine element container for subjacent version diagram '{0}' of type  '{1}' with origin key {2} and origin app '{3}' on container item '{4}' of type  '{5}' with origin key {6} and origin app '{7}'.";
        private const string MESSAGE__NO_SUBJACENT_VERSION_ENTITIES = "Failed to determine subjacent version entities (typically - but not always - diagrams) for element container '{0}' of type  '{1}' with origin key {2} and origin app '{3}'.";
        private const string MESSAGE__VERSION_ITEM_WITHOUT_DIAGRAM = "Failed to determine non-AD/non-ReleaseCycle diagram for version containers (typically - but not always - items) '{0}' of type  '{1}' with origin key {2} and origin app '{3}' on start-point entity '{4}' of type  '{5}' with origin key {6} and origin app '{7}'.";
        private const string MASTERVARIANT = "Master";

        #endregion


        #region Member variables

        /// <summary>
        /// Taken from the context once at construction. Every lookup in Run goes through this
        /// object: element container, version containers, subjacent entities, kind tests and
        /// version parsing.
        /// </summary>
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly AmlOperationSetting _settings;
        /// <summary>
        /// Starts as true, so with null settings version numbers are checked. Any non-null settings
        /// overwrite it in the constructor.
        /// </summary>
        private readonly bool _checkVersionNumbers = true;

        #endregion

        #region Constructor

        /// <summary>
        /// context must be non-null because its Behaviours property is read directly. settings may
        /// be null.
        /// </summary>
        public CheckContainerExistence(IContext context, AmlOperationSetting settings) : base()
        {
            _settings = settings;
            if (_settings != null)
            {
                // A non-null settings object lacking the key falls back to the passed default. So
                // version numbers are checked only when "CheckVersionNumbers" is explicitly true,
                // while null settings keep the field's initial true.
                _checkVersionNumbers = _settings.GetValueBool("CheckVersionNumbers", false);
            }
            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
        }

        #endregion

        #region Methods

        #region static

        /// <summary>
        /// Reports that Run found no element container for the start entity. All helpers use
        /// null-conditional access on options and its logs, so a null options or a missing log
        /// silently skips that sink. The entity itself is dereferenced and must be non-null.
        /// </summary>
        private static void LogAndReportMissingElementContainer(IEntity entity, ConverterOptions options)
        {
            // The event log entry is an error with id 0. The report log entry below carries the
            // same text plus structured properties. Its "Classification" value is what separates
            // the failure kinds in the report.
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__NO_ELEMENT_CONTAINER, entity.TryGetDebuggingName(true), entity.Type, entity.OriginKey, entity.OriginApp);
            // "Kind" is filled only for entities that are items; other entities get the literal
            // "[missing]".
            options?.ReportLog?.Log(ReportLogType.Error, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__NO_ELEMENT_CONTAINER, entity.TryGetDebuggingName(true), entity.Type, entity.OriginKey, entity.OriginApp), new ReportLogMessageProperty("Classification", "ContainerExistence"), new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", entity.Type), new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", entity.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", entity.OriginKey), new ReportLogMessageProperty("OriginApp", entity.OriginApp));
        }

        /// <summary>
        /// Reports an element container whose subjacent version entity list came back empty. It is
        /// an error in both sinks, classified "SubjacentVersionDiagramsExistence". Type and origin
        /// fields are read through the IEntity view of the container.
        /// </summary>
        private static void LogAndReportMissingSubjecentVersionEntities(ConverterOptions options, IItem container)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__NO_SUBJACENT_VERSION_ENTITIES, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp);
            options?.ReportLog?.Log(ReportLogType.Error, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__NO_SUBJACENT_VERSION_ENTITIES, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp), new ReportLogMessageProperty("Classification", "SubjacentVersionDiagramsExistence"), new ReportLogMessageProperty("RunTimeType", (container as IEntity).GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", (container as IEntity).Type), new ReportLogMessageProperty("Kind", container is IItem ? (container as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", container.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", (container as IEntity).OriginKey), new ReportLogMessageProperty("OriginApp", (container as IEntity).OriginApp));
        }

        /// <summary>
        /// Reports that the start entity has no version containers. The element container is
        /// passed, so the message names the element container rather than the start entity. It is
        /// an error in both sinks, classified "VersionItemsExistence".
        /// </summary>
        private static void LogAndReportMissingVersionContainers(ConverterOptions options, IItem container)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__NO_VERSION_CONTAINERS, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp);
            options?.ReportLog?.Log(ReportLogType.Error, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__NO_VERSION_CONTAINERS, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp), new ReportLogMessageProperty("Classification", "VersionItemsExistence"), new ReportLogMessageProperty("RunTimeType", (container as IEntity).GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", (container as IEntity).Type), new ReportLogMessageProperty("Kind", container is IItem ? (container as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", container.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", (container as IEntity).OriginKey), new ReportLogMessageProperty("OriginApp", (container as IEntity).OriginApp));
        }

        /// <summary>
        /// Called when a diagram among the subjacent entities links no item the release behaviour
        /// treats as a version container. The event log records an error, but the report log
        /// records only a warning. The report classification is
        /// "VersionDiagramWithoutVersionContainer-Check-I".
        /// </summary>
        private static void LogAndReportMissingVersionContainersForSubjecentVersionEntity(ConverterOptions options, IItem container, IEntity subjacentVersionEntity)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__NO_VERSION_CONTAINERS_FOR_VERSION_ENTITY_WITHOUT, subjacentVersionEntity.TryGetDebuggingName(true), subjacentVersionEntity.Type, subjacentVersionEntity.OriginKey, subjacentVersionEntity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp);
            // The "Details" property repeats the element container's identity, because the report
            // properties themselves describe the subjacent entity.
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__NO_VERSION_CONTAINERS_FOR_VERSION_ENTITY_WITHOUT, subjacentVersionEntity.TryGetDebuggingName(true), subjacentVersionEntity.Type, subjacentVersionEntity.OriginKey, subjacentVersionEntity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp), new ReportLogMessageProperty("Classification", "VersionDiagramWithoutVersionContainer-Check-I"), new ReportLogMessageProperty("RunTimeType", subjacentVersionEntity.GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", subjacentVersionEntity.Type), new ReportLogMessageProperty("Kind", subjacentVersionEntity is IItem ? (subjacentVersionEntity as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", subjacentVersionEntity.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", subjacentVersionEntity.OriginKey), new ReportLogMessageProperty("OriginApp", subjacentVersionEntity.OriginApp), new ReportLogMessageProperty("Details", $"The underlaying element container is '{(container as IEntity).TryGetDebuggingName(true)}' of type  '{(container as IEntity).Type}' with origin key {(container as IEntity).OriginKey} and origin app '{(container as IEntity).OriginApp}'"));
        }

        /// <summary>
        /// Called only when version-number checking is enabled and the release behaviour cannot
        /// read a version from the subjacent entity. It is a warning in the report, classified
        /// "VersionDiagramVersionNumber". The entity argument comes first here, unlike the helpers
        /// that take options first.
        /// </summary>
        private static void LogAndReportMissingVersionNumberForSubjecentVersionEntity(IEntity entity, ConverterOptions options, IItem container)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__NO_VERSION_NUMBER_FOR_SUBJACENT_VERSION_ENTITY, entity.TryGetDebuggingName(true), entity.Type, entity.OriginKey, entity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp);
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__NO_VERSION_NUMBER_FOR_SUBJACENT_VERSION_ENTITY, entity.TryGetDebuggingName(true), entity.Type, entity.OriginKey, entity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp), new ReportLogMessageProperty("Classification", "VersionDiagramVersionNumber"), new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", entity.Type), new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", entity.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", entity.OriginKey), new ReportLogMessageProperty("OriginApp", entity.OriginApp), new ReportLogMessageProperty("Details", $"The underlaying element container is '{(container as IEntity).TryGetDebuggingName(true)}' of type  '{(container as IEntity).Type}' with origin key {(container as IEntity).OriginKey} and origin app '{(container as IEntity).OriginApp}'"));
        }

        /// <summary>
        /// Called when a diagram among the subjacent entities links no item recognised as an
        /// element container. It is a warning in the report, classified
        /// "VersionDiagramWithoutElementContainer".
        /// </summary>
        private static void LogAndReportSubjecentVersionEntityWithoutElementContainer(ConverterOptions options, IItem container, IEntity subjacentVersionEntity)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__SUBJACENT_VERSION_ENTITY_WITHOUT_ELEMENT_CONTAINER, subjacentVersionEntity.TryGetDebuggingName(true), subjacentVersionEntity.Type, subjacentVersionEntity.OriginKey, subjacentVersionEntity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp);
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__SUBJACENT_VERSION_ENTITY_WITHOUT_ELEMENT_CONTAINER, subjacentVersionEntity.TryGetDebuggingName(true), subjacentVersionEntity.Type, subjacentVersionEntity.OriginKey, subjacentVersionEntity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp), new ReportLogMessageProperty("Classification", "VersionDiagramWithoutElementContainer"), new ReportLogMessageProperty("RunTimeType", subjacentVersionEntity.GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", subjacentVersionEntity.Type), new ReportLogMessageProperty("Kind", subjacentVersionEntity is IItem ? (subjacentVersionEntity as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", subjacentVersionEntity.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", subjacentVersionEntity.OriginKey), new ReportLogMessageProperty("OriginApp", subjacentVersionEntity.OriginApp), new ReportLogMessageProperty("Details", $"The underlaying element container is '{(container as IEntity).TryGetDebuggingName(true)}' of type  '{(container as IEntity).Type}' with origin key {(container as IEntity).OriginKey} and origin app '{(container as IEntity).OriginApp}'"));
        }

        /// <summary>
        /// Uses the same message template as the Check-I helper but the classification
        /// "VersionDiagramWithoutVersionContainer-Check-II". The report can then tell a missing
        /// linked version container (Check-I) apart from GetVersionContainer returning null
        /// (Check-II). This check runs for every subjacent entity, not just diagrams.
        /// </summary>
        private static void LogAndReportSubjecentVersionEntityWithoutVersionContainer(ConverterOptions options, IItem container, IEntity subjacentVersionEntity)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__NO_VERSION_CONTAINERS_FOR_VERSION_ENTITY_WITHOUT, subjacentVersionEntity.TryGetDebuggingName(true), subjacentVersionEntity.Type, subjacentVersionEntity.OriginKey, subjacentVersionEntity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp);
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__NO_VERSION_CONTAINERS_FOR_VERSION_ENTITY_WITHOUT, subjacentVersionEntity.TryGetDebuggingName(true), subjacentVersionEntity.Type, subjacentVersionEntity.OriginKey, subjacentVersionEntity.OriginApp, container.TryGetDebuggingName(true), (container as IEntity).Type, (container as IEntity).OriginKey, (container as IEntity).OriginApp), new ReportLogMessageProperty("Classification", "VersionDiagramWithoutVersionContainer-Check-II"), new ReportLogMessageProperty("RunTimeType", subjacentVersionEntity.GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", subjacentVersionEntity.Type), new ReportLogMessageProperty("Kind", subjacentVersionEntity is IItem ? (subjacentVersionEntity as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", subjacentVersionEntity.TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", subjacentVersionEntity.OriginKey), new ReportLogMessageProperty("OriginApp", subjacentVersionEntity.OriginApp), new ReportLogMessageProperty("Details", $"The underlaying element container is '{(container as IEntity).TryGetDebuggingName(true)}' of type  '{(container as IEntity).Type}' with origin key {(container as IEntity).OriginKey} and origin app '{(container as IEntity).OriginApp}'"));
        }

        /// <summary>
        /// Reports a version container of one of the three checked types that links no diagram
        /// other than association or release-cycle diagrams. The version container fills {0}..{3}
        /// and the start entity fills {4}..{7}. The start entity is repeated in the report's
        /// "Details" property.
        /// </summary>
        private static void LogAndReportVersionContainersWithoutDiagram(IEntity entity, ConverterOptions options, IItem versionContainer)
        {
            options?.EventLog?.LogError(0, GROUP__CHECK_CONTAINER_EXISTENCE + ". " + MESSAGE__VERSION_ITEM_WITHOUT_DIAGRAM, (versionContainer as IEntity).TryGetDebuggingName(true), (versionContainer as IEntity).Type, (versionContainer as IEntity).OriginKey, (versionContainer as IEntity).OriginApp, entity.TryGetDebuggingName(true), entity.Type, entity.OriginKey, entity.OriginApp);
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONTAINER_EXISTENCE, string.Format(MESSAGE__VERSION_ITEM_WITHOUT_DIAGRAM, (versionContainer as IEntity).TryGetDebuggingName(true), (versionContainer as IEntity).Type, (versionContainer as IEntity).OriginKey, (versionContainer as IEntity).OriginApp, entity.TryGetDebuggingName(true), entity.Type, entity.OriginKey, entity.OriginApp), new ReportLogMessageProperty("Classification", "VersionDiagramExistence"), new ReportLogMessageProperty("RunTimeType", (versionContainer as IEntity).GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", (versionContainer as IEntity).Type), new ReportLogMessageProperty("Kind", versionContainer is IItem ? (versionContainer as IItem).Kind.ToString() : "[missing]"), new ReportLogMessageProperty("Name", (versionContainer as IEntity).TryGetDebuggingName(true)), new ReportLogMessageProperty("OriginKey", (versionContainer as IEntity).OriginKey), new ReportLogMessageProperty("OriginApp", (versionContainer as IEntity).OriginApp), new ReportLogMessageProperty("Details", $"The start-point entity is '{entity.TryGetDebuggingName(true)}' of type  '{entity.Type}' with origin key {entity.OriginKey} and origin app '{entity.OriginApp}'"));
        }

        #endregion

        #region Action implementations

        /// <summary>
        /// Returns true only when every check passes. A null entity returns false without logging
        /// anything. A missing element container ends the run early, because the later
        /// subjacent-entity checks start from it. Every other failure sets result to false and
        /// checking continues, so all findings for the entity are logged in one call.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
            {
                return false;
            }

            /*
             * there must always be an element container
             */
            var elementContainer = _releaseBehaviour.GetElementContainer(entity);
            // Everything below needs the element container, so this is the only failure that
            // returns before the other checks run.
            if (elementContainer == null)
            {
                LogAndReportMissingElementContainer(entity, options);
                return false;
            }

            /*
             * for the starting entitity, there must be at least one version container
             * for the starting entitity, the linked diagrams of the version containers must not be AD or ReleaseCycle diagrams
             */
            var result = true;
            // Version containers are looked up from the start entity itself, not from the element
            // container.
            var versionContainers = _releaseBehaviour.GetVersionContainers(entity);
            // An empty result is logged and marked as a failure. The loop below then simply does
            // not run.
            if (versionContainers.IsEmpty())
            {
                LogAndReportMissingVersionContainers(options, elementContainer);
                result = false;
            }

            // Version containers of any other type are not checked for diagrams.
            foreach (var versionContainer in versionContainers)
            {
                // Only these three type strings require a linked diagram. The comparison is exact
                // and case-sensitive.
                if (versionContainer.Type == "OTX_MAIN_VERSION_CONTAINER" ||
                    versionContainer.Type == "OTX_VERSION_CONTAINER" ||
                    versionContainer.Type == "OTX_SCENARIO_VERSION_CONTAINER")
                {
                    // A container passes if at least one linked diagram is neither an association
                    // diagram nor a release-cycle diagram. Example: a container linking one
                    // association diagram and one release-cycle diagram filters down to an empty
                    // list and is reported. Distinct does not change whether the list is empty.
                    if (versionContainer
                                .GetLinkedDiagrams()
                                .Where(d => !d.IsAssociationDiagram()
                                            && !d.IsReleaseCycleDiagram())
                                .Distinct()
                                .ToList()
                                .IsEmpty())
                    {
                        LogAndReportVersionContainersWithoutDiagram(entity, options, versionContainer);
                        result = false;
                    }
                }
            }


            /*
             * for the element containerm, there must be at least 1 subjacent version entity
             * for diagram, the linked items of the must contain an (underlaying) element container
             * for diagram, the linked items of the must contain another (underlaying) version container
             * for all subjacent version entities, there must be a version container
             * for all subjacent version entities, there must be a version number
             */

            var subjacentVersionEntities = _releaseBehaviour.GetSubjacentVersionEntities(elementContainer);
            // An empty list is logged as an error and marked as a failure. Because the loop below
            // then has nothing to visit, no per-entity checks follow.
            if (subjacentVersionEntities.IsEmpty())
            {
                LogAndReportMissingSubjecentVersionEntities(options, elementContainer);
                result = false;
            }

            // Each subjacent entity is checked independently. One entity can add up to four log
            // entries, one for each failed check below.
            foreach (var subjacentVersionEntity in subjacentVersionEntities)
            {
                // Only diagrams get the linked-item checks. Non-diagram entities go straight to
                // the version container and version number checks.
                if (subjacentVersionEntity is IDiagram diagram)
                {
                    // The linked items are fetched once and filtered twice, once for element
                    // containers and once for version containers.
                    var linkeItems = diagram.GetLinkedItems();
                    // Passes if any linked item is recognised as an element container. It does not
                    // have to be the same element container found for the start entity.
                    if (linkeItems.Where(i => _releaseBehaviour.IsElementContainer(i)).IsEmpty())
                    {
                        LogAndReportSubjecentVersionEntityWithoutElementContainer(options, elementContainer, subjacentVersionEntity);
                        result = false;
                    }

                    // Passes if any linked item is recognised as a version container. A diagram
                    // with no linked items fails both this check and the previous one.
                    if (linkeItems.Where(i => _releaseBehaviour.IsVersionContainer(i)).IsEmpty())
                    {
                        LogAndReportMissingVersionContainersForSubjecentVersionEntity(options, elementContainer, subjacentVersionEntity);
                        result = false;
                    }
                }

                // Applied to every subjacent entity, diagram or not. This is independent of the
                // linked-items test above, so a diagram may be reported by both Check-I and
                // Check-II.
                if (_releaseBehaviour.GetVersionContainer(subjacentVersionEntity) == null)
                {
                    LogAndReportSubjecentVersionEntityWithoutVersionContainer(options, elementContainer, subjacentVersionEntity);
                    result = false;
                }

                // The parsed version is discarded, because only the ability to read one matters.
                // With checking disabled, the && short-circuits and TryGetVersion is not called.
                if (_checkVersionNumbers && !_releaseBehaviour.TryGetVersion(subjacentVersionEntity, out var _))
                {
                    LogAndReportMissingVersionNumberForSubjecentVersionEntity(subjacentVersionEntity, options, elementContainer);
                    result = false;
                }
            }

            // False if any check above failed, even if all the others passed.
            return result;
        }

        #endregion

        #endregion
    }
}
