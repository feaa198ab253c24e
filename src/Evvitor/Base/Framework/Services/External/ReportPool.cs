/*
 * Handles linking a storage to a report pool. On link it creates an auth token for the pool and
 * registers report hooks for six element and workflow events. On unlink it removes the hooks, the
 * report sources that point at the pool, and the token. Link and Unlink each raise a storage event
 * first and then work inside one transaction, which is committed only if every step succeeds.
 * Hooks are tagged with the external system key and the storage's tenant key when they are
 * created, and RemoveWebHooks finds them again by those same two tags. Update only sends an HTTP
 * event describing the pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.External
{
    public class ReportPool : IExternalSystem
    {
        private const string ATTR_TYPE = "ATX_ODS_REPORT_POOL";
        /// <summary>
        /// Fixed origin key for the auth token. Link loads the token's user by it and Unlink loads
        /// the token proxy by it, so the token operation and both lookups must use the same key.
        /// </summary>
        private const string AUTH_TOKEN_ORIGIN_KEY = "0BD2589B-3CC1-4F94-BD11-9DDBEB4800AF";
        private const string LINK_EVENT_TYPE = "systemLinked";
        private const string TYPE = "OTX_ODS_REPORT_POOL";
        private const string UNLINK_EVENT_TYPE = "systemUnlinked";
        private const string UPDATED_EVENT_TYPE = "systemUpdated";

        /// <summary>
        /// CreateWebHooks makes one hook per entry. Removal filters by tags, not by event type, so
        /// any hook type added here is also removed on unlink.
        /// </summary>
        private readonly string[] WEB_HOOK_TYPES = new[]
                                                    {
                                                        "AVTX_EVENT_WORKFLOW_STATE_CHANGED",
                                                        "AVTX_EVENT_ELEMENT_CREATED",
                                                        "AVTX_EVENT_ELEMENT_UPDATED",
                                                        "AVTX_EVENT_ELEMENT_DELETED",
                                                        "AVTX_EVENT_ELEMENT_PARENT_CHANGED",
                                                        "AVTX_EVENT_ELEMENT_ORPHANED",
                                                    };

        public string ConfigurationAttributeType
        {
            get { return ATTR_TYPE; }
        }

        public string ConfigurationItemType
        {
            get { return TYPE; }
        }

        /// <summary>
        /// Creates one report hook per event type. Every hook posts to the pool's ATX_REQUEST_URL
        /// and carries poolId and authToken headers taken from the external system item.
        /// </summary>
        public bool CreateWebHooks(IContext context, IItem externalService, string tenantKey)
        {
            // A null tenant key throws at once. RemoveWebHooks later uses the tenant key to limit
            // removal to this storage.
            tenantKey = tenantKey ?? throw new ArgumentNullException(nameof(tenantKey));

            var reportPoolUrl = externalService.GetAttributeValue<string>("ATX_REQUEST_URL", CultureInfo.InvariantCulture);
            var reportPoolAuthToken = externalService.GetAttributeValue<string>("ATX_AUTH_TOKEN", CultureInfo.InvariantCulture);

            // The same header dictionary instance is passed to every hook.
            var headers = new Dictionary<string, string>
            {
                ["poolId"] = externalService.OriginKey,
                ["authToken"] = reportPoolAuthToken,
            };

            foreach (var webHookType in WEB_HOOK_TYPES)
            {
                var type = ReportHook.Create(context, $"Reporting: Business Facets: {webHookType}", reportPoolUrl, headers, webHookType);
                if (type == null)
                {
                    // If any hook cannot be created, the method returns false and leaves the hooks
                    // created before it as they are. Link then returns without committing.
                    return false;
                }
                // Each hook is marked not deletable and read-only in every context. Unlink removes
                // hooks through ReportHook.Delete.
                type.SetAttributeValue("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);
                type.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.All);
                type.SetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture, ReadOnlyContext.All);
                // RemoveWebHooks filters on these two attributes, so renaming either one stops
                // removal from finding the hooks.
                type.SetAttributeValue("application/x-attribute.external-system-key", CultureInfo.InvariantCulture, externalService.OriginKey);
                type.SetAttributeValue("application/x-attribute.tenant-key", CultureInfo.InvariantCulture, tenantKey);
            }
            return true;
        }

        public bool Link(IStorageContext storageContext, IItem externalSystem)
        {
            // If the link event is refused, nothing is created.
            if (!RaiseExternalSystemEvent(storageContext, externalSystem, LINK_EVENT_TYPE))
            {
                return false;
            }
            using (var transactionScope = new TransactionScope(storageContext.Storage))
            {
                // The settings give the token operation the system to inform, the fixed origin key
                // for the token, and the role the token gets.
                var setting = new OperationSetting();
                setting.Settings.Add(new KeyValueSetting("ExternalSystemKey", externalSystem.OriginKey));
                setting.Settings.Add(new KeyValueSetting("AuthTokenOriginKey", AUTH_TOKEN_ORIGIN_KEY));
                setting.Settings.Add(new KeyValueSetting("Role", "Administrator"));

                var operation = new CreateTokenAndInformExternalSystem(storageContext.BaseContext, setting);
                if (!operation.Run(storageContext.Storage, null))
                {
                    return false;
                }
                // The token's user is marked not deletable. Unlink sets the same flag back to
                // false on the proxy loaded by this key before removing it.
                var authTokenUser = StorageUtility.LoadByOriginKey<IUser>(storageContext.Storage, AUTH_TOKEN_ORIGIN_KEY);

                if (authTokenUser != null)
                {
                    authTokenUser.SetAttributeValue("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);
                }
                // The storage metadata key becomes the tenant key stored on each hook.
                var webHooksCreated = CreateWebHooks(storageContext, externalSystem, storageContext.StorageMetaData.Key);
                if (!webHooksCreated)
                {
                    // webHooksCreated is false here, so this returns false with the scope left
                    // uncommitted.
                    return webHooksCreated;
                }

                transactionScope.Commit();
            }
            return true;
        }

        public bool Unlink(IStorageContext storageContext, IItem externalSystem)
        {
            // If the unlink event is refused, nothing is removed.
            if (!RaiseExternalSystemEvent(storageContext, externalSystem, UNLINK_EVENT_TYPE))
            {
                return false;
            }
            using (var transactionScope = new TransactionScope(storageContext.Storage))
            {
                // Order is hooks, then this pool's reports, then the token. Any step that fails
                // returns false before Commit.
                if (!RemoveWebHooks(storageContext, externalSystem))
                {
                    return false;
                }

                // Waits for child threads, passing 60000 as the limit, before report removal
                // starts; the same wait follows report removal.
                ThreadManager.WaitForAllChildThreads(60000);

                if (!RemoveReports(storageContext, externalSystem))
                {
                    return false;
                }

                ThreadManager.WaitForAllChildThreads(60000);

                // Without an Automation facet the token step is skipped, and the hook and report
                // removals are still committed.
                if (storageContext.Rules.Facets.TryGetValue("Automation", out var facet))
                {
                    var contextToken = ContextToken.CreateContextToken(facet, storageContext, Role.Editor, storageContext.Storage.GetSystemUser(), facet.Type.FacetViews.GetValue("AuthTokenInformation"), CancellationToken.None);
                    var proxy = contextToken.FacetView.DataSource.GetProxy(contextToken, AUTH_TOKEN_ORIGIN_KEY);
                    if (proxy != null)
                    {
                        // The not-deletable flag set during Link is cleared before Remove. A
                        // missing proxy is skipped and does not count as an error.
                        proxy.SetAttributeValue("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, false);
                        if (!contextToken.FacetView.DataSource.Remove(contextToken, proxy))
                        {
                            return false;
                        }
                    }
                }
                transactionScope.Commit();
            }
            return true;
        }

        /// <summary>
        /// Sends the same event request as ExternalSystem.Update but runs no converters afterwards,
        /// so the result is that of the HTTP request alone.
        /// </summary>
        public bool Update(IItem externalSystem)
        {
            var systemContext = ServiceLocator.Current.GetService<IContextService>()?.SysAdminContext;
            if (systemContext == null || !systemContext.Rules.Facets.TryGetValue("ExternalSystems", out var facet) || !facet.Type.FacetViews.TryGetValue("Detail", out var facetView))
            {
                return false;
            }
            var contextToken = new ContextToken(systemContext, Role.Editor, systemContext.Storage.GetSystemUser(), facet, facetView, CancellationToken.None);
            var externalSystemProxy = facetView.DataSource.GetProxy(contextToken, externalSystem.OriginKey);
            if (externalSystemProxy == null)
            {
                return false;
            }

            contextToken = ContextToken.CreateContextTokenWithExtendedFilters(contextToken, new[] { "ExternalSystemEvents" });
            var tokenizedJson = ProxyBaseSerializationUtility.JsonFromProxy(contextToken, externalSystemProxy);
            return WebRequestUtility.CreateEventHttpRequest(externalSystemProxy, UPDATED_EVENT_TYPE, externalSystem, tokenizedJson, "ATX_REQUEST_URL", "ATX_REQUEST_HTTP_METHOD",
                "ATX_REQUEST_HTTP_HEADERS", "ATX_REQUEST_BASIC_AUTH_USERNAME", "ATX_REQUEST_BASIC_AUTH_PASSWORD");
        }

        protected bool RaiseExternalSystemEvent(IStorageContext storageContext, IItem externalSystem, string eventType)
        {
            // A false result stops Link or Unlink before the transaction opens.
            return storageContext.StorageMetaData.RaiseExternalSystemEvent(externalSystem, eventType);
        }

        private bool RemoveReports(IStorageContext storageContext, IItem externalService)
        {
            // Finds report sources whose ATX_URL contains the pool's origin key between slashes.
            // For key ABC, a URL containing /ABC/ matches, while one that ends in ABC with no
            // trailing slash does not.
            var types = StorageUtility.YieldThis("OTX_REPORT_SOURCE");
            var entityViewQuery = new EntityViewQuery(null, null, StorageUtility.YieldThis(typeof(IItem)), types,
                new ViewAttributeFilter("ATX_URL", "/" + externalService.OriginKey + "/", ViewAttributeFilter.ViewAttributeFilterOperator.Contains));
            if (!storageContext.Storage.Execute(entityViewQuery))
            {
                // A failed query returns false before anything is deleted.
                return false;
            }
            foreach (var report in entityViewQuery.SearchResult.OfType<IItem>())
            {
                // Each match is deleted together with its connections.
                report.DeleteWithConnections();
            }
            return true;
        }

        private bool RemoveWebHooks(IStorageContext storageContext, IItem externalService)
        {
            var types = StorageUtility.YieldThis("OTX_REPORT_HOOK");
            var tenantKeyFilter = new ViewAttributeFilter("application/x-attribute.tenant-key", storageContext.StorageMetaData.Key, ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
            var externalSystemFilter = new ViewAttributeFilter("application/x-attribute.external-system-key", externalService.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
            // Hooks must match both this storage's tenant key and the external system key. Hooks
            // for the same pool under other tenants are left alone.
            var andFilter = new And(tenantKeyFilter, externalSystemFilter);
            var entityViewQuery = new EntityViewQuery(null, null, StorageUtility.YieldThis(typeof(IItem)), types, andFilter);
            if (!storageContext.Storage.Execute(entityViewQuery))
            {
                return false;
            }
            foreach (var hook in entityViewQuery.SearchResult.OfType<IItem>())
            {
                ReportHook.Delete(hook);
            }
            return true;
        }
    }
}
