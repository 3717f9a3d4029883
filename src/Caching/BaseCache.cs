/*
 * Declares the cache operations a back end uses. Each call takes a key or region and a CacheType
 * that picks the store, and Store and Expire also take CacheManager's ExpirationMode and a
 * timeout.
 */
using CacheManager.Core;
using System;

namespace VelraTro.Caching
{
    public abstract class BaseCache
    {
        public abstract bool Exist(string key, CacheType type, string region);

        public abstract void Expire(string key, CacheType type, string region, ExpirationMode mode, TimeSpan expiration);

        public abstract bool Remove(string key, CacheType type, string region);

        public abstract TValue Retrieve<TValue>(string key, CacheType type, string region);

        public abstract bool Store<TValue>(string key, TValue value, CacheType type, string region, ExpirationMode mode, TimeSpan expiration);

        public abstract void Flush(CacheType type, string region);
    }
}
