/*
 * Moves over-long text of one configured attribute type into a target attribute type, and can
 * shorten the source text with an ellipsis. The constructor reads the settings once. Run checks
 * that the source and target types are set, unwraps an entity proxy to its origin entity, and
 * passes that entity to the PerformCopy overload that picks attributes either by the configured
 * LCIDs or by type alone. Each picked attribute then goes to the second overload, which compares
 * its string length with the limit and writes the values. A validation error on one attribute is
 * logged and does not stop the others.
 */
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

using static Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer.ApplicationLayerStorage;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class CopyAttributeOnLimitOverflow : CustomEntityOperationBase
    {
        /// <summary>
        /// Prefix put in front of every error message this operation logs.
        /// </summary>
        private static string GROUP__COPY_ATTRIBUTE_ON_LIMIT_OVERFLOW = "Copy attribute on limit overflow";

        /// <summary>
        /// Composite format filled with the attribute type, LCID, entity debugging name, entity
        /// type and origin key, in that order.
        /// </summary>
        private static string MESSAGE__ATTRIBUTE_TYPE_NOT_VALID_FOR_ENTITY = "Attribute of type '{0}' in language '{1}' not valid for entity '{2} of type '{3}' with origin key '{4}'.";

        private AmlOperationSetting _settings;

        /// <summary>
        /// Empty when the AttributeLcids setting is absent, which makes PerformCopy take every
        /// attribute of the type instead of specific cultures.
        /// </summary>
        private readonly IEnumerable<int> _attributeLcids;

        private readonly string _attributeType;

        /// <summary>
        /// Zero when the setting is absent; a value of zero or less makes the length check return
        /// false without writing anything.
        /// </summary>
        private readonly int _maximumTextLength;

        private readonly string _targetAttributeType;

        /// <summary>
        /// Defaults to true when the UseEllipsisPoints setting is absent.
        /// </summary>
        private readonly bool _useEllipsisPoints;

        public CopyAttributeOnLimitOverflow(AmlOperationSetting settings)
        {
            _settings = settings;

            // With null settings all fields keep their defaults, so Run stops at the attribute
            // type check and returns false.
            if (_settings != null)
            {
                if (!_settings.TryGetValue("AttributeLcids", out var lcidSetting))
                {
                    var lcids = new List<int>();
                    _attributeLcids = lcids;
                }
                else
                {
                    _attributeLcids = lcidSetting.GetValues<int>();
                }
                _attributeType = _settings.TryGetValue("AttributeType", out var attributeTypeSetting) ? attributeTypeSetting.GetValue<string>() : string.Empty;
                _targetAttributeType = _settings.TryGetValue("TargetAttributeType", out var targetAttributeTypeSetting) ? targetAttributeTypeSetting.GetValue<string>() : string.Empty;
                _maximumTextLength = _settings.TryGetValue("MaximumTextLength", out var maximumTextLengthSetting) ? maximumTextLengthSetting.GetValue<int>() : 0;
                _useEllipsisPoints = _settings.TryGetValue("UseEllipsisPoints", out var useEllipsisPointsSetting) ? useEllipsisPointsSetting.GetValue<bool>() : true;
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (string.IsNullOrWhiteSpace(_attributeType))
            {
                options?.EventLog?.LogError(0, GROUP__COPY_ATTRIBUTE_ON_LIMIT_OVERFLOW + " Attribute type not specified!");
                return false;
            }

            if (string.IsNullOrWhiteSpace(_targetAttributeType))
            {
                options?.EventLog?.LogError(0, GROUP__COPY_ATTRIBUTE_ON_LIMIT_OVERFLOW + " Target attribute type not specified!");
                return false;
            }

            // Writes go to the origin entity behind a proxy; an entity that is not a proxy is used
            // as it is.
            var originEntity = (entity as EntityProxy)?.OriginEntity ?? entity;
            return PerformCopy(originEntity, options);
        }

        private bool PerformCopy(IEntity entity, ConverterOptions options)
        {
            var entityChanged = false;

            // Each configured LCID becomes a culture, and only that culture's attribute is read; a
            // culture without an attribute yields null, which the overload reports as unchanged.
            if (_attributeLcids.IsNotEmpty())
            {
                foreach (var attributeLcid in _attributeLcids)
                {
                    try
                    {
                        var attributeCulture = System.Globalization.CultureInfo.GetCultureInfo(attributeLcid);
                        var attribute = entity.GetAttribute(_attributeType, attributeCulture);
                        entityChanged |= PerformCopy(entity, attribute, options);
                    }
                    catch (MethodValidationException exception)
                    {
                        options?.EventLog?.LogError(0, GROUP__COPY_ATTRIBUTE_ON_LIMIT_OVERFLOW + " (" + exception.Message + "): " + MESSAGE__ATTRIBUTE_TYPE_NOT_VALID_FOR_ENTITY, _attributeType, attributeLcid, entity.GetDebuggingName(true), entity.Type, entity.OriginKey);
                    }
                }
            }
            else
            {
                // Without LCIDs, all attributes of the type are read, each with its own culture,
                // and collected into a list before any value is written.
                var attributes = entity.GetAttributes(this._attributeType.YieldThis(), null).ToArrayList();
                foreach (IAttribute attribute in attributes)
                {
                    try
                    {
                        entityChanged |= PerformCopy(entity, attribute, options);
                    }
                    catch (MethodValidationException exception)
                    {
                        options?.EventLog?.LogError(0, GROUP__COPY_ATTRIBUTE_ON_LIMIT_OVERFLOW + " (" + exception.Message + "): " + MESSAGE__ATTRIBUTE_TYPE_NOT_VALID_FOR_ENTITY, _attributeType, attribute.Culture.LCID, entity.GetDebuggingName(true), entity.Type, entity.OriginKey);
                    }
                }
            }

            // Returns true when any attribute was processed as changed.
            return entityChanged;
        }

        private bool PerformCopy(IEntity entity, IAttribute attribute, ConverterOptions options)
        {
            if (attribute == null)
            {
                return false;
            }
            var value = attribute.Value;

            if (value is string textValue)
            {
                // The method returns true for any string once a positive limit is set, whether or
                // not the text was longer than the limit.
                if (_maximumTextLength > 0)
                {
                    if (textValue.Length > _maximumTextLength)
                    {
                        // The full text is copied into the target type in the same culture as the
                        // source. Example: with limit 10, a 15-character text puts all 15
                        // characters into the target attribute.
                        entity.SetAttributeValue(_targetAttributeType, attribute.Culture, textValue);
                        if (_useEllipsisPoints)
                        {
                            // Keeps the limit minus one characters plus the ellipsis, so the
                            // shortened source is exactly the limit long: with limit 10 it becomes
                            // 9 characters and "…". Without ellipsis points the source text stays
                            // unchanged.
                            entity.SetAttributeValue(attribute.Type, attribute.Culture, string.Concat(textValue.Substring(0, _maximumTextLength - 1), "…"));
                        }
                    }

                    return true;
                }
            }
            else
            {
                // Values that are not strings are reported; a null value is reported as "null".
                options?.EventLog?.LogError(0, GROUP__COPY_ATTRIBUTE_ON_LIMIT_OVERFLOW + " Attribute limit undefined or attribute value type (" + (value?.GetType().Name ?? "null") + ") limit check not supported!");
                return false;
            }

            // Reached for a string when no positive limit is set; nothing is written or logged.
            return false;
        }
    }
}
