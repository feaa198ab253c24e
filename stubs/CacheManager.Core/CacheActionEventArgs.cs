// Stands in for CacheActionEventArgs of CacheManager.Core: the key an OnAdd/OnRemove event is about.
using System;

namespace CacheManager.Core
{
    public class CacheActionEventArgs : EventArgs
    {
        public CacheActionEventArgs(string key, string region)
        {
            Key = key;
            Region = region;
        }

        public string Key { get; }

        public string Region { get; }
    }
}
