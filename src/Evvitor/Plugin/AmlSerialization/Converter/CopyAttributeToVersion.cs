/*
 * Copies the values of one configured attribute type from a release-cycle container entity onto
 * each of its subjacent version entities. The constructor reads the settings, including a default
 * format and per-LCID concatenation formats. It takes the release behaviour from the context and
 * throws when there is none. Run uses that behaviour to check that the entity is an element
 * container and to fetch its versions, resolves the attribute type definition for the HTML check,
 * and calls CopyToVersion for every pair of attribute and version. CopyToVersion decides for each
 * version whether to append to an existing value, keep it, or overwrite it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

using static Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer.ApplicationLayerStorage;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class CopyAttributeToVersion : CustomEntityOperationBase
    {
        public const string GROUP__COPY_ATTRIBUTE_TO_VERSION = "Copy attribute to version";

        private readonly string _attributeType;

        /// <summary>
        /// When true, every concatenation is written to the event log at information level.
        /// </summary>
        private readonly bool _logStringConcatenation;

        /// <summary>
        /// When true, a version that already holds a value gets both values joined by the format
        /// instead of being overwritten.
        /// </summary>
        private readonly bool _preferStringConcatenation;

        /// <summary>
        /// When true and concatenation is off, a value already on the version is kept.
        /// </summary>
        private readonly bool _preventOverride;

        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        private readonly AmlOperationSetting _settings;

        /// <summary>
        /// Default composite format, with {0} the version's current value and {1} the entity's
        /// value; "{0}{1}" when absent or blank.
        /// </summary>
        private readonly string _stringConcatenationFormat;

        /// <summary>
        /// LCID strings from the StringConcatenationFormatLcids setting; an empty set when the
        /// setting is missing.
        /// </summary>
        private readonly HashSet<string> _stringConcatenationFormatLcids;

        /// <summary>
        /// Per-LCID formats keyed by integer LCID, read from settings named
        /// StringConcatenationFormat followed by the LCID string, for example
        /// StringConcatenationFormat1031 for the entry "1031".
        /// </summary>
        private readonly Dictionary<int, string> _stringConcatenationFormatLolalizations = new Dictionary<int, string>();

        public CopyAttributeToVersion(IContext context, AmlOperationSetting settings)
        {
            _settings = settings;

            if (_settings != null)
            {
                _attributeType = _settings.TryGetValue("AttributeType", out var attribute) ? attribute.Value : null;

                // The boolean settings are parsed with bool.TryParse; a missing or unparsable
                // value leaves the field false.
                if (_settings.TryGetValue("PreferStringConcatenation", out var prefer) && bool.TryParse(prefer.Value, out var booleanResult))
                {
                    _preferStringConcatenation = booleanResult;
                }

                _stringConcatenationFormatLcids = settings.TryGetValue("StringConcatenationFormatLcids", out var formatLcids) ? formatLcids.SplitValueToHashSet() : null;
                if (_stringConcatenationFormatLcids != null)
                {
                    foreach (var lcid in _stringConcatenationFormatLcids)
                    {
                        var lcidValue = 0;
                        // Entries that are not integers are skipped, and so are LCIDs whose own
                        // format setting is missing or blank; those cultures fall back to the
                        // default format.
                        if (int.TryParse(lcid, out lcidValue))
                        {
                            var formatLocalization = _settings.TryGetValue("StringConcatenationFormat" + lcid, out var format) ? format.Value : null;
                            if (!string.IsNullOrWhiteSpace(formatLocalization))
                            {
                                _stringConcatenationFormatLolalizations.Add(lcidValue, formatLocalization);
                            }
                        }
                    }
                }

                if (_settings.TryGetValue("StringConcatenationFormat", out var defaultFormat))
                {
                    _stringConcatenationFormat = defaultFormat.Value;
                }
                else
                {
                    _stringConcatenationFormat = "{0}{1}";
                }

                if (_settings.TryGetValue("LogStringConcatenation", out var logStringConcatenation) && bool.TryParse(logStringConcatenation.Value, out var logStringConcatenationBooleanResult))
                {
                    _logStringConcatenation = logStringConcatenationBooleanResult;
                }

                if (_settings.TryGetValue("PreventOverride", out var preventOverride) && bool.TryParse(preventOverride.Value, out var preventOverrideBooleanResult))
                {
                    _preventOverride = preventOverrideBooleanResult;
                }
            }

            if (_stringConcatenationFormatLcids == null)
            {
                _stringConcatenationFormatLcids = new HashSet<string>();
            }

            // Also covers a StringConcatenationFormat setting given as blank, and the case of null
            // settings.
            if (string.IsNullOrWhiteSpace(_stringConcatenationFormat))
            {
                _stringConcatenationFormat = "{0}{1}";
            }

            this._releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            // Construction stops here without a release behaviour, since Run needs it to recognise
            // containers and find versions.
            if (this._releaseBehaviour == null)
            {
                throw new MissingMemberException("Copy attribute to version. Unable to determine essential release behavior!");
            }
        }

        /// <summary>
        /// Führt den dezidierten Operationsschritt für eine gegebene Entität in Bezug auf die globalen Optionen durch.
        /// </summary>
        /// <param name="entity">Die jeweils neu zu konvertierende oder in die Datenbasis zu schreibende Entitätsinstanz.</param>
        /// <param name="options">Die Konvertierungsoptionen.</param>
        /// <returns>true, falls die Entitätsinstanz inhaltlich angepasst wurde.</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (string.IsNullOrEmpty(_attributeType) || this._releaseBehaviour == null)
            {
                return false;
            }

            // Entities that are not element containers are left untouched.
            if (this._releaseBehaviour.IsElementContainer(entity.Type) == false)
            {
                return false;
            }

            var versions = this._releaseBehaviour.GetSubjacentVersionEntities(entity);
            if (versions == null)
            {
                return false;
            }

            IAttributeType attributeType = null;
            // If the type is not defined in the method, attributeType stays null, and values are
            // treated as non-HTML during concatenation.
            entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method).AttributeTypes.TryGetValue(_attributeType, out attributeType);

            // Each attribute of the type is handled against every version in turn, so writes
            // happen attribute by attribute.
            foreach (var attribute in entity.GetAttributes(this._attributeType.YieldThis(), null))
            {
                foreach (var version in versions)
                {
                    // The writability check looks at the origin attribute behind a proxy. A
                    // read-only auto attribute is logged at information level and skipped, once
                    // for each version.
                    var proxy = (attribute as AttributeProxy)?.OriginAttribute ?? attribute;

                    if (proxy is IAutoAttribute autoAttribute && autoAttribute.CanWrite == false)
                    {
                        options?.EventLog?.LogInformation(0, "CopyAttributeToVersion: Unable to write read only auto attribute '{AttributeType}' from entity '{Entity}' of type '{EntityType}' with OriginKey '{OriginKey}' to version of type '{VersionType}' with OriginKey '{VersionOriginKey}'. - Value: '{Value}'", attribute.Type, entity.TryGetDebuggingName(true), entity.GetEntityTypeDebuggingName(), entity.OriginKey, version.GetEntityTypeDebuggingName(), version.OriginKey, attribute.Value.ToString());
                        continue;
                    }

                    try
                    {
                        // Only MethodValidationException and ScalarValueRangeViolationException
                        // are swallowed for a single version; the loop then goes on with the next
                        // version.
                        this.CopyToVersion(entity, attribute, attributeType, version, options);
                    }
                    catch (Exception exception) when (exception is MethodValidationException || exception is ScalarValueRangeViolationException)
                    {
                        // MethodValidationException may occur in some special cases, e.g., general origin key (because of read-only)
                    }
                }
            }
            // Returns true whenever versions were found, even if the collection is empty or every
            // write was skipped.
            return true;
        }

        private void CopyToVersion(IEntity entity, IAttribute entityAttribute, IAttributeType attributeType, IEntity version, ConverterOptions options)
        {
            // Whether the version already has an attribute in the same culture decides between
            // concatenating, keeping and overwriting.
            if (version.GetAttribute(entityAttribute.Type, entityAttribute.Culture) != null)
            {
                if (this._preferStringConcatenation)
                {
                    // A format stored for the attribute's LCID takes precedence over the default
                    // format.
                    var format = _stringConcatenationFormatLolalizations.ContainsKey(entityAttribute.Culture.LCID) ? _stringConcatenationFormatLolalizations[entityAttribute.Culture.LCID] : _stringConcatenationFormat;
                    // Example: format "{0} / {1}", version value "A" and entity value "B" give "A
                    // / B". For HTML attributes, the exact UTF-16 XML declaration text is removed
                    // from the entity value before formatting.
                    string concatenatedValue = attributeType?.DataType != AttributeDataType.Html ? string.Format(format, version.GetAttributeValue<string>(entityAttribute.Type, entityAttribute.Culture), entityAttribute.Value.ToString()) : string.Format(format, version.GetAttributeValue<string>(entityAttribute.Type, entityAttribute.Culture), entityAttribute.Value.ToString().Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""));

                    version.SetAttributeValue(entityAttribute.Type, entityAttribute.Culture, concatenatedValue);
                    if (_logStringConcatenation)
                    {
                        options?.EventLog?.LogInformation(0, "CopyAttributeToVersion: Perform string concatenation for attribute '{AttributeType}' from entity '{Entity}' of type '{EntityType}' with OriginKey '{OriginKey}' and from version of type '{VersionType}' with OriginKey '{VersionType}'. - Concatenated value: '{Value}'", entityAttribute.Type, entity.TryGetDebuggingName(true), entity.GetEntityTypeDebuggingName(), entity.OriginKey, version.GetEntityTypeDebuggingName(), version.OriginKey, concatenatedValue);
                    }

                    // Returning here skips the plain copy, so PreventOverride has no effect while
                    // concatenation is on.
                    return;
                }

                // Without PreventOverride the plain copy below replaces the version's existing
                // value.
                if (_preventOverride)
                {
                    return;
                }
            }

            // Reached when the version has no attribute in this culture, or has one and
            // PreventOverride is off.
            version.SetAttributeValue(entityAttribute.Type, entityAttribute.Culture, entityAttribute.Value);
        }
    }
}
