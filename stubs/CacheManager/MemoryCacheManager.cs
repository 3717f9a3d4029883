// Stand-in for CacheManager.Core, which no registry here serves: a cache manager over the one
// IMemoryCache of the service provider, so managers of every T see the same entries.
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using System;
using System.Threading;

namespace CacheManager.Core
{
    public class MemoryCacheManager<T> : ICacheManager<T>
    {
        private readonly IMemoryCache _cache;

        public MemoryCacheManager(IMemoryCache cache)
        {
            _cache = cache;
        }

        public bool Exists(string key) => Exists(key, null);

        public bool Exists(string key, string region) => Find(key, region) != null;

        public void Expire(string key, ExpirationMode mode, TimeSpan timeout) => Expire(key, null, mode, timeout);

        public void Expire(string key, string region, ExpirationMode mode, TimeSpan timeout)
        {
            var item = Find(key, region);
            if (item != null)
            {
                Put(new CacheItem<object>(key, region, item.Value, mode, timeout));
            }
        }

        public T Get(string key) => Get(key, null);

        // A value stored as another type throws, as a failed deserialize would.
        public T Get(string key, string region)
        {
            var item = Find(key, region);
            return item == null ? default(T) : (T)item.Value;
        }

        public bool Remove(string key) => Remove(key, null);

        public bool Remove(string key, string region)
        {
            var found = Exists(key, region);
            _cache.Remove((region, key));
            return found;
        }

        public void Clear() => ((MemoryCache)_cache).Clear();

        public void ClearRegion(string region)
        {
            if (_cache.TryGetValue(Tuple.Create(region), out CancellationTokenSource source))
            {
                _cache.Remove(Tuple.Create(region));
                source.Cancel();
            }
        }

        public bool TryGetOrAdd(string key, Func<string, T> valueFactory, out T value)
            => TryGetOrAdd(key, null, (k, _) => valueFactory(k), out value);

        public bool TryGetOrAdd(string key, string region, Func<string, string, T> valueFactory, out T value)
        {
            var result = TryGetOrAdd(key, region, (k, r) => new CacheItem<T>(k, r, valueFactory(k, r), ExpirationMode.Default, TimeSpan.Zero), out CacheItem<T> item);
            value = item.Value;
            return result;
        }

        public bool TryGetOrAdd(string key, Func<string, CacheItem<T>> itemFactory, out CacheItem<T> item)
            => TryGetOrAdd(key, null, (k, _) => itemFactory(k), out item);

        // An existing entry is handed back and never overwritten.
        public bool TryGetOrAdd(string key, string region, Func<string, string, CacheItem<T>> itemFactory, out CacheItem<T> item)
        {
            var found = Find(key, region);
            if (found != null)
            {
                item = new CacheItem<T>(key, region, (T)found.Value, found.ExpirationMode, found.ExpirationTimeout);
                return true;
            }

            item = itemFactory(key, region);
            Put(new CacheItem<object>(item.Key, item.Region, item.Value, item.ExpirationMode, item.ExpirationTimeout));
            // This is always true here, and a factory returning null fails at item.Key, while
            // CacheManager returns false when the factory yields null.
            return true;
        }

        private CacheItem<object> Find(string key, string region) => _cache.Get<CacheItem<object>>((region, key));

        // Default and None keep no expiry; a region's entries share the token that ClearRegion cancels.
        private void Put(CacheItem<object> item)
        {
            var options = new MemoryCacheEntryOptions();
            // Default gets no expiry here, while in CacheManager it takes the expiration
            // configured for the cache handle.
            if (item.ExpirationMode == ExpirationMode.Absolute)
            {
                options.AbsoluteExpirationRelativeToNow = item.ExpirationTimeout;
            }
            else if (item.ExpirationMode == ExpirationMode.Sliding)
            {
                options.SlidingExpiration = item.ExpirationTimeout;
            }

            if (item.Region != null)
            {
                var source = _cache.GetOrCreate(Tuple.Create(item.Region), _ => new CancellationTokenSource());
                options.AddExpirationToken(new CancellationChangeToken(source.Token));
            }

            _cache.Set((item.Region, item.Key), item, options);
        }
    }
}
