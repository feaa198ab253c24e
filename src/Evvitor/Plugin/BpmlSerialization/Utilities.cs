/*
 * Extension helper that reads an entity attribute in a given culture and returns its value as
 * text, or an empty string when the attribute is absent, so callers can use the result without a
 * null check.
 */
using Evvitor.Base.Framework;
using System.Globalization;

namespace Evvitor.Plugin.BpmlSerialization
{
    public static class Utilities
    {
        public static string GetAttributeValueString(this IEntity entity, string type, CultureInfo culture)
        {
            IAttribute attribute = entity.GetAttribute(type, culture);
            if (attribute != null)
            {
                return attribute.Value.ToString();
            }
            return "";
        }

        public static class AttributeTypes
        {
            /// <summary>
            /// Same attribute type text the exporter passes for names in file names and log
            /// messages.
            /// </summary>
            public const string Name = "AT_NAME";
        }

        public static class Prefixes
        {
            public const string Condition = "Condition";
        }
    }
}
