// Stand-in for CacheManager's configuration support, which no registry here serves.
using CacheManager.Core;
using System.Collections.Generic;

namespace Microsoft.Extensions.Configuration
{
    public static class CacheConfigurationExtensions
    {
        /// <summary>
        /// One configuration for each entry of the "cacheManagers" list.
        /// </summary>
        public static IEnumerable<CacheManagerConfiguration> GetCacheConfigurations(this IConfiguration configuration)
        {
            return configuration.GetSection("cacheManagers").Get<CacheManagerConfiguration[]>();
        }
    }
}
