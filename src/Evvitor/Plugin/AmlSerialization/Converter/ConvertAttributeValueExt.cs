/*
 * Rewrites the string values of one configured attribute type on an entity with a regex
 * replacement, either in place or by moving the result into another attribute type. The
 * constructor reads every setting once. Run walks the matching attributes and, when a target type
 * is configured, hands each rewritten value to TransferToTargetAttribute, whose result decides
 * whether the walk stops. An empty rewritten value deletes the target attribute instead of setting
 * it. Run returns true when any attribute was rewritten, set or deleted.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using CS = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// converts attribute value using regex, transfers result to different attribute if provided
    /// </summary>
    internal class ConvertAttributeValueExt : CS.CustomEntityOperationBase
    {
        private readonly string _attributeType;
        private readonly string _replacePattern;
        private readonly Regex _searchRegex;
        private readonly CultureInfo _toAttributeCulture;
        private readonly string _toAttributeType;

        public ConvertAttributeValueExt(CS.OperationSetting settings)
        {
            if (settings != null)
            {
                string searchPattern = settings.TryGetValue("SearchPattern", out var kvs) ? kvs.Value : string.Empty;
                _searchRegex = new Regex(searchPattern);
                _replacePattern = settings.TryGetValue("ReplacePattern", out kvs) ? kvs.Value : string.Empty;
                _attributeType = settings.TryGetValue("AttributeType", out kvs) ? kvs.Value : string.Empty;

                _toAttributeType = settings.TryGetValue("ToAttributeType", out kvs) ? kvs.Value : string.Empty;
                string toAttributeLcidStr = settings.TryGetValue("ToAttributeLcid", out kvs) ? kvs.Value : string.Empty;
                // The target culture is set only when ToAttributeLcid parses as an integer, e.g.
                // "1031" gives the culture with LCID 1031; otherwise it stays null and each source
                // attribute's own culture is used.
                _toAttributeCulture = !string.IsNullOrWhiteSpace(toAttributeLcidStr) && int.TryParse(toAttributeLcidStr,
                    out int toAttributeLcid) ? CultureInfo.GetCultureInfo(toAttributeLcid) : null;
            }
        }

        /// <summary>
        /// Returns true only when the value was written under the fixed target culture; deleting,
        /// or writing under the source culture, returns false.
        /// </summary>
        private static bool TransferToTargetAttribute(Base.Framework.IEntity entity, Base.Framework.IAttribute attr,
            string toAttributeType, CultureInfo toAttributeCulture, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (toAttributeCulture != null)
                {
                    entity.DeleteAttribute(entity.Storage, toAttributeType, toAttributeCulture);
                }
                else
                {
                    entity.DeleteAttribute(entity.Storage, toAttributeType, attr.Culture);
                }
            }
            else
            {
                if (toAttributeCulture != null)
                {
                    entity.SetAttributeValue(toAttributeType, toAttributeCulture, value);
                    return true;
                }
                else
                {
                    entity.SetAttributeValue(toAttributeType, attr.Culture, value);
                }
            }

            return false;
        }

        public override bool Run(Base.Framework.IEntity entity, CS.ConverterOptions options)
        {
            var returnValue = false;

            foreach (var attr in entity.GetAttributes(_attributeType.YieldThis()))
            {
                // Non-string and blank values are skipped, so they are neither rewritten nor
                // transferred.
                if (attr.Value is string stringValue && !string.IsNullOrWhiteSpace(stringValue))
                {
                    // References such as $1 in ReplacePattern insert captured groups, e.g. search
                    // "(\d+)mm" with replace "$1" turns "12mm" into "12".
                    stringValue = _searchRegex.Replace(stringValue, _replacePattern);

                    //transfer to different attribute (different value or different attribute type)
                    if (!string.IsNullOrWhiteSpace(_toAttributeType))
                    {
                        var transferSucceded =
                            ConvertAttributeValueExt.TransferToTargetAttribute(entity, attr, _toAttributeType, _toAttributeCulture, stringValue);

                        // The entity counts as changed even when the transfer only deleted the
                        // target attribute.
                        returnValue = true;

                        // With a fixed target culture every source attribute would write the same
                        // target, so only the first one is transferred; per-culture targets go on
                        // with the next attribute.
                        if (transferSucceded)
                        {
                            //row is transferred, break out of the loop!
                            break;
                        }
                        else
                        {
                            //row stays, skip to the end of loop to avoid dereferencing deleted attribute (.Value)
                            continue;
                        }
                    }
                    else
                    {
                        // An in-place rewrite counts as a change only when the regex actually
                        // altered the text.
                        if (!attr.Value.Equals(stringValue))
                        {
                            attr.Value = stringValue;
                            returnValue = true;
                        }
                    }
                }
            }
            return returnValue;
        }
    }
}
