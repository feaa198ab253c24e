/*
 * One method, ClearCache, for data sources that hold a cache.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public interface ICachingDataSource
    {
        void ClearCache();
    }
}
