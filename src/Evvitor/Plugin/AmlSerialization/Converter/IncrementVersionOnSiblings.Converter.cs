/*
 * Raises the major and/or minor version numbers of the other versions that share a version
 * container with a given entity. The release behaviour supplies the containers: all version
 * containers when the entity is an element container, otherwise only the entity's own one. Each
 * container's version entities are read with viewer rights. The entity itself, matched by origin
 * key, is skipped. The others can be filtered by the first non-blank value of a configured
 * attribute. Passing siblings get their version attributes increased, and then, if enabled,
 * EnsureContainers is called on the container's first version entity. The result is true when any
 * sibling changed.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class IncrementVersionOnSiblings : CustomEntityOperationBase
    {
        /// <summary>
        /// Group label under which report log entries of this operation are written.
        /// </summary>
        public const string GROUP__INCREMENT_VERSION_ON_SIBLINGS = "Increment version on siblings";

        #region MESSAGE LABELS
        /// <summary>
        /// The placeholders take the entity's debugging name, its type and its origin key, in that
        /// order.
        /// </summary>
        private const string MESSAGE__FAILED_TO_DETERMINATE_ANY_VARIANT_CONTAINER = "Failed to determine any variant container for '{0}' of type '{1}' with origin key '{2}'.";
        #endregion MESSAGE LABELS

        private readonly IEnumerable<CultureInfo> _cultures;
        /// <summary>
        /// Attribute type whose value decides whether a sibling is processed. Null or blank turns
        /// the filter off, so every sibling except the entity itself is processed.
        /// </summary>
        private readonly string _filterSiblingsByAttrType;
        /// <summary>
        /// A sibling passes only when the string form of its filter attribute value is contained in
        /// this set.
        /// </summary>
        private readonly IEnumerable<string> _filterSiblingsByAttrValues;
        /// <summary>
        /// The major increment defaults to 0 and the minor increment to 1, so by default only
        /// AT_MINOR_VERSION goes up by one. A value of zero skips that attribute.
        /// </summary>
        private readonly int _majorVersionIncrement;
        private readonly int _minorVersionIncrement;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly bool _updateApplicationReleasecycleVersionAttributes;

        public IncrementVersionOnSiblings(Evvitor.Base.Framework.Services.ContextService.IContext context, AmlOperationSetting operationSetting)
        {
            //------------------------------------------------------------------------------
            // LOAD OPERATION SETTINGS

            if (operationSetting is { })
            {
                _filterSiblingsByAttrType = operationSetting.TryGetValue("FilterSiblingsByAttributeType", out var filterSiblingsByAttrTypeSetting) ? filterSiblingsByAttrTypeSetting.Value.Trim() : null;
                _filterSiblingsByAttrValues = operationSetting.TryGetValue("FilterSiblingsByAttributeValues", out var filterSiblingsByAttrValuesSetting) ? filterSiblingsByAttrValuesSetting.SplitValueToHashSet() : Enumerable.Empty<string>();
                _majorVersionIncrement = operationSetting.TryGetValue("MajorVersionIncrement", out var majorVersionIncrementSetting) ? majorVersionIncrementSetting.GetValue<int>() : 0;
                _minorVersionIncrement = operationSetting.TryGetValue("MinorVersionIncrement", out var minorVersionIncrementSetting) ? minorVersionIncrementSetting.GetValue<int>() : 1;
                // Defaults to true, so EnsureContainers runs unless the setting is turned off.
                _updateApplicationReleasecycleVersionAttributes = operationSetting.GetValueBool("UpdateApplicationReleasycycleVersionAttributes", true);
            }

            // At least one filter value is required, and construction fails otherwise, so Run can
            // rely on the set not being empty.
            if (!_filterSiblingsByAttrValues.IsNotEmpty())
            {
                throw new ArgumentException("Increment version on siblings. At least one state value for 'RecognizeSiblingsByStates' must be set!");
            }

            //------------------------------------------------------------------------------
            // DEPENDED EVVITOR SERVICES

            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;

            // Checked at construction, so Run uses the release behaviour without a null test.
            if (_releaseBehaviour is null)
            {
                throw new MissingMemberException($"Increment version on siblings. Unable to determine essential release behavior!");
            }

            // Adds the invariant culture to the data cultures, so the filter attribute is found
            // whether it is stored per culture or culture-invariant.
            _cultures = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var hasChanged = false;

            //------------------------------------------------------------------------------
            // PREPARE
            IEnumerable<IEntity> elementContainers = null;

            // An element container stands for all of its version containers, so every one of them
            // is processed.
            if (_releaseBehaviour.IsElementContainer(entity))
            {
                elementContainers = _releaseBehaviour.GetVersionContainers(entity); // handle original item, and load containers from there
            }
            else
            {
                // Wraps the single container in a sequence, so both cases share the loop below.
                elementContainers = _releaseBehaviour.GetVersionContainer(entity).YieldThis(); // work with a specific item
            }

            // With no container, one error entry carrying classification and identity properties
            // is logged, and the run reports no change.
            if (elementContainers.IsEmpty())
            {
                options?.ReportLog?.Log(ReportLogType.Error, GROUP__INCREMENT_VERSION_ON_SIBLINGS,
                                                          string.Format(MESSAGE__FAILED_TO_DETERMINATE_ANY_VARIANT_CONTAINER,
                                                                        entity.TryGetDebuggingName(),
                                                                        entity.Type,
                                                                        entity.OriginKey),
                                                          new ReportLogMessageProperty(key: "Classification", value: "NoElementContainer"),
                                                          new ReportLogMessageProperty(key: "RunTimeType", value: StorageUtility.GetEntityTypeDebuggingName(entity)),
                                                          new ReportLogMessageProperty(key: "EntityType", value: entity.Type),
                                                          new ReportLogMessageProperty(key: "Kind", value: "[missing]"),
                                                          new ReportLogMessageProperty(key: "OriginKey", value: entity.OriginKey),
                                                          new ReportLogMessageProperty(key: "OriginApp", value: entity.OriginApp),
                                                          new ReportLogMessageProperty(key: "Name", value: entity.GetDebuggingName()),
                                                          new ReportLogMessageProperty(key: "Diagram path",
                                                                                       value: entity is IDiagram Diagram ? MountUnallocatedProcess.Path(Diagram) : "")
                                                         );

                return false; // without any element container there is nothing more to do here
            }

            // Siblings are read as viewer, using the system user on application layer storage and
            // the current user otherwise.
            foreach (var elementContainer in elementContainers.ToList())
            {
                //------------------------------------------------------------------------------
                // COLLECT SIBLINGS
                var variants = _releaseBehaviour.GetVersionEntities(elementContainer,
                                                                    Role.Viewer,
                                                                    elementContainer.Storage is ApplicationLayerStorage applicationLayerStorage ? applicationLayerStorage.GetSystemUser() : _releaseBehaviour.GetCurrentUser());

                // Iterates a copy of the version entities, which are enumerated again after the
                // loop.
                foreach (var sibling in variants.ToList())
                {
                    //------------------------------------------------------------------------------
                    // FILTER SIBLINGS

                    if (sibling.OriginKey == entity.OriginKey)
                    {
                        continue; // original entity will be updated later
                    }

                    // The filter applies only when an attribute type is configured, because the
                    // constructor already guarantees at least one value.
                    if (!string.IsNullOrWhiteSpace(_filterSiblingsByAttrType) && _filterSiblingsByAttrValues.IsNotEmpty())
                    {
                        // Takes the first attribute of that type, across all cultures, whose value
                        // is not blank. For example, an empty German value followed by an
                        // invariant "Released" yields "Released".
                        var filterSiblingsBy = sibling.GetAttributes(_filterSiblingsByAttrType.YieldThis(), _cultures)?.FirstOrDefault(a => a.Value is { } && !string.IsNullOrWhiteSpace(a.Value.ToString()));

                        // A sibling with no non-blank filter value is skipped, just like one whose
                        // value is not in the set.
                        if (filterSiblingsBy is null || !_filterSiblingsByAttrValues.Contains(filterSiblingsBy.Value.ToString()))
                        {
                            continue; // only work with matching states
                        }
                    }

                    //------------------------------------------------------------------------------
                    // INCREMENT VERSION

                    if (_majorVersionIncrement != 0)
                    {
                        // Read and written in invariant culture. For example, a major version of 2
                        // with an increment of 1 becomes 3. A negative increment lowers the
                        // number.
                        var majorVersion = sibling.GetAttributeValue<int>("AT_MAJOR_VERSION", CultureInfo.InvariantCulture);
                        sibling.SetAttributeValue("AT_MAJOR_VERSION", CultureInfo.InvariantCulture, majorVersion + _majorVersionIncrement);

                        hasChanged = true;
                    }

                    if (_minorVersionIncrement != 0)
                    {
                        var minorVersion = sibling.GetAttributeValue<int>("AT_MINOR_VERSION", CultureInfo.InvariantCulture);
                        sibling.SetAttributeValue("AT_MINOR_VERSION", CultureInfo.InvariantCulture, minorVersion + _minorVersionIncrement);

                        hasChanged = true;
                    }
                }

                //------------------------------------------------------------------------------
                // INCREMENT VERSION IN APPLICATION RELEASECYCLE

                if (_updateApplicationReleasecycleVersionAttributes && variants.IsNotEmpty())
                {
                    // Runs for each container that has version entities, even when no sibling in
                    // it was changed, and the outcome does not affect the returned flag.
                    _releaseBehaviour.EnsureContainers(variants.First());
                }
            }

            return hasChanged;
        }
    }
}
