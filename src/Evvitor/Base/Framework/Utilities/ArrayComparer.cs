/*
 * Lets arrays serve as dictionary or grouping keys: two arrays match when they have the same
 * length and pairwise equal elements under the element comparer, and equal arrays hash alike
 * because the hash folds in each element's hash in order.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// Compares arrays by their elements in order instead of by reference, e.g. for grouping by
    /// several attribute values at once.
    /// </summary>
    public class ArrayComparer<T> : IEqualityComparer<T[]>
    {
        private readonly IEqualityComparer<T> _elementComparer;

        public ArrayComparer()
            : this(EqualityComparer<T>.Default)
        {
        }

        public ArrayComparer(IEqualityComparer<T> elementComparer)
        {
            // A null comparer falls back to the default, so the field is never null.
            _elementComparer = elementComparer ?? EqualityComparer<T>.Default;
        }

        public bool Equals(T[] x, T[] y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            // Reached only when the references differ, so null against an array, or unequal
            // lengths, cannot match.
            if (x == null || y == null || x.Length != y.Length)
            {
                return false;
            }

            for (var i = 0; i < x.Length; i++)
            {
                if (!_elementComparer.Equals(x[i], y[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(T[] obj)
        {
            if (obj == null)
            {
                return 0;
            }

            unchecked
            {
                var hash = 17;
                foreach (var item in obj)
                {
                    // Null elements add 0 without calling the comparer. For example, {1, 2} with
                    // default int hashes gives 17*31+1 = 528, then 528*31+2 = 16370, while {2, 1}
                    // gives 16400. Overflow wraps silently inside unchecked.
                    hash = hash * 31 + (item == null ? 0 : _elementComparer.GetHashCode(item));
                }

                return hash;
            }
        }
    }
}
