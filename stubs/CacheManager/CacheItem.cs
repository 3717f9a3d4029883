// Stand-in for CacheManager.Core, which no registry here serves.
using System;

namespace CacheManager.Core
{
    public class CacheItem<T>
    {
        public CacheItem(string key, T value, ExpirationMode expiration, TimeSpan timeout)
            : this(key, null, value, expiration, timeout)
        {
        }

        /// <summary>
        /// A null key or value is accepted here, while CacheManager's CacheItem throws on them.
        /// </summary>
        public CacheItem(string key, string region, T value, ExpirationMode expiration, TimeSpan timeout)
        {
            Key = key;
            Region = region;
            Value = value;
            ExpirationMode = expiration;
            ExpirationTimeout = timeout;
        }

        public string Key { get; }

        public string Region { get; }

        public T Value { get; }

        public ExpirationMode ExpirationMode { get; }

        public TimeSpan ExpirationTimeout { get; }
    }
}
