// Stands in for ICacheManager<T> of CacheManager.Core: the members the code calls.
using System;

namespace CacheManager.Core
{
    public interface ICacheManager<TCacheValue> : IDisposable
    {
        event EventHandler<CacheActionEventArgs> OnAdd;

        event EventHandler<CacheActionEventArgs> OnRemove;

        TCacheValue Get(string key);

        TCacheValue GetOrAdd(string key, Func<string, TCacheValue> valueFactory);

        bool Exists(string key);

        bool Remove(string key);
    }
}
