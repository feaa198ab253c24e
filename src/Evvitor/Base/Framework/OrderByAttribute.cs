/*
 * Describes one sort key by attribute name and direction, and parses comma-separated order-by text
 * into such keys. ParseOne resolves each name against the method's attribute types, first by API
 * name and then by plain name, and copies the data type and culture flag from the match. Unknown
 * names yield null, and ParseAll drops them. The shared comparer treats two keys as equal when
 * their attribute names match ignoring case, whatever their direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    public class OrderByAttribute
    {
        private static OrderByAttributeComparer _comparer = new OrderByAttributeComparer();

        public OrderByAttribute(string attributeType, bool ascending = true, AttributeDataType dataType = AttributeDataType.Unknown, bool isInvariantCulture = false)
        {
            AttributeType = attributeType;
            Ascending = ascending;
            DataType = dataType;
            IsInvariantCulture = isInvariantCulture;
        }

        /// <summary>
        /// Reads Name, DataType and IsInvariantCulture from attributeType, so it must not be null.
        /// </summary>
        public OrderByAttribute(IAttributeType attributeType, bool ascending) : this(attributeType.Name, ascending, attributeType.DataType, attributeType.IsInvariantCulture)
        {
        }

        public static IEqualityComparer<OrderByAttribute> Comparer
        {
            get
            {
                return _comparer;
            }
        }

        public bool Ascending { get; }

        public string AttributeType { get; }

        public AttributeDataType DataType { get; }

        public bool IsInvariantCulture { get; }

        public static IEnumerable<OrderByAttribute> ParseAll(ContextToken token, string orderByExpression)
        {
            if (token == null || string.IsNullOrWhiteSpace(orderByExpression))
            {
                return Enumerable.Empty<OrderByAttribute>();
            }
            // Empty segments from doubled commas are removed, so "Name desc,,Age" yields two
            // segments. Select is deferred, so the attribute lookups run each time the result is
            // enumerated.
            var list = orderByExpression.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return list.Select(x => OrderByAttribute.ParseOne(token, x)).ExcludeNullValues();
        }

        public static OrderByAttribute ParseOne(ContextToken token, string orderByExpression)
        {
            if (token == null || string.IsNullOrWhiteSpace(orderByExpression))
            {
                return null;
            }
            // After trimming, the direction word is taken from after the last space. "Name desc"
            // splits into "Name" and "desc". With no space, the whole text is the name. For "Due
            // Date" with no suffix, the name looked up is "Due".
            orderByExpression = orderByExpression.Trim();
            var indexOf = orderByExpression.LastIndexOf(' ');
            var attrName = indexOf < 0 ? orderByExpression : orderByExpression.Substring(0, indexOf);
            IAttributeType attrType;
            // API names are tried before plain names; if neither dictionary holds the name, the
            // entry yields null.
            if (!token.Context.Method.AttributeTypesByApiName.TryGetValue(attrName, out attrType) && !token.Context.Method.AttributeTypes.TryGetValue(attrName, out attrType))
            {
                return null;
            }
            // Any suffix other than "desc", in any case, means ascending; this includes "asc" and
            // unknown words.
            var ascending = indexOf < 0 || !orderByExpression.Substring(indexOf + 1).Equals("desc", StringComparison.OrdinalIgnoreCase);
            return new OrderByAttribute(attrType, ascending);
        }

        private class OrderByAttributeComparer : IEqualityComparer<OrderByAttribute>
        {
            public bool Equals(OrderByAttribute x, OrderByAttribute y)
            {
                // Only the attribute name counts, ignoring case: "name" ascending equals "Name"
                // descending. Two null keys compare equal.
                return StringComparer.OrdinalIgnoreCase.Equals(x?.AttributeType, y?.AttributeType);
            }

            public int GetHashCode(OrderByAttribute obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.AttributeType);
            }
        }
    }
}
