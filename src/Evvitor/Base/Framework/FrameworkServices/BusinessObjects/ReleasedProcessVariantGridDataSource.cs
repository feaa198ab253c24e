using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents a data source component responsible for providing a paged view of the hierarchy of released
    /// process variants.</summary>
    public class ReleasedProcessVariantGridDataSource : ProcessVariantGridDataSource
    {
        /// <summary>Initializes a new instance of the <see cref="ReleasedProcessVariantGridDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public ReleasedProcessVariantGridDataSource(Configuration.SettingsBase settings) : base(settings)
        { }

        /// <summary>Gets the proxies internal.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <param name="sorting">The sorting.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="lastVersionStrategy">The last version strategy.</param>
        /// <returns>A enumerable list of proxies.</returns>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // Forces released versions on top of the process variant hierarchy, whatever strategy
            // the caller passes.
            return base.GetProxiesInternal(token, proxy, paging, sorting, filter, LastVersionStrategy.Released);
        }
    }
}
