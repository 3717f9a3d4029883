// Stand-in for CacheManager.Core, which no registry here serves.
namespace CacheManager.Core
{
    public enum ExpirationMode
    {
        Default,
        None,
        Sliding,
        Absolute
    }
}
