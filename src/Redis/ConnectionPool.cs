using Microsoft.Extensions.Configuration;
using System.Linq;

namespace VelraTro.Redis
{
    /// <summary>
    /// Reads the Redis connections from the configuration's "redis" list, each with a "key" and an
    /// "instanceName".
    /// </summary>
    public class ConnectionPool : IConnectionPool
    {
        private readonly IConfiguration _configuration;

        public ConnectionPool(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string InstanceName(string name)
        {
            return _configuration.GetSection("redis").GetChildren().FirstOrDefault(item => item["key"] == name)?["instanceName"];
        }
    }
}
