using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using CS = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    #region Custom Entity Operation - ConvertAttributeToCombinedValue

    /// <summary>
    /// Convert single string attribute to combined value
    /// </summary>
    public class ConvertAttributeToCombinedValue : CS.CustomEntityOperationBase
    {

        #region Declarations

        /// <summary>
        /// Constant group name
        /// </summary>
        public const string GROUP__CONVERT_ATTRIBUTE_TO_COMBINED_VALUE = "Convert attribute to combined value";

        /// <summary>
        /// A message logged when attribute has been overridden.
        /// </summary>
        private const string MESSAGE__OVERRIDE_ATTRIBUTE = "Override attribute '{0}' and value '{1}' with attribute '{2}' value '{3}' for '{4}'.";

        /// <summary>
        /// A message logged when a number attribute cannot be interpreted as a float.
        /// </summary>
        private const string MESSAGE__UNABLE_TO_PARSE = "Unable to parse float part of '{0}' from attribute '{1}' for {2}.";

        #endregion

        #region Member - private readonly string _from

        /// <summary>
        /// Type of the source string attribute.
        /// </summary>
        private readonly string _from;

        #endregion

        #region Member - private readonly bool _reportOverride

        /// <summary>
        /// Indicates whether overriding an existing target attribute value should be logged.
        /// </summary>
        private readonly bool _reportOverride;

        #endregion

        #region Member - private readonly bool _suppressOverrideWithEmptyValue

        /// <summary>
        /// Indicates whether to suppress override attribute value with empty one.
        /// </summary>
        private readonly bool _suppressOverrideWithEmptyValue;

        #endregion

        #region Member - private readonly string _to

        /// <summary>
        /// Type of the target attribute.
        /// </summary>
        private readonly string _to;

        #endregion

        #region Member - private readonly string _unit

        /// <summary>
        /// Default selection value of unit.
        /// </summary>
        private readonly string _unit;

        #endregion

        #region Constructor - public ConvertAttributeToCombinedValue(IContext context, OperationSetting settings)

        /// <summary>
        /// Creates a <see cref="ConvertAttributeToCombinedValue"/>.
        /// </summary>
        /// <param name="context"><see cref="IContext"/> in which this operation is done.</param>
        /// <param name="settings">Additional configuration settings.</param>
        public ConvertAttributeToCombinedValue(IContext context, CS.OperationSetting settings)
        {
            // With no settings every field stays null, so Run would look up a null attribute type;
            // callers are expected to pass settings.
            if (settings != null)
            {
                // A missing key falls back to an empty string rather than null, so later lookups
                // and string operations never see null from here.
                _from = settings.TryGetValue("From", out var keyValueSetting) ? keyValueSetting.Value : string.Empty;
                _to = settings.TryGetValue("To", out keyValueSetting) ? keyValueSetting.Value : string.Empty;
                _unit = settings.TryGetValue("Unit", out keyValueSetting) ? keyValueSetting.Value : string.Empty;
                // Both flags default to false, so empty values overwrite the target and overrides
                // go unlogged unless configured.
                _suppressOverrideWithEmptyValue = settings.GetValueBool("SuppressOverrideWithEmptyValue", false);
                _reportOverride = settings.GetValueBool("ReportOverride", false);
            }
        }

        #endregion

        #region Method - private static void ReportAttributeFloatPartParseError(IEntity entity, CS.ConverterOptions options, IAttribute attribute, string value)

        ///  <summary>
        /// Reports an error that a number attribute cannot be interpreted as a float.
        ///  </summary>
        /// <param name="entity">The entity for which the attribute cannot be parsed as a float.</param>
        /// <param name="options">The options for conversion</param>
        /// <param name="attribute">Attribute, whose value cannot be parsed.</param>
        /// <param name="value">Attribute value.</param>
        private static void ReportAttributeFloatPartParseError(IEntity entity, CS.ConverterOptions options, IAttribute attribute, string value)
        {
            // Only items have shapes; for other entities the shape is null and the diagram-path
            // property of the shape is omitted.
            var parentItem = entity as IItem;
            var shape = entity is IItem
                ? parentItem.GetShapes().FirstOrDefault()
                : null;

            // Null entries in the property list stand for properties that do not apply to this
            // entity kind, such as OriginApp for non-diagrams.
            options?.ReportLog?.Log(ReportLogType.Information, GROUP__CONVERT_ATTRIBUTE_TO_COMBINED_VALUE, string.Format(MESSAGE__UNABLE_TO_PARSE,
                value, attribute.Type, attribute.Culture.LCID),
                new ReportLogMessageProperty("Classification", "OverrideExistingValue"),
                new ReportLogMessageProperty("RunTimeType", StorageUtility.GetEntityTypeDebuggingName(entity)),
                new ReportLogMessageProperty("EntityType", entity.Type), new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"),
                new ReportLogMessageProperty("OriginKey", entity.OriginKey),
                entity is IDiagram ? new ReportLogMessageProperty("OriginApp", entity.OriginApp) : null,
                new ReportLogMessageProperty("Name", StorageUtility.TryGetDebuggingName(entity, true)),
                entity is IDiagram ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(entity as IDiagram)) : null,
                shape?.Diagram != null ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(shape.Diagram)) : null);
        }

        #endregion

        #region Method - private static void ReportAttributeOverride(IEntity entity, CS.ConverterOptions options, IAttribute attribute, string value, string oldValue, string toType)

        /// <summary>
        /// Reports that an attribute with <paramref name="attribute"/> and value <paramref name="value"/> will be overriden with an attribute <paramref name="toType"/> and value <paramref name="oldValue"/>.
        /// </summary>
        /// <param name="entity">An entity for which the attribute is overriden.</param>
        /// <param name="options">The options for conversion.</param>
        /// <param name="attribute">An attribute with which the value is overriden.</param>
        /// <param name="value">A string attribute value.</param>
        /// <param name="oldValue">Overrided attribute value.</param>
        /// <param name="toType">New combined attribute type.</param>
        private static void ReportAttributeOverride(IEntity entity, CS.ConverterOptions options, IAttribute attribute, string value, string oldValue, string toType)
        {
            var parentItem = entity as IItem;
            var shape = entity is IItem
                ? parentItem.GetShapes().FirstOrDefault()
                : null;

            // The format places the target type and its old value first, then the source attribute
            // and new value, then the culture's LCID.
            options?.ReportLog?.Log(ReportLogType.Information, GROUP__CONVERT_ATTRIBUTE_TO_COMBINED_VALUE, string.Format(MESSAGE__OVERRIDE_ATTRIBUTE, 
                        toType, oldValue, attribute.Type, value, attribute.Culture.LCID),
                new ReportLogMessageProperty("Classification", "OverrideExistingValue"),
                new ReportLogMessageProperty("RunTimeType", StorageUtility.GetEntityTypeDebuggingName(entity)),
                new ReportLogMessageProperty("EntityType", entity.Type), new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"),
                new ReportLogMessageProperty("OriginKey", entity.OriginKey),
                entity is IDiagram ? new ReportLogMessageProperty("OriginApp", entity.OriginApp) : null,
                new ReportLogMessageProperty("Name", StorageUtility.TryGetDebuggingName(entity, true)),
                entity is IDiagram ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(entity as IDiagram)) : null,
                shape?.Diagram != null ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(shape.Diagram)) : null,
                new ReportLogMessageProperty("AttributeType", toType),
                new ReportLogMessageProperty("AttributeValue", oldValue));
        }

        #endregion

        #region Method - public override bool Run(IEntity entity, CS.ConverterOptions options)

        /// <summary>
        /// Performs conversion on entity 
        /// </summary>
        /// <param name="entity">entity</param>
        /// <param name="options">conversion options</param>
        /// <returns>true if convertion was successful, false otherwise</returns>
        public override bool Run(IEntity entity, CS.ConverterOptions options)
        {
            // One source attribute may exist per culture, so the loop below can write one combined
            // value per culture.
            var attributes = entity.GetAttributes(StorageUtility.YieldThis(_from));
            if ((LinqUtility.IsEmpty(attributes)))
            {
                // Returning false tells the caller nothing was converted for this entity.
                return false;
            }

            var transformed = false;
            //Transform string in attribute
            foreach (var attrib in attributes)
            {
                // A non-string source value becomes null here and is then treated like an empty
                // value.
                var sValue = attrib.Value as string;
                // Skipping leaves both the source attribute and any existing target value
                // untouched.
                if (string.IsNullOrWhiteSpace(sValue) && _suppressOverrideWithEmptyValue)
                {
                    continue;
                }

                if (_reportOverride)
                {
                    // The target is read as a string only to decide whether something non-blank
                    // would be overwritten.
                    var currentAttributeValue = entity.GetAttributeValue<string>(_to, attrib.Culture);
                    if (!string.IsNullOrWhiteSpace(currentAttributeValue))
                    {
                        ReportAttributeOverride(entity, options, attrib, sValue, currentAttributeValue, _to);
                    }
                }

                // Without a separator the whole text is the number and the configured unit is
                // used, e.g. "12.5" gives 12.5 with _unit.
                var floatPart = sValue;
                var selectionValuePart = _unit;

                // With a separator the text splits into number and unit, e.g. "12.5;mm" gives 12.5
                // and "mm"; parts after the second ';' are ignored.
                if (!string.IsNullOrWhiteSpace(sValue) && sValue.Contains(';'))
                {
                    var split = sValue.Split(new[] { ';' });
                    // Split always returns at least one element, so the "0.0" fallback is never
                    // reached.
                    floatPart = split.Length > 0 ? split[0] : "0.0";
                    selectionValuePart = split.Length > 1 ? split[1] : _unit;
                }

                float floatPartValue = 0;
                // Tries the invariant culture first with only a decimal point allowed, so "12.5"
                // parses under a comma culture; signs and thousands separators fail that try and
                // fall back to the current culture.
                var floatParseSucceeded = (float.TryParse(floatPart, System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out floatPartValue) || float.TryParse(floatPart, out floatPartValue));
                if (!floatParseSucceeded)
                {
                    // On a parse failure the source attribute is kept and the target is not
                    // written, so the value can be inspected later.
                    ReportAttributeFloatPartParseError(entity, options, attrib, sValue);
                    continue;
                }

                var combinedValue = new CombinedValue()
                {
                    FloatPart = floatPartValue,
                    SelectionValuePart = selectionValuePart
                };
                // The combined value uses the source attribute's culture, keeping per-language
                // values apart.
                entity.SetAttributeValue(_to, attrib.Culture, combinedValue);


                //delete source attribute after override (convert)
                entity.Storage.Delete(attrib.PrimaryKey);
                // True if at least one culture was converted, even if others failed to parse.
                transformed = true;
            }
            return transformed;
        }
        #endregion
    }
    #endregion

}
