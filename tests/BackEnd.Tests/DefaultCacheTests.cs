/*
 * Runs DefaultCache inside a WebApplication wired with the in-memory MemoryCacheManager stub and a
 * two-entry redis list. The tests check storing, reading, expiry, removal, region flushing and
 * region naming. xUnit builds a new instance for each test, so each test gets its own app and
 * IMemoryCache, created in the constructor and disposed afterwards. The expiry tests sleep 300 ms
 * against 200 ms timeouts.
 */
using CacheManager.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading;
using VelraTro.Caching;
using VelraTro.Redis;
using Xunit;

namespace BackEnd.Tests
{
    public class DefaultCacheTests : IDisposable
    {
        private readonly WebApplication _app;
        private readonly DefaultCache _cache;

        public DefaultCacheTests()
        {
            _app = Build("Production");
            _cache = _app.Services.GetRequiredService<DefaultCache>();
        }

        // Wires the cache as a back end does.
        private static WebApplication Build(string environment)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = environment });
            // ConnectionPool reads this list: instance name "shop" under key "cache" and
            // "shop-token" under key "token". The two CacheType values therefore reach different
            // instance names.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["redis:0:key"] = "cache",
                ["redis:0:instanceName"] = "shop",
                ["redis:1:key"] = "token",
                ["redis:1:instanceName"] = "shop-token",
            });
            builder.Services.AddMemoryCache();
            builder.Services.AddSingleton<IConnectionPool, ConnectionPool>();
            // This is an open generic registration, so every ICacheManager<T> resolves to a
            // singleton MemoryCacheManager<T>. All of them share the one IMemoryCache from
            // AddMemoryCache, so an entry stored through one T is visible through
            // ICacheManager<object>.
            builder.Services.AddSingleton(typeof(ICacheManager<>), typeof(MemoryCacheManager<>));
            builder.Services.AddSingleton<DefaultCache>();
            return builder.Build();
        }

        /// <summary>
        /// Disposing the app disposes its service provider and the IMemoryCache in it, so no entry
        /// carries over to the next test.
        /// </summary>
        public void Dispose() => _app.DisposeAsync().AsTask().Wait();

        [Fact]
        public void StoreThenRetrieve()
        {
            Assert.True(_cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero));
            Assert.True(_cache.Store("b", 2, CacheType.Cache, "users", ExpirationMode.None, TimeSpan.Zero));

            Assert.Equal("one", _cache.Retrieve<string>("a", CacheType.Cache, null));
            Assert.Equal(2, _cache.Retrieve<int>("b", CacheType.Cache, "users"));
            // The same key without the region is a different entry, so the int read comes back as
            // default 0.
            Assert.Equal(0, _cache.Retrieve<int>("b", CacheType.Cache, null));
        }

        [Fact]
        public void AbsoluteAndSlidingEntriesExpire()
        {
            _cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.Absolute, TimeSpan.FromMilliseconds(200));
            _cache.Store("s", "two", CacheType.Cache, "users", ExpirationMode.Sliding, TimeSpan.FromMilliseconds(200));
            Assert.True(_cache.Exist("a", CacheType.Cache, null));
            Assert.True(_cache.Exist("s", CacheType.Cache, "users"));

            // The 300 ms sleep exceeds both 200 ms timeouts. For the sliding entry, the window
            // restarts at its read in the Exist call above and still lapses.
            Thread.Sleep(300);
            Assert.False(_cache.Exist("a", CacheType.Cache, null));
            Assert.False(_cache.Exist("s", CacheType.Cache, "users"));
        }

        [Fact]
        public void ExpireSetsANewTimeout()
        {
            _cache.Store("a", "one", CacheType.Cache, "users", ExpirationMode.Default, TimeSpan.Zero);
            // The no-expiry entry is expected to gain a 200 ms absolute timeout. The stub's Expire
            // does this by putting the found value again under the new mode.
            _cache.Expire("a", CacheType.Cache, "users", ExpirationMode.Absolute, TimeSpan.FromMilliseconds(200));
            Assert.Equal("one", _cache.Retrieve<string>("a", CacheType.Cache, "users"));

            Thread.Sleep(300);
            Assert.Null(_cache.Retrieve<string>("a", CacheType.Cache, "users"));
        }

        [Fact]
        public void RemoveTakesOneKey()
        {
            _cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero);
            _cache.Store("b", "two", CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero);

            Assert.True(_cache.Remove("a", CacheType.Cache, null));
            // The second Remove finds nothing and returns false, since the stub's Remove reports
            // whether the entry existed before removing it.
            Assert.False(_cache.Remove("a", CacheType.Cache, null));
            Assert.False(_cache.Exist("a", CacheType.Cache, null));
            Assert.True(_cache.Exist("b", CacheType.Cache, null));
        }

        [Fact]
        public void RemoveWithEmptyKeyClearsOnlyThatRegion()
        {
            _cache.Store("a", "one", CacheType.Cache, "users", ExpirationMode.Default, TimeSpan.Zero);
            _cache.Store("b", "two", CacheType.Cache, "orders", ExpirationMode.Default, TimeSpan.Zero);

            // An empty key is expected to drop every entry of the region. In the stub, all entries
            // of a region watch one CancellationTokenSource, which ClearRegion cancels. "orders"
            // has its own source, so "b" survives.
            Assert.True(_cache.Remove("", CacheType.Cache, "users"));
            Assert.False(_cache.Exist("a", CacheType.Cache, "users"));
            Assert.True(_cache.Exist("b", CacheType.Cache, "orders"));
        }

        [Fact]
        public void FlushClearsOneRegion()
        {
            _cache.Store("a", "one", CacheType.Cache, "users", ExpirationMode.Default, TimeSpan.Zero);
            _cache.Store("b", "two", CacheType.Token, "users", ExpirationMode.Default, TimeSpan.Zero);
            _cache.Store("c", "three", CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero);

            _cache.Flush(CacheType.Cache, "users");
            Assert.False(_cache.Exist("a", CacheType.Cache, "users"));
            // The same region name under CacheType.Token must survive a flush of the Cache type,
            // because the two types carry different instance names.
            Assert.True(_cache.Exist("b", CacheType.Token, "users"));
            Assert.True(_cache.Exist("c", CacheType.Cache, null));
        }

        [Fact]
        public void DisposeLeavesTheProvidersManagersInUse()
        {
            _cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero);
            _cache.Dispose();

            // The managers come from the provider, so they stay usable after DefaultCache.Dispose
            // and the earlier entry still reads back.
            Assert.Equal("one", _cache.Retrieve<string>("a", CacheType.Cache, null));
        }

        [Fact]
        public void ZeroTimeoutOnlyForDefaultAndNone()
        {
            // In the stub, Put's MemoryCacheEntryOptions setters throw ArgumentOutOfRangeException
            // for a timeout that is not positive. None and Default set no timeout, so a zero span
            // passes for them.
            Assert.Throws<ArgumentOutOfRangeException>(() => _cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.Sliding, TimeSpan.Zero));
            Assert.Throws<ArgumentOutOfRangeException>(() => _cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.Absolute, TimeSpan.Zero));
            Assert.True(_cache.Store("a", "one", CacheType.Cache, null, ExpirationMode.None, TimeSpan.Zero));
        }

        [Fact]
        public void DefaultValueIsNotWritten()
        {
            _cache.Store("a", 5, CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero);

            // Storing default(int) 0 reports true yet leaves 5 in place. Storing a null string
            // also reports true but creates no entry.
            Assert.True(_cache.Store("a", 0, CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero));
            Assert.True(_cache.Store<string>("b", null, CacheType.Cache, null, ExpirationMode.Default, TimeSpan.Zero));
            Assert.Equal(5, _cache.Retrieve<int>("a", CacheType.Cache, null));
            Assert.False(_cache.Exist("b", CacheType.Cache, null));
        }

        [Theory]
        [InlineData(ExpirationMode.Default, null)]
        [InlineData(ExpirationMode.Absolute, "users")]
        public void StoreOverAnExistingKeyReplacesIt(ExpirationMode mode, string region)
        {
            // Both cases use a one-minute timeout, since Absolute needs a positive span. The
            // second Store must report true and replace the value.
            _cache.Store("a", "one", CacheType.Cache, region, mode, TimeSpan.FromMinutes(1));
            Assert.True(_cache.Store("a", "two", CacheType.Cache, region, mode, TimeSpan.FromMinutes(1)));

            Assert.Equal("two", _cache.Retrieve<string>("a", CacheType.Cache, region));
        }

        [Fact]
        public void FailedReadRemovesTheEntry()
        {
            _cache.Store("a", "one", CacheType.Cache, "users", ExpirationMode.Default, TimeSpan.Zero);

            // The stub's Get casts "one" to int and throws InvalidCastException. The test expects
            // Retrieve to answer 0 and drop the entry instead.
            Assert.Equal(0, _cache.Retrieve<int>("a", CacheType.Cache, "users"));
            Assert.False(_cache.Exist("a", CacheType.Cache, "users"));
        }

        [Fact]
        public void RegionStartingWithTheInstanceNameIsNotPrefixedTwice()
        {
            _cache.Store("a", "one", CacheType.Cache, "shop:users", ExpirationMode.Default, TimeSpan.Zero);

            Assert.Equal("one", _cache.Retrieve<string>("a", CacheType.Cache, ".users"));
        }

        [Fact]
        public void TokenAndCacheEntriesDoNotMeet()
        {
            _cache.Store("a", "cache", CacheType.Cache, "users", ExpirationMode.Default, TimeSpan.Zero);
            _cache.Store("a", "token", CacheType.Token, "users", ExpirationMode.Default, TimeSpan.Zero);

            // The key and region are the same but the CacheType differs, so each read must return
            // only its own value.
            Assert.Equal("cache", _cache.Retrieve<string>("a", CacheType.Cache, "users"));
            Assert.Equal("token", _cache.Retrieve<string>("a", CacheType.Token, "users"));
        }

        [Fact]
        public void RegionsBeginWithTheHostsEnvironment()
        {
            using var app = Build("Staging");
            app.Services.GetRequiredService<DefaultCache>().Store("a", "one", CacheType.Cache, "users", ExpirationMode.Default, TimeSpan.Zero);

            // The expected region joins the lowercased environment, the instance name "shop" for
            // CacheType.Cache and the caller's region with colons: Staging, shop and users give
            // "staging:shop:users". Reading it through ICacheManager<object> works because the
            // stub's managers share one IMemoryCache keyed by (region, key).
            Assert.Equal("one", app.Services.GetRequiredService<ICacheManager<object>>().Get("a", "staging:shop:users"));
        }

        [Fact]
        public void HasCacheAnswersFromTheCacheManagersList()
        {
            var builder = WebApplication.CreateBuilder();
            // No cacheManagers list is configured yet, so the answer is false.
            Assert.False(builder.Services.HasCache("redis"));

            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string> { ["cacheManagers:0:name"] = "redis" });
            // After an entry named "redis" is added, "Redis" is expected to match too, so the name
            // check ignores case. "memory" is not listed.
            Assert.True(builder.Services.HasCache("Redis"));
            Assert.False(builder.Services.HasCache("memory"));
        }
    }
}
