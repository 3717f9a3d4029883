/*
 * Answers whether the host configuration defines a named CacheManager configuration. The public
 * HasCache finds the HostBuilderContext instance in the service collection and takes its
 * configuration. It then checks for a "cacheManagers" section and matches typeName
 * case-insensitively against the names of the configurations read from it.
 */
using CacheManager.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static bool HasCache(this IServiceCollection services, string typeName)
        {
            return services.GetConfigRoot().HasCache(typeName);
        }

        static bool HasCache(this IConfiguration configuration, string typeName)
        {
            var members = configuration.GetSection("cacheManagers");
            if (members.Exists())
            {
                // Configurations are read only after the section is known to exist.
                var configurations = configuration.GetCacheConfigurations();
                return configurations != null && configurations.Any(item => item.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }

        /// <summary>
        /// The configuration that the host builder put into the services with its HostBuilderContext.
        /// </summary>
        static IConfigurationRoot GetConfigRoot(this IServiceCollection services)
        {
            // Only a descriptor registered with an instance is found; if none exists, or the
            // configuration is not an IConfigurationRoot, the result is null.
            var context = services.FirstOrDefault(item => item.ServiceType == typeof(HostBuilderContext))?.ImplementationInstance as HostBuilderContext;
            return context?.Configuration as IConfigurationRoot;
        }

        static bool HasCacheManager(this IConfiguration configuration)
        {
            var members = configuration.GetSection("cacheManagers");
            return members.Exists();
        }
    }
}
