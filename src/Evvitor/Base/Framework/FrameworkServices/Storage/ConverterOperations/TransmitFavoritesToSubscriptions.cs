/*
 * Moves favorite groups and subscription link groups out of storage and into the subscription
 * service. Run selects groups that have an owner, are not yet flagged as transferred and, for
 * subscription groups, have shapes. It resolves each group's shapes, in Z order, to the items or
 * diagrams they permalink to, and drops groups that resolve to nothing. The groups are then
 * exported in chunks of 100, and each chunk is flagged once it has been exported. Any failure
 * stops the loop and can disable the subscription feature flag.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.SubscriptionService;
using Evvitor.Base.Framework.Services.SubscriptionService.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using static Evvitor.Base.Framework.Features;
using static Evvitor.Base.Framework.FrameworkServices.Web.FavoriteLinkGroup;
using static Evvitor.Base.Framework.FrameworkServices.Web.SubscriptionLinkGroup;
using static Evvitor.FrameworkServicesLocalizationUtility;
using static Evvitor.LinqUtility;
using static Evvitor.StorageFindEntitiesUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class TransmitFavoritesToSubscriptions : Configuration.StorageConverter.CustomStorageOperationBase
	{
		private readonly IContext _context;
		private readonly bool _deactivateFeatureIfFails;
		private readonly ISubscriptionService _subscriptionService;

		/// <summary>
		/// A null settings object throws. DeactivateFeatureIfFails is false unless the setting is
		/// present and true.
		/// </summary>
		public TransmitFavoritesToSubscriptions(IContext context, Configuration.StorageConverter.OperationSetting settings)
		{
			_ = settings ?? throw new ArgumentNullException(nameof(settings));

			_context = context;
			_subscriptionService = Services.ServiceLocator.Current.GetService<ISubscriptionService>();

			_deactivateFeatureIfFails = settings.TryGetValue("DeactivateFeatureIfFails", out var value) && value.GetValue<bool>();
		}

		public override bool Run(IStorage storage, Configuration.StorageConverter.ConverterOptions options)
		{
			// The context's user types are read from the application-layer storage, so any other
			// storage is rejected with false.
			if (!(storage is ApplicationLayerStorage storageAdapter))
			{
				return false;
			}

			options.EventLog?.LogInformation(0, "Starting calculation for favorite data in converter {Converter}", nameof(TransmitFavoritesToSubscriptions));

			var remainingGroups = storage.FindEntities<IDiagram>(typeStringFilter: StorageUtility.Yield(GroupDiagramType, SubscriptionLinkGroup.DiagramType), itemKindFilter: null)
							.Where(g => GetOwner(g) is not null &&
										(g.Type == GroupDiagramType || g.GetShapes().IsNotEmpty())
										&& !StorageUtility.GetAttributeValue<bool>(g, "application/x-attribute.group-transferred-to-subscription-service", false))
							.ToList();

			// Finding nothing left to transfer counts as success, so repeated runs after a
			// complete transfer return true.
			if (remainingGroups.Count == 0)
			{
				options.EventLog?.LogInformation(0, "No remaining favorites groups were found to transfer in converter {Converter} and the process will be finished.", nameof(TransmitFavoritesToSubscriptions));
				return true;
			}

			var resolvedGroups = remainingGroups.ConvertAll(fg =>
			{
				var resolvedEntities = fg.GetShapes().OrderBy(x => x.ZIndex).Select(s =>
				{
					var pl = s.GetPermaLink();
					if (pl is null)
					{
						return null;
					}

					// The permalink's context key is loaded as an origin key. Entries that do not
					// resolve to a diagram or an item are filtered out just after.
					return StorageUtility.LoadByOriginKey<IEntity>(storage, pl.Properties.ContextKey);
				}).Where(p => StorageUtility.GetEntityType(p).In(typeof(IDiagram), typeof(IItem))).ToList();

				return (fg, resolvedEntities);
			}).Where(x => x.resolvedEntities.IsNotEmpty()).ToList();

			// Users of every configured user type except auth tokens qualify, provided they have a
			// profile email and are not flagged inactive.
			var validUsers = storage.FindEntities<IUser>(typeStringFilter: storageAdapter.Context.Method.UserTypes.Keys.Except("UTX_AUTH_TOKEN".YieldThis()))
			    .Where(u => !u.GetAttribute("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture).IsEmpty() && !StorageUtility.GetAttributeValue<bool>(u, "ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture))
			    .ToList();
			var validUserOriginKeys = validUsers.Select(u => u.OriginKey);

			// For example, 250 groups give chunks of 100, 100 and 50, so the logs show steps 1/3
			// to 3/3.
			var groupChunks = Chunk(resolvedGroups, 100);
			var numberOfGroupChunks = groupChunks.Count;
			var success = true;

			options.EventLog?.LogInformation(0, "{GroupCount} remaining favorite groups and subscription groups were found. The transmission to the service will start now in converter {Converter}.", resolvedGroups.Count, nameof(TransmitFavoritesToSubscriptions));

			var transferredGroups = 0;
			for (var i = 0; i < numberOfGroupChunks; i++)
			{
				var part = i + 1;
				try
				{
					var exportSubscriptionGroupsRequest = GenerateSubscriptionGroups(storageAdapter.Context, groupChunks[i], validUserOriginKeys);
					// The call blocks on the service task. An exception, or a false result, ends
					// the loop with success set to false.
					var exportResult = _subscriptionService.ExportSubscriptionGroups(_context, exportSubscriptionGroupsRequest).Result;
					if (!exportResult)
					{
						options.EventLog?.LogError(0, "Failed to transfer {ChunkSize} groups to the subscription service. Please contact your administrator for further information. (step {Part}/{Total})", groupChunks[i].Count, part, numberOfGroupChunks);
						success = false;
						break;
					}
					transferredGroups += groupChunks[i].Count;
					// Flagging happens after each successful chunk. If a later chunk fails, a
					// rerun skips the groups already sent. The whole chunk is flagged, including
					// groups that GenerateSubscriptionGroups skipped for an invalid owner.
					SetGroupTransferredFlag(groupChunks[i]);
					options.EventLog?.LogInformation(0, "Successfully transferred {TransferredCount}/{TotalGroups} groups to the subscription service (step {Part}/{Total})", transferredGroups, resolvedGroups.Count, part, numberOfGroupChunks);
				}
				catch (Exception exc)
				{
					exc.LogException(0, $"Error occurred in {nameof(TransmitFavoritesToSubscriptions)}", TraceEventType.Error);
					options.EventLog?.LogError(0, "Failed to transfer {ChunkSize} groups to the subscription service. Please contact your administrator for further information. (step {Part}/{Total})", groupChunks[i].Count, part, numberOfGroupChunks);
					success = false;
					break;
				}
			}

			// The feature is only disabled on failure when the DeactivateFeatureIfFails setting
			// asked for it.
			if (!success && _deactivateFeatureIfFails)
			{
				DeactivateSubscriptionServiceFetaureFlag(storage, _context);
			}

			if (success)
			{
				options.EventLog?.LogInformation(0, "The transmission of data was completed. The subscription feature can now be used.");
			}
			return success;
		}
		private void DeactivateSubscriptionServiceFetaureFlag(IStorage storage, IContext context)
		{
			// Looks up the feature-flag item by its feature id. Its underlying item is set to
			// disabled, and then the feature converter runs with the Disabled state.
			var featureItemStorageProxy = storage.FindEntity<IItem>("ATX_FEATURE_ID", "SubscriptionServiceFeature", PermissionType.None, new[] { "OTX_FEATURE_FLAG" }) as ItemProxy;
			featureItemStorageProxy.OriginItem.SetAttributeValue("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture, "AVTX_FEATURE_ACTIVATION_DISABLED");
			Features.RunConverter(context, featureItemStorageProxy, FlagState.Disabled);
		}

		/// <summary>
		/// Builds one export DTO per group whose owner is a valid user. Shared users are kept only
		/// if they are also valid users, and null entities are dropped from the subscription ids.
		/// </summary>
		private List<ExportSubscriptionGroupDto> GenerateSubscriptionGroups(IContext context, List<(IDiagram fg, List<IEntity> originKeys)> favoriteGroups, IEnumerable<string> validUserKeys)
		{
			var exportSubscriptionGroupsRequest = new List<ExportSubscriptionGroupDto>();

			foreach (var (group, entities) in favoriteGroups)
			{
				var ownerOriginKey = GetOwner(group);
				if (!validUserKeys.Contains(ownerOriginKey))
				{
					continue;
				}

				var names = GetNames(group, context);
				var subscriptionKeys = entities.ExcludeNullValues().Select(x => x.OriginKey);
				var userKeys = GetPermittedOriginKeys(context, group, "ATX_PERMISSION_USERS").Intersect(validUserKeys);

				exportSubscriptionGroupsRequest.Add(new ExportSubscriptionGroupDto()
				{
					Id = group.OriginKey,
					OwnerIds = ImmutableList.Create(ownerOriginKey),
					SubscriptionIds = subscriptionKeys.ToImmutableList(),
					Titles = names.ToImmutableDictionary(),
					UserIds = userKeys.ToImmutableList()
				});
			}

			return exportSubscriptionGroupsRequest;
		}

		/// <summary>
		/// Subscription link groups get one localized title per data culture, built from a fixed
		/// localization key and their AT_NAME for that culture. Other groups copy each AT_NAME
		/// culture value directly.
		/// </summary>
		private Dictionary<string, string> GetNames(IEntity entity, IContext context)
		{
			var names = new Dictionary<string, string>();
			if (entity.Type == SubscriptionLinkGroup.DiagramType)
			{
				context.DataCultures.ToList().ForEach(x => names.Add(x.Name, FrameworkServicesLocalizationUtility.AsLocalizable("FacetType.Users.RelatedUserSubscriptionsTable").GetLocalizedDisplayName(context.Storage, x, Configuration.CultureVariant.Standard, StorageUtility.GetAttributeValue<string>(entity, "AT_NAME", x))));
				return names;
			}
			entity.GetAttributes("AT_NAME".YieldThis(), null).ToList().ForEach(x => names.Add(x.Culture.Name, x.Value.ToString()));
			return names;
		}

		/// <summary>
		/// The group's creator is used as the owner, falling back to the diagram's related-user
		/// attribute.
		/// </summary>
		private string GetOwner(IDiagram group)
		{
			return group.GetOriginKey("AT_CRT_BY") ?? group.GetOriginKey(DiagramRelatedUserAttributeType);
		}

		/// <summary>
		/// Without the FavoriteGroupManagementSharing feature, no users are shared. Otherwise the
		/// users are collected from every permission-control holder that loads and whose permission
		/// set is not the one fixed key. The HashSet removes duplicates.
		/// </summary>
		private IEnumerable<string> GetPermittedOriginKeys(IContext context, IEntity entity, string permissionAttribute)
		{
			if (!context.ActivatedFeatures.Contains("FavoriteGroupManagementSharing"))
			{
				return Enumerable.Empty<string>();
			}

			var permissionHolders = entity.GetOriginKeys("ATX_PERMISSION_CONTROLS").ToList();
			var result = new HashSet<string>();
			foreach (var permissionHolder in permissionHolders)
			{
				var holder = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, permissionHolder);
				if (holder is null || holder.GetOriginKey("ATX_PERMISSION_SETS") == "3CE0EE75-7CE7-4D07-8749-9EC35397A386")
				{
					continue;
				}
				result.UnionWith(holder.GetOriginKeys(permissionAttribute));
			}
			return result;
		}

		private void SetGroupTransferredFlag(List<(IDiagram fg, List<IEntity> originKeys)> favoritesGroups)
		{
			foreach (var (group, _) in favoritesGroups)
			{
				group.SetAttributeValue("application/x-attribute.group-transferred-to-subscription-service", true);
			}
		}

		/// <summary>
		/// Consecutive GetRange slices of at most size elements, with the last slice holding the
		/// remainder. An empty source gives an empty list.
		/// </summary>
		private static List<List<T>> Chunk<T>(List<T> source, int size)
		{
			var chunks = new List<List<T>>();
			for (var index = 0; index < source.Count; index += size)
			{
				chunks.Add(source.GetRange(index, Math.Min(size, source.Count - index)));
			}
			return chunks;
		}
	}
}
