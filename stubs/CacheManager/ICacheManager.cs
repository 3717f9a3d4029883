// Stand-in for CacheManager.Core, which no registry here serves.
using System;

namespace CacheManager.Core
{
    /// <summary>
    /// This declares only part of CacheManager's interface; the library's also has Add, Put, Update
    /// and events.
    /// </summary>
    public interface ICacheManager<T>
    {
        bool Exists(string key);

        bool Exists(string key, string region);

        void Expire(string key, ExpirationMode mode, TimeSpan timeout);

        void Expire(string key, string region, ExpirationMode mode, TimeSpan timeout);

        T Get(string key);

        T Get(string key, string region);

        bool Remove(string key);

        bool Remove(string key, string region);

        void Clear();

        void ClearRegion(string region);

        bool TryGetOrAdd(string key, Func<string, T> valueFactory, out T value);

        bool TryGetOrAdd(string key, string region, Func<string, string, T> valueFactory, out T value);

        bool TryGetOrAdd(string key, Func<string, CacheItem<T>> itemFactory, out CacheItem<T> item);

        bool TryGetOrAdd(string key, string region, Func<string, string, CacheItem<T>> itemFactory, out CacheItem<T> item);
    }
}
