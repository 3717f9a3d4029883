/*
 * Implements BaseCache's cache operations with CacheManager ICacheManager instances taken from the
 * service provider. Every public operation first passes the CacheType and the caller's region
 * through GetRegion, which joins the lowercased environment name, an instance prefix and the
 * region. When that result is blank, the operation works on unregioned keys instead. Retrieve and
 * Store use a manager typed by the value, while Exist, Expire, Remove and Flush use the
 * object-typed one. Remove, Retrieve, Store and Flush catch failures, log them and return a
 * fallback, and they log any call that takes over 10 ms.
 */
using CacheManager.Core;
using VelraTro.Caching;
using VelraTro.Redis;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Extensions.Caching
{
    public class DefaultCache : BaseCache, IDisposable
    {
        private readonly IServiceProvider _service;
        private readonly LazyConcurrentDictionary<Type, object> _cacheManagers = new LazyConcurrentDictionary<Type, object>();
        /// <summary>
        /// Supplies the instance prefix that GetRegion puts into every region; GetRegion calls it
        /// without a null check, so an IConnectionPool must be registered.
        /// </summary>
        private readonly IConnectionPool _connection;
        /// <summary>
        /// Lowercased host environment name, or empty when there is no IWebHostEnvironment or it
        /// has no name; it becomes the first segment of every region.
        /// </summary>
        private readonly string _environmentName;
        private readonly ILogger _logger;

        public DefaultCache(IServiceProvider service)
        {
            _service = service;
            _logger = service.GetService<ILogger<DefaultCache>>();
            _connection = service.GetService<IConnectionPool>();
            // Lowercasing makes "Production" and "production" give the same region segment.
            _environmentName = service.GetService<IWebHostEnvironment>()?.EnvironmentName?.ToLower();

            if (string.IsNullOrWhiteSpace(_environmentName))
            {
                _environmentName = string.Empty;
            }
        }

        //
        // 摘要:
        //     Determines whether the specified Key exists within the Cache.
        //
        // 参数:
        //   key:
        //     Key to test for.
        //
        // 返回结果:
        //     true if the Key exists in the Cache; false otherwise.
        public override bool Exist(string key, CacheType type, string region)
        {
            // The region is always rebuilt here, so callers pass only their own part of it.
            region = GetRegion(type, region);
            if (!string.IsNullOrWhiteSpace(region))
            {
                return CacheManager.Exists(key, region);
            }

            return CacheManager.Exists(key);
        }

        //
        // 摘要:
        //     Updates the expiration behavior of the cache item identified by the given key
        //     and region to use the specified mode and timeout.
        //
        // 参数:
        //   key:
        //     The cache item key.
        //
        //   mode:
        //     The expiration behavior.
        //
        //   expiration:
        //     The cache item timeout.
        public override void Expire(string key, CacheType type, string region, ExpirationMode mode, TimeSpan expiration)
        {
            region = GetRegion(type, region);
            // Expire has no catch, so exceptions from the manager reach the caller, unlike in
            // Remove, Retrieve, Store and Flush.
            if (string.IsNullOrWhiteSpace(region))
            {
                CacheManager.Expire(key, mode, expiration);
                return;
            }

            CacheManager.Expire(key, region, mode, expiration);
        }

        public override bool Remove(string key, CacheType type, string region)
        {
            // The stopwatch is read in finally, so slow calls are logged at Information level
            // whether they succeed or fail.
            var sw = new Stopwatch();
            sw.Start();

            region = GetRegion(type, region);
            var result = false;
            try
            {
                // A blank key means remove everything: the whole cache when the region is blank,
                // otherwise only that region.
                if (string.IsNullOrWhiteSpace(key))
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(region))
                        {
                            CacheManager.Clear();
                        }
                        else
                        {
                            CacheManager.ClearRegion(region);
                        }
                        result = true;
                    }
                    catch (Exception)
                    {
                        // A failing Clear or ClearRegion gives false here without reaching the
                        // outer catch, so it is not logged as an error.
                        result = false;
                    }
                }
                else
                {
                    // CacheManager's Remove returns whether an item was removed, so a missing key
                    // gives false.
                    result = string.IsNullOrWhiteSpace(region) ? CacheManager.Remove(key) : CacheManager.Remove(key, region);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除缓存异常，键:{key}，区域:{region}", key, region);
                return false;
            }
            finally
            {
                sw.Stop();
                if (sw.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("删除缓存，键:{key}，区域:{region}，耗时:{elapsed}毫秒", key, region, sw.ElapsedMilliseconds);
                }
            }

            return result;
        }

        public override TValue Retrieve<TValue>(string key, CacheType type, string region)
        {
            var sw = new Stopwatch();
            sw.Start();

            region = GetRegion(type, region);
            try
            {
                // Uses the manager typed by TValue, which is a separate registration from the
                // object-typed one that Exist and Remove use.
                return string.IsNullOrWhiteSpace(region)
                    ? GetCacheManager<TValue>().Get(key)
                    : GetCacheManager<TValue>().Get(key, region);
            }
            catch (Exception ex)
            {
                // On a read failure the entry is removed and default(TValue) is returned, so the
                // caller sees a miss instead of an exception.
                if (string.IsNullOrWhiteSpace(region))
                {
                    GetCacheManager<TValue>().Remove(key);
                }
                else
                {
                    GetCacheManager<TValue>().Remove(key, region);
                }
                _logger.LogError(ex, "获取缓存异常，键:{key}，区域:{region}", key, region);
                return default(TValue);
            }
            finally
            {
                sw.Stop();
                if (sw.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("获取缓存，键:{key}，区域:{region}，耗时:{elapsed}毫秒", key, region, sw.ElapsedMilliseconds);
                }
            }
        }

        //
        // 摘要:
        //     Adds a Cache item using the specified Key, replacing an existing
        //     item with the same Key.
        //
        // 参数:
        //   key:
        //     Unique identifier for the Cache item
        //
        //   value:
        //     Cache value item
        //
        // 返回结果:
        //     true on success; false on a failure
        public override bool Store<TValue>(string key, TValue value, CacheType type, string region, ExpirationMode mode, TimeSpan expiration)
        {
            // Null values and values equal to default(TValue) are not stored but still report
            // true, so storing int 0 or false writes nothing and leaves any earlier entry in
            // place.
            if (value is null) { return true; }

            if (value.Equals(default(TValue))) { return true; }

            // A zero expiration is allowed only with Default or None; Sliding or Absolute with
            // TimeSpan.Zero throws here, before the try, so this exception reaches the caller.
            if (expiration == TimeSpan.Zero)
            {
                if (mode == ExpirationMode.Sliding || mode == ExpirationMode.Absolute)
                {
                    throw new ArgumentOutOfRangeException(nameof(mode), L.Get("ExpirationMode_OutOfRange", "过期时间为零时，过期模式只允许设置为 Default、None"));
                }
            }

            var result = false;
            var sw = new Stopwatch();
            sw.Start();

            // The manager is typed by TValue, so Retrieve must be called with the same TValue to
            // read the item back.
            var cm = GetCacheManager<TValue>();

            region = GetRegion(type, region);
            try
            {
                // Default mode stores the bare value with no explicit expiration, while other
                // modes wrap it in a CacheItem that carries the mode and expiration.
                if (mode == ExpirationMode.Default)
                {
                    if (string.IsNullOrWhiteSpace(region))
                    {
                        // An existing key is removed and then added, because TryGetOrAdd would
                        // otherwise just get the old entry; if Remove returns false, nothing is
                        // added and the result is false.
                        if (cm.Exists(key))
                        {
                            result = cm.Remove(key) ? cm.TryGetOrAdd(key, _ => value, out _) : false;
                        }
                        else
                        {
                            result = cm.TryGetOrAdd(key, _ => value, out _);
                        }
                    }
                    else
                    {
                        if (cm.Exists(key, region))
                        {
                            result = cm.Remove(key, region) ? cm.TryGetOrAdd(key, region, (_, _) => value, out _) : false;
                        }
                        else
                        {
                            result = cm.TryGetOrAdd(key, region, (_, _) => value, out _);
                        }
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(region))
                    {
                        // The expiration travels on the item itself; for example, Sliding with
                        // 00:05:00 restarts a five-minute window each time the item is accessed.
                        var cacheItem = new CacheItem<TValue>(key, value, mode, expiration);
                        if (cm.Exists(key))
                        {
                            result = cm.Remove(key) ? cm.TryGetOrAdd(key, _ => cacheItem, out _) : false;
                        }
                        else
                        {
                            result = cm.TryGetOrAdd(key, _ => cacheItem, out _);
                        }
                    }
                    else
                    {
                        var cacheItem = new CacheItem<TValue>(key, region, value, mode, expiration);
                        if (cm.Exists(key, region))
                        {
                            result = cm.Remove(key, region) ? cm.TryGetOrAdd(key, region, (_, _) => cacheItem, out _) : false;
                        }
                        else
                        {
                            result = cm.TryGetOrAdd(key, region, (_, _) => cacheItem, out _);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Manager errors are logged and turned into false rather than thrown.
                result = false;
                _logger.LogError(ex, "添加缓存异常，键:{key}，区域:{region}", key, region);
            }
            finally
            {
                sw.Stop();
                if (sw.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("添加缓存，键:{key}，区域:{region}，耗时:{elapsed}毫秒", key, region, sw.ElapsedMilliseconds);
                }
            }

            return result;
        }

        public override void Flush(CacheType type, string region)
        {
            var sw = new Stopwatch();
            sw.Start();

            region = GetRegion(type, region);
            try
            {
                // With a blank region the whole object-typed cache is cleared; failures are only
                // logged, so callers get no sign of whether the flush worked.
                if (string.IsNullOrWhiteSpace(region))
                {
                    CacheManager.Clear();
                }
                else
                {
                    CacheManager.ClearRegion(region);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清空缓存异常，区域:{region}", region);
            }
            finally
            {
                sw.Stop();
                if (sw.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("清空缓存，区域:{region}，耗时:{elapsed}毫秒", region, sw.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Disposes each stored value that implements IDisposable, then empties the dictionary;
        /// managers obtained through GetCacheManager come from the service provider and are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            if (_cacheManagers != null)
            {
                foreach (var kvp in _cacheManagers.Items)
                {
                    if (kvp.Value is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }

                _cacheManagers.Clear();
            }
        }

        private ICacheManager<T> GetCacheManager<T>()
        {
            // The manager is resolved on every call, and GetService returns null when no
            // ICacheManager<T> is registered.
            return _service.GetService<ICacheManager<T>>();
        }

        /// <summary>
        /// The object-typed manager used by Exist, Expire, Remove and Flush, resolved again each
        /// time the property is read.
        /// </summary>
        private ICacheManager<object> CacheManager => GetCacheManager<object>();

        /// <summary>
        /// Every public operation passes its region through here, so changing the format changes
        /// where all existing entries are found.
        /// </summary>
        private string GetRegion(CacheType type, string region)
        {
            // Every CacheType other than Token shares the "cache" instance name.
            var pre = type == CacheType.Token ? _connection.InstanceName("token") : _connection.InstanceName("cache");
            // Dots and colons at either end are stripped so that joining with ":" never doubles a
            // separator; for example, ":users." becomes "users".
            region = region?.Trim('.', ':');
            pre = pre?.Trim('.', ':');
            // A region that already starts with the prefix has it removed, so the prefix is not
            // applied twice: with prefix "inst" and region "inst:users", region becomes "users";
            // "instances" is left whole, as no separator follows the prefix.
            if (!string.IsNullOrWhiteSpace(pre) && !string.IsNullOrWhiteSpace(region) && region.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                && (region.Length == pre.Length || region[pre.Length] == '.' || region[pre.Length] == ':'))
            {
                // A region equal to the prefix becomes empty here, so the result ends at the
                // prefix.
                region = region.Remove(0, pre.Length).Trim('.', ':');
            }

            // Environment, prefix and region are joined by ":". With prefix "inst" and region
            // "users" the result ends in "inst:users". With no environment the leading ":" and
            // with no region the trailing ":" is trimmed, leaving just the prefix.
            return string.Concat(_environmentName, ":", pre, ":", region).Trim(':');
        }
    }
}
