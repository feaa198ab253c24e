using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor
{
    public static class DictionaryUtility
    {
        /// <summary>
        /// Provides a default implementation for non-concurrent dictionary
        /// Extends default ConcurrentDictionary::GetOrAdd.
        /// Adds a key/value pair to the dictionary if the key does not already exist.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">Value type</typeparam>
        /// <param name="dictionary">Underlying collection</param>
        /// <param name="key">Key value</param>
        /// <param name="valueFactory">Factory for value that is called if the key does not exist</param>
        /// <returns>Existing value or new value of the <paramref name="valueFactory"/></returns>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (dictionary is null)
                throw new ParameterException(nameof(dictionary), nameof(GetOrAdd));
            // Concurrent types get their own atomic GetOrAdd, so the null checks below apply only
            // to other dictionaries.
            if (dictionary is System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> concurrentDictionary)
                return concurrentDictionary.GetOrAdd(key, valueFactory);
            if (dictionary is ThreadsafeDictionary<TKey, TValue> threadsafeDictionary)
                return threadsafeDictionary.GetOrAdd(key, valueFactory);
            if (key is null)
                throw new ParameterException(nameof(key), nameof(GetOrAdd));
            if (valueFactory is null)
                throw new ParameterException(nameof(valueFactory), nameof(GetOrAdd));

            // Not atomic: a check followed by an add, so concurrent callers on a plain dictionary
            // can race and one Add can throw.
            if (!dictionary.ContainsKey(key))
                dictionary.Add(key, valueFactory(key));

            // Reads back through the indexer instead of returning the factory value, so the stored
            // value is what comes back.
            return dictionary[key];
        }

        /// <summary>
        /// Provides a default implementation for non-concurrent dictionary
        /// Extends default ConcurrentDictionary::GetOrAdd.
        /// Adds a key/value pair to the dictionary if the key does not already exist.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">Value type</typeparam>
        /// <param name="dictionary">Underlying collection</param>
        /// <param name="key">Key value</param>
        /// <param name="value">The key value to be added, if it does not already exist</param>
        /// <returns>Existing value or new `value`</returns>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // No null check on key here; a plain dictionary throws its own exception for a null
            // key.
            if (dictionary is null)
                throw new ParameterException(nameof(dictionary), nameof(GetOrAdd));
            if (dictionary is System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> concurrentDictionary)
                return concurrentDictionary.GetOrAdd(key, value);
            if (dictionary is ThreadsafeDictionary<TKey, TValue> threadsafeDictionary)
                return threadsafeDictionary.GetOrAdd(key, value);

            // The given value is discarded when the key already exists, and the existing value is
            // returned.
            if (!dictionary.ContainsKey(key))
                dictionary.Add(key, value);

            return dictionary[key];
        }

        /// <summary>
        /// Provides a default implementation for non-concurrent dictionary
        /// Extends default ConcurrentDictionary::TryAdd.
        /// Attempts to add a key/value pair to the dictionary if the key does not already exist.
        /// Returns true if the key/value pair is added to the dictionary successfully; false, if the key already exists."/>.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">Value type</typeparam>
        /// <param name="dictionary">Underlying collection</param>
        /// <param name="key">Key value</param>
        /// <param name="value">The key value to be added, if it does not already exist</param>
        /// <returns>Returns true if the key/value pair is added to the dictionary successfully; false, if the key already exists.</returns>
        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary is null)
                throw new ParameterException(nameof(dictionary), nameof(TryAdd));
            if (dictionary is System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> concurrentDictionary)
                return concurrentDictionary.TryAdd(key, value);
            if (dictionary is ThreadsafeDictionary<TKey, TValue> threadsafeDictionary)
                return threadsafeDictionary.TryAdd(key, value);
            // Check and add are two steps, so this is only atomic for the concurrent types handled
            // above.
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Provides a default implementation for non-concurrent dictionary
        /// Extends default ConcurrentDictionary::TryRemove.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">Value type</typeparam>
        /// <param name="dictionary">Underlying collection</param>
        /// <param name="key">Key value</param>
        /// <returns>True of the key is removed, otherwise false.</returns>
        public static bool TryRemove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary is null)
                throw new ParameterException(nameof(dictionary), nameof(TryRemove));
            if (dictionary is System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> concurrentDictionary)
                return concurrentDictionary.TryRemove(key, out TValue _);
            if (dictionary is ThreadsafeDictionary<TKey, TValue> threadsafeDictionary)
                return threadsafeDictionary.TryRemove(key, out TValue _);
            // Returns false for a missing key; the removed value is not returned.
            return dictionary.Remove(key);
        }

        /// <summary>
        /// The value of the key, or the default value when the dictionary, the key or its entry is missing.
        /// </summary>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary is null || key == null)
                return default;
            return dictionary.TryGetValue(key, out var value) ? value : default;
        }
    }
}
