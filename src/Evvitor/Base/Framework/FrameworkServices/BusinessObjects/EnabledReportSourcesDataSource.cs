using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Provides access to all enabled report sources
    /// </summary>
    public class EnabledReportSourcesDataSource : GridDataSource
    {
        /// <summary>
        /// Creates new instance of the <see cref="EnabledReportSourcesDataSource"/> class
        /// </summary>
        /// <param name="settings"></param>
        public EnabledReportSourcesDataSource(SettingsBase settings)
            : base(settings)
        { }

        /// <summary>
        /// Returns a collection of <see cref="ProxyBase"/> objects that satisfy criteria
        /// </summary>
        /// <param name="token">Context token</param>
        /// <param name="proxy">Parent proxy</param>
        /// <param name="paging">Paging settings</param>
        /// <param name="sorting">Sorting options</param>
        /// <param name="filter">Filtering options</param>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // Filtering runs after the base query has applied paging, so a page can hold fewer
            // items than the page size.
            return base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy)
                .Where(p => IsAllowed(p.PrimaryEntity));
        }

        /// <summary>
        /// Returns <see cref="ProxyBase"/> object by specified identifier.
        /// </summary>
        /// <param name="token">Context token</param>
        /// <param name="id">Identifier</param>
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            var proxy = base.GetProxyInternal(token, id);

            // A missing proxy gives a null entity, which IsAllowed rejects, so unknown ids and
            // disallowed sources both return null.
            if (!IsAllowed(proxy?.PrimaryEntity))
                return null;

            return proxy;
        }

        /// <summary>
        /// Only enabled report sources whose include and exclude feature lists match the activated
        /// features pass; every other entity is rejected.
        /// </summary>
        private bool IsAllowed(IEntity entity)
        {
            // Verify entity type
            if (!(entity is IItem reportSource))
                return false;

            // The type name is compared ignoring case, so "otx_report_source" also matches.
            if (!StringComparer.OrdinalIgnoreCase.Equals("OTX_REPORT_SOURCE", reportSource.Type))
                return false;

            // Report source must be enabled
            if (!reportSource.GetAttributeValue<bool>("ATX_ENABLED"))
                return false;

            // All features required by the report source must be activated
            var include_feature = reportSource.GetAttributeValue<IEnumerable<string>>("ATX_FEATURE_INCLUDE");

            // A missing include list is treated as empty, so nothing is required; every listed
            // feature must be activated, and one inactive feature hides the source.
            if (include_feature.CheckNull().Any(f => !Context.ActivatedFeatures.Contains(f)))
                return false;

            // None of the features excluded by the report source may be activated
            var exclude_feature = reportSource.GetAttributeValue<IEnumerable<string>>("ATX_FEATURE_EXCLUDE");

            // A missing exclude list is treated as empty; one activated excluded feature is enough
            // to hide the source.
            if (exclude_feature.CheckNull().Any(f => Context.ActivatedFeatures.Contains(f)))
                return false;

            return true;
        }
    }
}
