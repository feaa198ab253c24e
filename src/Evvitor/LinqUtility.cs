using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evvitor
{
    /// <summary>
    /// Null-tolerant helpers for sequences: a null sequence counts as empty.
    /// </summary>
    public static class LinqUtility
    {
        /// <summary>
        /// The sequence itself, or an empty one for null, so callers can enumerate without a check.
        /// </summary>
        public static IEnumerable<T> CheckNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// True for null or a sequence without elements.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static bool IsNotEmpty<T>(this IEnumerable<T> source)
        {
            return !IsEmpty(source);
        }

        /// <summary>
        /// True if the sequence holds exactly one element; stops reading after the second.
        /// </summary>
        public static bool One<T>(this IEnumerable<T> source)
        {
            return source != null && source.Take(2).Count() == 1;
        }

        /// <summary>
        /// True if exactly one element of the sequence matches the predicate.
        /// </summary>
        public static bool One<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source != null && source.Where(predicate).Take(2).Count() == 1;
        }

        /// <summary>
        /// True for null, an empty sequence or one with a single element.
        /// </summary>
        public static bool OneOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || source.Take(2).Count() < 2;
        }

        /// <summary>
        /// The elements that are not null; a null sequence gives an empty one.
        /// </summary>
        public static IEnumerable<T> ExcludeNullValues<T>(this IEnumerable<T> source)
        {
            return source.CheckNull().Where(x => x != null);
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source)
        {
            return new HashSet<T>(source.CheckNull());
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T> comparer)
        {
            return new HashSet<T>(source.CheckNull(), comparer);
        }

        /// <summary>
        /// A read-only copy of the sequence; a null sequence gives an empty one.
        /// </summary>
        public static ReadOnlyCollection<T> AsReadOnly<T>(this IEnumerable<T> source)
        {
            return new ReadOnlyCollection<T>(source.CheckNull().ToList());
        }

        /// <summary>
        /// A read-only view of the dictionary.
        /// </summary>
        public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            return new ReadOnlyDictionary<TKey, TValue>(dictionary);
        }

        /// <summary>
        /// The first element that is a <typeparamref name="TResult"/>, or null.
        /// </summary>
        public static TResult FindFirst<T, TResult>(this IEnumerable<T> source) where TResult : class, T
        {
            return source.CheckNull().OfType<TResult>().FirstOrDefault();
        }

        /// <summary>
        /// A dictionary of the elements by key; with <paramref name="overwriteDuplicates"/> a later
        /// element replaces an earlier one of the same key, otherwise a repeated key throws.
        /// </summary>
        public static Dictionary<TKey, T> ToDictionary<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, bool overwriteDuplicates)
        {
            return source.ToDictionary(keySelector, x => x, overwriteDuplicates);
        }

        public static Dictionary<TKey, TValue> ToDictionary<T, TKey, TValue>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<T, TValue> valueSelector, bool overwriteDuplicates)
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (var item in source.CheckNull())
            {
                if (overwriteDuplicates)
                {
                    result[keySelector(item)] = valueSelector(item);
                }
                else
                {
                    result.Add(keySelector(item), valueSelector(item));
                }
            }

            return result;
        }

        /// <summary>
        /// The sequence with the item added at its end, unless the sequence already holds it.
        /// </summary>
        public static IEnumerable<T> AppendUnique<T>(this IEnumerable<T> source, T item)
        {
            var list = source.CheckNull().ToList();
            if (!list.Contains(item))
            {
                list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// A copy of the array with the element at the index replaced; a shorter (or null) array
        /// is lengthened to hold it.
        /// </summary>
        public static T[] ReplaceAt<T>(this T[] source, int index, T value)
        {
            var result = new T[Math.Max(source?.Length ?? 0, index + 1)];
            source?.CopyTo(result, 0);
            result[index] = value;
            return result;
        }

        /// <summary>
        /// The elements with distinct keys, each key's first element in the order of the sequence.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source.CheckNull())
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// True when the sequence has elements and all of them match; an empty (or null) sequence gives false.
        /// </summary>
        public static bool AllExisting<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var any = false;
            foreach (var item in source.CheckNull())
            {
                if (!predicate(item))
                {
                    return false;
                }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The first element that matches, if there is one.
        /// </summary>
        public static bool TryGetFirst<T>(this IEnumerable<T> source, Func<T, bool> predicate, out T first)
        {
            foreach (var item in source.CheckNull())
            {
                if (predicate(item))
                {
                    first = item;
                    return true;
                }
            }
            first = default;
            return false;
        }

        /// <summary>
        /// The first element, or the given value for an empty (or null) sequence.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> source, T defaultValue)
        {
            return source.TryGetFirst(out var first) ? first : defaultValue;
        }

        /// <summary>
        /// The first element, if the sequence has one.
        /// </summary>
        public static bool TryGetFirst<T>(this IEnumerable<T> source, out T first)
        {
            return source.TryGetFirst(_ => true, out first);
        }

        /// <summary>
        /// The position of the first element equal to the value, if the sequence holds one; -1 otherwise.
        /// </summary>
        public static bool TryGetIndex<T>(this IEnumerable<T> source, T value, out int index)
        {
            index = 0;
            foreach (var item in source)
            {
                if (EqualityComparer<T>.Default.Equals(item, value))
                {
                    return true;
                }
                index++;
            }
            index = -1;
            return false;
        }

        /// <summary>
        /// The values of the keys that the dictionary holds, in the order of the keys; missing keys are skipped.
        /// </summary>
        public static IEnumerable<TValue> TryGetValues<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
        {
            if (dictionary == null)
            {
                yield break;
            }
            foreach (var key in keys.CheckNull())
            {
                if (key != null && dictionary.TryGetValue(key, out var value))
                {
                    yield return value;
                }
            }
        }

        public static IEnumerable<TValue> TryGetValues<TKey, TValue>(this IEnumerable<TKey> keys, IDictionary<TKey, TValue> dictionary)
        {
            return dictionary.TryGetValues(keys);
        }

        /// <summary>
        /// The runs of elements between the separators (elements of type <typeparamref name="TSeparator"/>), which are
        /// left out; empty runs are kept, so "a | | b" gives three runs.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T, TSeparator>(this IEnumerable<T> source) where TSeparator : T
        {
            var run = new List<T>();
            foreach (var item in source.CheckNull())
            {
                if (item is TSeparator)
                {
                    yield return run;
                    run = new List<T>();
                }
                else
                {
                    run.Add(item);
                }
            }
            yield return run;
        }
    }
}
