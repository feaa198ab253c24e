/*
 * Rewrites string values of one configured attribute type on an entity by using a regular
 * expression and a target template. When the pattern does not match, the value can instead be
 * deleted. Every setting is read once in the constructor. Run collects the attributes, builds each
 * new value from the match, and optionally logs the change. It then writes the value back or
 * deletes the attribute, and reports whether anything changed.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Globalization;
using System.Text.RegularExpressions;
using static Evvitor.Base.Framework.FrameworkServices.Configuration.SettingsBase;

namespace Evvitor.Plugin.AmlSerialization.Converter {
    /// <summary>Re-formats attribute values by a regular expression.</summary>
    public class FormatAttributeValue : CustomEntityOperationBase {
        
        #region -- Constructors ----------------------------------------------

        /// <summary>Initializes a new instance of this operation with the settings provided.</summary>
        public FormatAttributeValue(IContext context, AmlOperationSetting settings) {
            if (settings != null) {
                // A missing AttributeType setting leaves the type as an empty string.
                _attributeType = settings.TryGetValue("AttributeType", out KeyValueSetting attributeTypeSetting) ? attributeTypeSetting.Value : string.Empty;
                var regexValue = settings.TryGetValue("SourceFormat", out KeyValueSetting regexSetting) ? regexSetting.Value : string.Empty;
                // A missing SourceFormat gives an empty pattern, which matches any string with an
                // empty match at position 0, so no value counts as unmatched.
                _sourceFormatRegex = new Regex(regexValue);
                _targetFormat = settings.TryGetValue("TargetFormat", out KeyValueSetting formatSetting) ? formatSetting.Value : string.Empty;
                // Deletion of unmatched values is on unless the setting turns it off.
                _deleteOnNoMatch = SettingHelper.GetValueBool(settings, "DeleteOnNoMatch", true);
                _global = SettingHelper.GetValueBool(settings, "Global", false);
                // Governs the information log for both reformatted and deleted values.
                _reportSuccess = SettingHelper.GetValueBool(settings, "ReportSuccess", false);
            }
        }

        #endregion

        #region -- Data ------------------------------------------------------

        /// <summary>
        /// Group name under which both kinds of log entries are reported.
        /// </summary>
        public const string GROUP__FORMAT_ATTRIBUTE_VALUE = "Format attribute value";
        /// <summary>
        /// Placeholders are attribute type, old value and culture LCID.
        /// </summary>
        private const string MESSAGE__DELETE_ATTRIBUTE = "Delete attribute '{0}' with value '{1}' for culture '{2}' because of 'no match at all'.";
        /// <summary>
        /// Placeholders are attribute type, old value, new value and culture LCID.
        /// </summary>
        private const string MESSAGE__FORMAT_ATTRIBUTE = "Re-format attribute '{0}' from value '{1}' to value '{2}' for culture '{3}'.";

        #endregion

        #region -- Fields ----------------------------------------------------

        private readonly string _attributeType;
        private readonly bool _deleteOnNoMatch;
        private readonly bool _global;
        private readonly bool _reportSuccess;
        private readonly Regex _sourceFormatRegex;
        private readonly string _targetFormat;

        #endregion

        #region -- Interface: ICustomOperation -------------------------------

        /// <summary>
        /// Returns true when at least one attribute was rewritten or deleted, and false when none
        /// exists or none changed.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options) {
            var attriutes = entity.GetAttributes(_attributeType.YieldThis());

            // When the type lookup yields nothing, falls back to the single invariant-culture
            // attribute of that type.
            if (attriutes.IsEmpty() && entity.GetAttribute(_attributeType, CultureInfo.InvariantCulture) is IAttribute getAttribute) { attriutes = getAttribute.YieldThis(); }
            if (attriutes.IsEmpty()) { return false; }

            var overwrite = false;

            foreach (var attr in attriutes) {
                // Non-string and blank values are left alone: they are neither reformatted nor
                // deleted.
                if (!(attr.Value is string attributeValue) || string.IsNullOrWhiteSpace(attributeValue)) { continue; }

                // Only one of these is computed. Global mode collects every match, and otherwise
                // only the first match is used.
                MatchCollection matches = _global ? _sourceFormatRegex.Matches(attributeValue) : null;
                Match match = !_global ? _sourceFormatRegex.Match(attributeValue) : null;

                if (matches != null && matches.Count > 0 || match != null && match.Success) {
                    var succesValue = _targetFormat;
                    if (matches != null && matches.Count > 0) {
                        // In global mode {n} stands for the n-th whole match, for n from 0 to 31.
                        // Placeholders beyond the match count become empty, and matches after the
                        // 32nd are dropped. Example: value "a1b22", pattern \d+, target
                        // "{0}-{1}-{2}" gives "1-22-".
                        for (var count = 0; count < 32; count++) {
                            succesValue = succesValue.Replace($"{{{count}}}", count < matches.Count ? matches[count].Value : "");
                        }
                    }
                    else if (match != null && match.Success) {
                        // In single-match mode {n} stands for capture group n, and {0} is the
                        // whole match. Example: value "12-34", pattern (\d+)-(\d+), target
                        // "{2}/{1}" gives "34/12". Placeholders past the group count stay in the
                        // text.
                        for (var count = 0; count < match.Groups.Count; count++) {
                            succesValue = succesValue.Replace($"{{{count}}}", match.Groups[count].Value);
                        }
                    }
                    if (_reportSuccess) {
                        options?.ReportLog?.Log(ReportLogType.Information,
                        GROUP__FORMAT_ATTRIBUTE_VALUE,
                        string.Format(MESSAGE__FORMAT_ATTRIBUTE, _attributeType, attributeValue, succesValue, attr.Culture.LCID),
                        new ReportLogMessageProperty("Classification", "ReformatExistingValue"),
                        new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()),
                        new ReportLogMessageProperty("EntityType", entity.Type),
                        new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"),
                        new ReportLogMessageProperty("OriginKey", entity.OriginKey),
                        entity is IDiagram ? new ReportLogMessageProperty("OriginApp", entity.OriginApp) : null,
                        new ReportLogMessageProperty("Name", entity.TryGetDebuggingName()),
                        entity is IDiagram ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(entity as IDiagram)) : null,
                        new ReportLogMessageProperty("AttributeType", _attributeType),
                        new ReportLogMessageProperty("AttributeValue", attributeValue));
                    }

                    // Writes back under the same type and culture as the attribute that was read.
                    entity.SetAttributeValue(attr.Type, attr.Culture, succesValue);

                    overwrite = true;
                }
                else if (_deleteOnNoMatch) {
                    // The deletion is logged before the attribute disappears, while its value can
                    // still be reported.
                    if (_reportSuccess) {

                        options?.ReportLog?.Log(ReportLogType.Information,
                        GROUP__FORMAT_ATTRIBUTE_VALUE,
                        string.Format(MESSAGE__DELETE_ATTRIBUTE, _attributeType, attributeValue, attr.Culture.LCID),
                        new ReportLogMessageProperty("Classification", "DeleteValueOnNoMatchAtAll"),
                        new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()),
                        new ReportLogMessageProperty("EntityType", entity.Type),
                        new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"),
                        new ReportLogMessageProperty("OriginKey", entity.OriginKey),
                        entity is IDiagram ? new ReportLogMessageProperty("OriginApp", entity.OriginApp) : null,
                        new ReportLogMessageProperty("Name", entity.TryGetDebuggingName()),
                        entity is IDiagram ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(entity as IDiagram)) : null,
                        new ReportLogMessageProperty("AttributeType", _attributeType),
                        new ReportLogMessageProperty("AttributeValue", attributeValue));
                    }
                    // Removes the attribute from the entity's storage by its primary key.
                    entity.Storage.Delete(attr.PrimaryKey);
                    overwrite = true;
                }
            }
            return overwrite;
        }

        #endregion

    }
}
