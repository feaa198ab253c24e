using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using ProxyBase = Evvitor.Base.Framework.BusinessObjects.ProxyBase;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents the data source component responsible for providing a paged view of the release cycle
    /// elements, showing all elements, not only the last ones.</summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.GridDataSource" />
    public class ReleasedElementsGridDataSource : GridDataSource
    {
        /// <summary>Initializes a new instance of the <see cref="ReleasedElementsGridDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public ReleasedElementsGridDataSource(SettingsBase settings) : base(settings)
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
            // The caller's strategy is ignored; this grid always asks for released versions,
            // whatever the role.
            return base.GetProxiesInternal(token, proxy, paging, sorting, filter, LastVersionStrategy.Released);
        }
    }
}
