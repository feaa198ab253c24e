/*
 * Decides whether an attribute value counts as empty according to its data type. The overloads for
 * an attribute type and for an attribute both reduce to the data-type overload, except that a
 * calculated attribute answers from its own IsEmpty flag.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Contains Attribute specific utility methods.
    /// </summary>
    public static class AttributeUtility
    {
        public static bool IsEmpty(this IAttributeType attributeType, object value)
        {
            return IsEmpty(attributeType.DataType, value);
        }

        public static bool IsEmpty(this IAttribute attribute)
        {
            if (attribute is CalculatedAttribute calculatedAttribute)
            {
                return calculatedAttribute.IsEmpty;
            }
            // A null attribute counts as empty; otherwise the data type stored for the attribute
            // decides.
            return attribute == null || IsEmpty(StorageUtility.GetAttributeDataType(attribute), attribute.Value);
        }

        public static bool IsEmpty(this AttributeDataType attributeDataType, object value)
        {
            if (value == null)
            {
                return true;
            }
            // Past the null check, the numeric, boolean, date and time types, ConstNameReturn and
            // any unlisted type are never empty.
            switch (attributeDataType)
            {
                case AttributeDataType.Boolean:
                case AttributeDataType.Integer:
                case AttributeDataType.Float:
                case AttributeDataType.Date:
                case AttributeDataType.Time:
                case AttributeDataType.Timespan:
                case AttributeDataType.Timestamp:
                    return false;
                case AttributeDataType.MultiLineText:
                case AttributeDataType.SingleLineText:
                    // Text values must be strings, since the cast throws otherwise;
                    // whitespace-only text counts as empty.
                    return string.IsNullOrWhiteSpace((string)value);
                case AttributeDataType.SelectionValue:
                    return string.IsNullOrWhiteSpace(value.ToString());
                case AttributeDataType.CombinedValue:
                    return (!(value is CombinedValue));
                case AttributeDataType.ConstNameReturn:
                    return false;
                case AttributeDataType.LinkedEntity:
                case AttributeDataType.Related:
                    // Pipe characters at either end are trimmed first, so "||" is empty while
                    // "|a|" is not.
                    return (string.IsNullOrWhiteSpace(((string)value).Trim(new[] { '|' })));
                case AttributeDataType.LinksValue:
                    LinksValue linksValue = StorageUtility.ToLinksValue(value);
                    return linksValue.Links.IsEmpty();
                // Only an empty sequence of strings or of ISelectableValue counts as empty; any
                // other non-null object counts as filled.
                case AttributeDataType.MultiSelectionValue:
                    IEnumerable<string> stringValues = value as IEnumerable<string>;
                    if (stringValues != null && stringValues.IsEmpty())
                    {
                        return true;
                    }
                    else
                    {
                        IEnumerable<ISelectableValue> choicesValues = value as IEnumerable<ISelectableValue>;
                        return (choicesValues != null && choicesValues.IsEmpty());
                    }
                // An empty div with either XML declaration counts as empty, as does
                // whitespace-only text.
                case AttributeDataType.Html:
                    return ("<?xml version=\"1.0\" encoding=\"utf-8\"?><div></div>".Equals(value))
                        || ("<?xml version=\"1.0\" encoding=\"utf-16\"?><div></div>".Equals(value))
                        || string.IsNullOrWhiteSpace((string)value);
                default:
                    return (false);
            }
        }


    }
}
