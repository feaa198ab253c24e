/*
 * Recalculates permissions either for one entity or for a whole storage. The constructor reads two
 * settings once, and both Run overloads use them. For an entity, the code resolves a proxy and
 * then its facet, and hands both to PermissionHelper.RecalculatePermissions. For a storage, it
 * visits every facet in the rule set and picks one of three strategies. When
 * "FacetPermissionsFeature" is active, only the facet's config item is recalculated. Otherwise
 * hierarchical facets are handled through their root proxies, and flat facets by paging through
 * permission-bearing entities. The GetLogText overloads turn values that may be null into short
 * strings for the log messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	// Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.RecalcPermissions
	public class RecalcPermissions : CustomOperationBase
	{
		private readonly int _maxSyncRetries;

		private readonly bool _runSynchronously;

		private readonly IContext _context;

		public RecalcPermissions(IContext context, OperationSetting settings)
		{
			_context = context;
			KeyValueSetting value;
			// A missing key or a null value gives -1; a present value such as "3" is converted by
			// ValueToInt to 3.
			_maxSyncRetries = ((settings.TryGetValue("MaxSyncRetries", out value) && value?.Value != null) ? value.ValueToInt() : (-1));
			KeyValueSetting value2;
			// Synchronous running is the default: this is false only when the setting exists, its
			// value is not null and ValueToBool returns false.
			_runSynchronously = !settings.TryGetValue("RunSynchronously", out value2) || value2?.Value == null || value2.ValueToBool();
		}

		/// <summary>
		/// Each GetLogText overload returns "null" for null input, so the log calls never
		/// dereference a missing value.
		/// </summary>
		private static string GetLogText(Facet facet)
		{
			return facet?.Type.Name ?? "null";
		}

		private static string GetLogText(IEntity entity)
		{
			return entity?.GetType().Name ?? "null";
		}

		private static string GetLogText(PermissionCalculationQueueItemBase queueItem)
		{
			if (queueItem == null)
			{
				return "null";
			}
			// Summarises every state flag and the re-enqueue count on one line, for tracing where
			// a recalculation ended up.
			return $"Q (canceled={queueItem.IsCanceled}, completed={queueItem.IsCompleted}, failed={queueItem.IsFailed}, unqueued={queueItem.IsUnQueued}, reenqueue-count={queueItem.ReenqueueCount})";
		}

		private static string GetLogText(IStorage storage)
		{
			return storage?.GetType().Name ?? "null";
		}

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for entity {Entity}", GetLogText(entity));
			if (entity == null)
			{
				return false;
			}
			// The proxy lookup can yield null, and Run then reports failure without touching
			// permissions.
			ProxyBase proxyBase = ProxyBase.Get(_context, entity, null);
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for entity {Entity} => proxy {Proxy}", GetLogText(entity), proxyBase);
			if (proxyBase == null)
			{
				return false;
			}
			// The facet is found by the proxy's facet type name in the context's facet collection,
			// not taken from the entity itself.
			Facet facet = _context.Facets[proxyBase.FacetType.Name];
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for entity {Entity} => proxy {Proxy} => facet {Facet}", GetLogText(entity), proxyBase, GetLogText(facet));
			PermissionCalculationQueueItemBase permissionCalculationQueueItemBase = PermissionHelper.RecalculatePermissions(proxyBase, _context, facet, _runSynchronously, _maxSyncRetries);
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for entity {Entity} => proxy {proxy} => facet {Facet} => queue-item {QueueItem}", GetLogText(entity), proxyBase, GetLogText(facet), GetLogText(permissionCalculationQueueItemBase));
			// Only cancellation and failure count as unsuccessful, so an item that is still
			// pending or queued still returns true.
			return !permissionCalculationQueueItemBase.IsCanceled && !permissionCalculationQueueItemBase.IsFailed;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			if (storage == null)
			{
				return false;
			}
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "BEGIN: RecalcPermissions.Run() for storage {storage}", GetLogText(storage));
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			// The dictionary key is discarded; only the facet is needed.
			foreach (var (_, facet) in _context.Rules.Facets)
			{
				Facet item = facet;
				// A separate stopwatch per facet lets each facet's log line show its own duration,
				// while the outer stopwatch measures the whole run.
				Stopwatch facetStopwatch = new Stopwatch();
				facetStopwatch.Start();
				// The feature check is made for each facet, and when the feature is active the
				// hierarchical or flat distinction is ignored entirely.
				if (_context.ActivatedFeatures.Contains("FacetPermissionsFeature"))
				{
					RecalcPermittableFacet(storage, options, item, facetStopwatch);
				}
				else if (item.Type.IsHierarchical)
				{
					RecalcHierarchicalFacet(storage, options, item, facetStopwatch);
				}
				else
				{
					RecalcNonHierarchicalFacet(storage, options, item, facetStopwatch);
				}
			}
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "END: RecalcPermissions.Run() finished for storage {storage}, it took {Elapsed}", GetLogText(storage), stopwatch.Elapsed);
			// Returns true whatever the per-facet queue items report; the outcomes appear only in
			// the log.
			return true;
		}

		private void RecalcHierarchicalFacet(IStorage storage, ConverterOptions options, Facet facet, Stopwatch stopwatch)
		{
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "New calculation of permissions for all std permit-able ROOT proxies of HIERARCHICAL facet '{Facet}'", GetLogText(facet));
			// HierarchicalView is preferred and DefaultView is the fallback; the context token
			// carries a default cancellation token, so this fetch cannot be cancelled.
			IEnumerable<ProxyBase> rootProxies = (facet.Type.HierarchicalView ?? facet.Type.DefaultView).DataSource.GetRootProxies(ContextToken.CreateContextToken(facet, _context, null, null, null, default(System.Threading.CancellationToken)));
			PermissionCalculationQueueItemBase permissionCalculationQueueItemBase = PermissionHelper.RecalculatePermissionsForRestrictable(rootProxies, facet, true);
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for storage {Storage} => HIERARCHICAL facet {Facet} => {Count} ROOT proxies => qItem {QueueItem} => took {Elapsed}", GetLogText(storage), GetLogText(facet), rootProxies.Count(), GetLogText(permissionCalculationQueueItemBase), stopwatch.Elapsed);
		}

		private void RecalcNonHierarchicalFacet(IStorage storage, ConverterOptions options, Facet facet, Stopwatch stopwatch)
		{
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "New calculation of permissions for all std permit-able proxies of FLAT facet '{Facet}'", GetLogText(facet));
			// Each ordered element type is mapped to its primary entity type, and only types that
			// declare the ATX_PERMISSION_GROUPS attribute supply keys. The query is deferred, so
			// it is evaluated again whenever FindEntities enumerates it.
			IEnumerable<string> enumerable = from t in from t in (IEnumerable<ElementType>)facet.Type.OrderedElementTypes
				select RuleSetHelper.GetPrimaryMappedEntityType(t, _context)
				where t.AttributeTypes.ContainsKey("ATX_PERMISSION_GROUPS")
				select t.Key;
			// Paging starts at page 0 and fetches 100 entities at a time.
			Paging paging = new Paging
			{
				Page = 0L,
				PageSize = 100L
			};
			do
			{
				IEnumerable<IEntity> enumerable2 = storage?.FindEntities<IItem, IDiagram>(null, enumerable, null, null, null, null, paging, null, PermissionType.None);
				// Entities that have no proxy are dropped, so the proxy count can be smaller than
				// the entity count.
				IEnumerable<ProxyBase> enumerable3 = (from e in enumerable2
					select ProxyBase.Get(_context, e)).CheckNull().ExcludeNullValues();
				// Only a page that yields at least one proxy is recalculated; the page advances either way.
				if (!enumerable3.IsEmpty())
				{
					PermissionCalculationQueueItemBase permissionCalculationQueueItemBase = PermissionHelper.RecalculatePermissionsForRestrictable(enumerable3, facet, true);
					// The logged count is the number of fetched entities, not the number of
					// proxies actually recalculated.
					LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for storage {Storage} => FLAT facet {Facet} => {Count} entities => qItem {QueueItem} via paging (page {Page}) => took {Elapsed}", GetLogText(storage), GetLogText(facet), enumerable2.Count(), GetLogText(permissionCalculationQueueItemBase), paging.Page, stopwatch.Elapsed);
				}
				// With page size 100, page 1 covers entities 0-99 and page 2 covers 100-199.
				paging.Page++;
			}
			while (paging.HasProbablyMorePages);
		}

		private void RecalcPermittableFacet(IStorage storage, ConverterOptions options, Facet facet, Stopwatch stopwatch)
		{
			// The facet named "Facets" is skipped under the facet-permissions feature.
			if (facet.Type.Name == "Facets")
			{
				LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "Skipping facet '{Facet}'", GetLogText(facet));
				return;
			}
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "New calculation of permissions for facet '{Facet}'", GetLogText(facet));
			// The facet's configuration item is looked up by facet type name, and that single item
			// carries the permissions for the whole facet.
			IItem element = _context.Rules.FacetConfigItems[facet.Type.Name];
			ProxyBase proxyBase = ProxyBase.Get(_context, element);
			// YieldThis wraps the single proxy as a sequence. When there is no proxy, the queue
			// item stays null and is logged as "null".
			PermissionCalculationQueueItemBase permissionCalculationQueueItemBase = ((proxyBase != null) ? PermissionHelper.RecalculatePermissionsForRestrictable(proxyBase.YieldThis(), facet, true) : null);
			LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0, "RecalcPermissions.Run() for storage {Storage} => facet {Facet} => qItem {QueueItem}=> took {Elapsed}", GetLogText(storage), GetLogText(facet), GetLogText(permissionCalculationQueueItemBase), stopwatch.Elapsed);
		}
	}
}
