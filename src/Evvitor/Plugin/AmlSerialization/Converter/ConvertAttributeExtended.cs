/*
 * Copies the value of the configured source attribute type into the target attribute type culture
 * by culture, then deletes each source attribute it copied. It can skip blank source values, and
 * it can log an information entry whenever the target already held a non-blank value in that
 * culture before being overwritten. Run returns true if at least one attribute was moved.
 */
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Linq;


namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Converts an attribute on the source element into another attribute on the target element.
    /// Extended with a configurable reporting to identify setting overrides on targets (attr exists and has been overridden).
    /// Not present on target element: attribute/value are created.
    /// Present on target element: the value is overwritten without any check.
    /// </summary>
    internal class ConvertAttributeExtended : CustomEntityOperationBase
    {
        public const string GROUP__CONVERT_ATTRIBUTE_EXTENDED = "Convert attribute extended";

        private const string MESSAGE__OVERRIDE_ATTRIBUTE = "Override attribute '{0}' and value '{1}' with attribute '{2}' value '{3}' for '{4}'.";

        private readonly string _from;
        private readonly bool _reportOverride;
        private readonly bool _suppressOverrideWithEmptyValue;
        private readonly string _to;

        public ConvertAttributeExtended(OperationSetting settings)
        {
            if (settings == null) return;

            // Missing From or To settings fall back to empty strings; with null settings, all four
            // fields keep their defaults.
            this._from = settings.TryGetValue("From", out var fromVal) ? fromVal.Value : string.Empty;
            this._to = settings.TryGetValue("To", out var toVal) ? toVal.Value : string.Empty;
            this._suppressOverrideWithEmptyValue = SettingHelper.GetValueBool(settings, "SuppressOverrideWithEmptyValue", false);
            this._reportOverride = SettingHelper.GetValueBool(settings, "ReportOverride", false);
        }

        public override bool Run(IEntity entity, Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var fromAttrs = entity.GetAttributes(_from.YieldThis());
            if (fromAttrs.IsEmpty()) return false;

            var result = false;
            foreach (var attr in fromAttrs)
            {
                // A non-string value yields null here, so it counts as blank for the suppression
                // check below, although its original object is still what gets copied.
                var attrValueFrom = attr.Value as string;
                // A skipped attribute is neither copied nor deleted, and it does not make the
                // result true.
                if (String.IsNullOrWhiteSpace(attrValueFrom) && this._suppressOverrideWithEmptyValue) continue;

                if (_reportOverride)
                {
                    // The existing target value is read in the same culture as the source, so each
                    // culture's override is reported separately.
                    var attrValueTo = entity.GetAttributeValue<string>(_to, attr.Culture);

                    if (!String.IsNullOrWhiteSpace(attrValueTo))
                    {
                        // For items, the diagram of the first shape supplies a diagram path;
                        // entities without shapes get none.
                        var diagram = entity is IItem item ? item.GetShapes().FirstOrDefault()?.Diagram : null;

                        // The last message placeholder is the culture's LCID rather than its name;
                        // null property entries stand in for properties that do not apply to the
                        // entity's kind.
                        options?.ReportLog?.Log(ReportLogType.Information, GROUP__CONVERT_ATTRIBUTE_EXTENDED, String.Format(MESSAGE__OVERRIDE_ATTRIBUTE, _to, attrValueTo, _from, attrValueFrom, attr.Culture.LCID),
                            new ReportLogMessageProperty("Classification", "OverrideExistingValue"),
                            new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()),
                            new ReportLogMessageProperty("EntityType", entity.Type),
                            new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"),
                            new ReportLogMessageProperty("OriginKey", entity.OriginKey),
                            (entity is IDiagram) ? new ReportLogMessageProperty("OriginApp", entity.OriginApp) : null,
                            new ReportLogMessageProperty("Name", entity.TryGetDebuggingName()),
                            (entity is IDiagram) ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(entity as IDiagram)) : null,
                            (diagram != null) ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)) : null,
                            new ReportLogMessageProperty("AttributeType", _to),
                            new ReportLogMessageProperty("AttributeValue", attrValueTo)
                        );
                    }
                }

                // attr.Value is written unchanged, whatever its type, and any existing value in
                // that culture is replaced.
                entity.SetAttributeValue(_to, attr.Culture, attr.Value);

                //since the 'To' attribute is now overwritten by the value of the attribute, the attribute - which is the source of the 'To'-Attribute - can be deleted
                entity.Storage.Delete(attr.PrimaryKey);
                result = true;
            }

            return result;
        }
    }
}
