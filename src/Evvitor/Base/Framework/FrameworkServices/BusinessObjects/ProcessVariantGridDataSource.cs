/*
 * Keeps the grid data source's settings-driven behavior but answers the internal removal check
 * with a definite false, so rows of this source are not reported as removable.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ProcessVariantGridDataSource : GridDataSource
    {
        public ProcessVariantGridDataSource(SettingsBase settings) : base(settings)
        {
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }
    }
}
