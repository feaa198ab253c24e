/*
 * Sorts entities by handing both of them to a caller-supplied expression, together with a callback
 * that compares one attribute. The callback reads attribute values through StorageUtility and
 * compares them as IComparable. Its isAscending flag controls both the direction and where missing
 * values go. Null entities always sort last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor;
using StorageUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public class EntityComparer : IComparer<IEntity>
    {
        /// <summary>
        /// The expression picks which attributes to compare and in what order, calling the callback
        /// with optional accessor entities, an attribute key, a culture and a direction.
        /// </summary>
        private readonly Func<IEntity, IEntity, Func<IEntity, IEntity, string, CultureInfo, bool, int>, int> _expression;

        public EntityComparer(Func<IEntity, IEntity, Func<IEntity, IEntity, string, CultureInfo, bool, int>, int> expression)
        {
            _expression = expression;
        }

        public int Compare(IEntity x, IEntity y)
        {
            if ((x == null && y == null) || x == y)
            {
                return 0;
            }
            if (x == null)
            {
                return 1; // nulls last
            }
            if (y == null)
            {
                return -1; // null last
            }
            return _expression(x, y, (xAccessor, yAccessor, attributeKey, culture, isAscending) =>
            {
                // A null accessor falls back to the entity being compared.
                var x1 = StorageUtility.GetAttributeValue(xAccessor ?? x, attributeKey, culture);
                var y1 = StorageUtility.GetAttributeValue(yAccessor ?? y, attributeKey, culture);

                var xp = x1 as IComparable;
                var yc = y1 as IComparable;

                // Values that are not IComparable count as missing. Missing values go last when
                // ascending and first when descending.
                if (xp == null && yc == null)
                {
                    return 0;
                }
                if (xp == null)
                {
                    return isAscending ? 1 : -1;
                }
                if (yc == null)
                {
                    return isAscending ? -1 : 1;
                }

                var result = xp.CompareTo(yc);
                if (result == 0)
                {
                    return 0;
                }

                // For example, a CompareTo result of 1 with isAscending false becomes -1.
                return isAscending ? result : -1 * result;
            });
        }
    }
}
