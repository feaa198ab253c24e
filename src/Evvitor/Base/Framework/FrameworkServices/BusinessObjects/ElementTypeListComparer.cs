/*
 * Treats two element type sequences as equal when they have the same length and equal elements in
 * the same order. Null is never equal to anything, not even to null.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ElementTypeListComparer : IEqualityComparer<IEnumerable<ElementType>>
    {
        public bool Equals(IEnumerable<ElementType> x, IEnumerable<ElementType> y)
        {
            if (x == null || y == null)
            {
                return false;
            }

            return x.Count() == y.Count() &&
                   x.TakeWhile((s, i) => y.ElementAt(i) == s).Count() == x.Count();
        }

        public int GetHashCode(IEnumerable<ElementType> obj)
        {
            // Every sequence hashes to 0, so hashed collections decide by Equals alone.
            return 0;
        }
    }
}
