// Stands in for ExpirationMode of CacheManager.Core.
namespace CacheManager.Core
{
    public enum ExpirationMode
    {
        Default = 0,
        None = 1,
        Sliding = 2,
        Absolute = 3
    }
}
