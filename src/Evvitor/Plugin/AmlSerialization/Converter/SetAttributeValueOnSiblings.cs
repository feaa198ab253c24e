/*
 * Applies one attribute-setting step to the sibling versions of an entity, meaning the other
 * entities in the same version containers. Run picks containers through the context's release
 * behaviour: all version containers when the entity is an element container, otherwise its single
 * container. For each container it lists the version entities visible to the Viewer role, as the
 * storage's system user or, when that yields none, the current user. It skips the entity itself by
 * origin key, optionally filters by an attribute value, and runs a SetAttributeValue built from
 * this operation's settings on each remaining sibling.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class SetAttributeValueOnSiblings : CustomEntityOperationBase
    {
        public const string GROUP__SET_ATTRIBUTE_VALUE_ON_SIBLINGS = "Set attribute value on siblings";
        private const string MESSAGE__FAILED_TO_DETERMINATE_ANY_VARIANT_CONTAINER = "Failed to determine any variant container for '{0}' of type '{1}' with origin key '{2}'.";

        /// <summary>
        /// Holds the context's data cultures plus the invariant culture; the sibling filter looks
        /// for the filter attribute in any of these.
        /// </summary>
        private readonly IEnumerable<CultureInfo> _cultures;
        private readonly string _filterSiblingsByAttrType;
        /// <summary>
        /// These are the allowed filter values. Without a FilterSiblingsByAttributeValues setting
        /// this is empty, which switches the filter off.
        /// </summary>
        private readonly IEnumerable<string> _filterSiblingsByAttrValues;
        private readonly bool _forceValidation;
        private readonly bool _formatValue;
        private readonly int _lcid;

        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly string _type;
        private readonly string _value;

        public SetAttributeValueOnSiblings(Base.Framework.Services.ContextService.IContext context, AmlOperationSetting operationSetting)
        {
            if (operationSetting != null)
            {
                KeyValueSetting setting;

                _filterSiblingsByAttrType = operationSetting.TryGetValue("FilterSiblingsByAttributeType", out setting)
                    ? setting.Value.Trim()
                    : null;

                _filterSiblingsByAttrValues = operationSetting.TryGetValue("FilterSiblingsByAttributeValues", out setting)
                    ? setting.SplitValueToHashSet()
                    : Enumerable.Empty<string>();

                _forceValidation = operationSetting.GetValueBool("ForceValidation");
                _formatValue = operationSetting.GetValueBool("FormatValue");

                _lcid = operationSetting.TryGetValue("Lcid", out setting) ? setting.GetValue<int>() : 127;
                _type = operationSetting.TryGetValue("Type", out setting) ? setting.Value : null;
                _value = operationSetting.TryGetValue("Value", out setting) ? setting.Value : null;
            }

            // Read outside the null check, so the release behaviour and cultures come from the
            // context even when there are no settings.
            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            _cultures = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var success = false;

            IEnumerable<IEntity> variants;

            if (_releaseBehaviour.IsElementContainer(entity))
            {
                variants = _releaseBehaviour.GetVersionContainers(entity);
            }
            else
            {
                variants = StorageUtility.YieldThis(_releaseBehaviour.GetVersionContainer(entity));
            }

            // Without a container no siblings can be found, so an error with identifying
            // properties is logged and the step stops.
            if (variants.IsEmpty())
            {
                options?.ReportLog?.Log(
                    ReportLogType.Error,
                    GROUP__SET_ATTRIBUTE_VALUE_ON_SIBLINGS,
                    string.Format(
                        MESSAGE__FAILED_TO_DETERMINATE_ANY_VARIANT_CONTAINER,
                        entity.TryGetDebuggingName(),
                        entity.Type,
                        entity.OriginKey),
                    new ReportLogMessageProperty("Classification", "NoElementContainer"),
                    new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()),
                    new ReportLogMessageProperty("EntityType", entity.Type),
                    new ReportLogMessageProperty("Kind", "[missing]"),
                    new ReportLogMessageProperty("OriginKey", entity.OriginKey),
                    new ReportLogMessageProperty("OriginApp", entity.OriginApp),
                    new ReportLogMessageProperty("Name", entity.GetDebuggingName()),
                    new ReportLogMessageProperty(
                        "Diagram path",
                        entity is IDiagram diagram ? MountUnallocatedProcess.Path(diagram) : string.Empty));

                return false;
            }

            // The container list is materialised once, so the release behaviour's result is
            // enumerated only a single time.
            foreach (var variant in variants.ToList())
            {
                var siblings = _releaseBehaviour
                    .GetVersionEntities(
                        variant,
                        Role.Viewer,
                        (variant.Storage as ApplicationLayerStorage)?.GetSystemUser() ?? _releaseBehaviour.GetCurrentUser())
                    .ToList();

                foreach (var sibling in siblings)
                {
                    // Origin keys are compared, not references, so the entity itself is skipped,
                    // and so is any sibling that shares its origin key.
                    if (sibling.OriginKey == entity.OriginKey)
                    {
                        continue;
                    }

                    // Filtering needs both a type and at least one value; if either is missing,
                    // every sibling passes.
                    if (!string.IsNullOrWhiteSpace(_filterSiblingsByAttrType)
                        && _filterSiblingsByAttrValues.IsNotEmpty())
                    {
                        // Takes the first value, in any culture, whose text is not blank. For
                        // example, with filter type T and values {A, B}, a sibling whose T reads
                        // "A" is kept. One whose T is blank in every culture, or reads "C", is
                        // skipped.
                        var attr = sibling.GetAttributes(_filterSiblingsByAttrType.YieldThis(), _cultures)
                            ?.FirstOrDefault(a => a.Value != null && !string.IsNullOrWhiteSpace(a.Value.ToString()));

                        if (attr == null || !_filterSiblingsByAttrValues.Contains(attr.Value.ToString()))
                        {
                            continue;
                        }
                    }

                    // A new step is built for each sibling and carries this operation's type,
                    // value, LCID and flags.
                    var setAttributeValue = new SetAttributeValue
                    {
                        ForceValidation = _forceValidation,
                        FormatValue = _formatValue,
                        Lcid = _lcid,
                        Type = _type,
                        ValueFromAttribute = _value
                    };

                    setAttributeValue.Run(sibling, options);
                }
            }

            return success;
        }
    }
}
