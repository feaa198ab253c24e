/*
 * Consolidates each SAML, web or OAuth user's subscription diagrams into the one diagram that
 * user's related-entities attribute points to. All users are processed in one transaction,
 * committed at the end. Users without such a key, or whose key is not among the diagrams found for
 * them, are logged when an event log is given and skipped. Run returns false before any change
 * when no system user can be found.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class RepairSubscriptionsAfterUserConsolidation : CustomStorageOperationBase
	{
		private readonly IContext _context;

		private readonly IEnumerable<string> _userTypes = new List<string>
		{
			"UTX_SAML_USER", "UTX_WebUser", "UTX_OAUTH_USER"
		};

		public RepairSubscriptionsAfterUserConsolidation(IContext context, OperationSetting settings)
		{
			this._context = context;
		}

		/// <inheritdoc />
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// Where is deferred, so the user filter is evaluated again for the fallback lookup and
			// for the loop.
			var users = StorageFindEntitiesUtility.GetAllUsers(storage).Where(u => CommonUtility.In(u.Type, _userTypes));

			// The storage's own system user is tried first, but only for an
			// ApplicationLayerStorage; otherwise a user with a fixed origin key among the filtered
			// users is used.
			var backupUser = (storage as ApplicationLayerStorage)?.GetSystemUser();
			// ReSharper disable once UseNullPropagation
			if (backupUser == null)
			{
				backupUser = users.FirstOrDefault(u => u.OriginKey == "a364f30b-a126-4a74-9e1a-1df87f2a6074");
			}

			var systemUser = backupUser;
			// With neither source yielding a user, the method stops before opening the
			// transaction.
			if (systemUser == null)
			{
				return false;
			}

			// Commit is reached only after every user is handled; if a step throws, the using
			// block disposes the scope without committing.
			using (var transactionScope = new TransactionScope(storage))
			{
				foreach (var user in users)
				{
					var userSubscriptionDiagramKey = RelatedEntitiesContext.GetOriginKey(user,
						SubscriptionLinkGroup.UserRelatedEntitiesAttributeType);
					if (string.IsNullOrEmpty(userSubscriptionDiagramKey))
					{
						if (options?.EventLog != null)
						{
							LoggingUtility.LogWarning(options.EventLog, 0,
								$"The user {user.Name} (Origin Key: {user.OriginKey}) has no subscription information. No repair possible.");
						}
						continue;
					}

					// Matches diagrams whose related-user attribute contains the key wrapped in
					// double pipes, e.g. "||k1||", so the key matches as a delimited entry and not
					// inside a longer key.
					var filter = new ViewAttributeFilter(SubscriptionLinkGroup.DiagramRelatedUserAttributeType,
						$"||{user.OriginKey}||", ViewAttributeFilter.ViewAttributeFilterOperator.Contains);

					var allDiagrams = CommonUtility.AsEnumerable<IDiagram>(StorageFindEntitiesUtility.FindEntities(storage,
						Enumerable.Empty<OrderByAttribute>(), -1, StorageUtility.YieldThis(typeof(IDiagram)),
						StorageUtility.YieldThis<string>(SubscriptionLinkGroup.DiagramType),
						filter, CultureInfo.InvariantCulture)).ToList();

					// The diagram named by the user's own key is the target that the others are
					// merged into.
					var systemSub = allDiagrams.FirstOrDefault(d => d.OriginKey == userSubscriptionDiagramKey);
					if (systemSub == null)
					{
						if (options?.EventLog != null)
						{
							LoggingUtility.LogWarning(options.EventLog, 0,
								$"The user {user.Name} (Origin Key: {user.OriginKey}) has no subscription information. No repair possible.");
						}
						continue;
					}

					// The target is removed from the list so it is not consolidated into itself;
					// Except also drops duplicate entries.
					allDiagrams =
						allDiagrams.Except(StorageUtility.YieldThis(systemSub)).ToList();
					PermaLinkUtility.ConsolidateSubscriptions(_context, systemSub, allDiagrams);
				}

				transactionScope.Commit();
				return true;
			}
		}
	}
}
