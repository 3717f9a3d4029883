/*
 * Picks the store a cache call targets: general entries or tokens.
 */
namespace VelraTro.Caching
{
    public enum CacheType
    {
        Cache,
        Token
    }
}
