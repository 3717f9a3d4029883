// Stand-in for CacheManager.Core, which no registry here serves.
namespace CacheManager.Core
{
    public class CacheManagerConfiguration
    {
        public string Name { get; set; }
    }
}
