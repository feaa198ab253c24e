/*
 * Extension methods on PermissionHelper withdraw, recalculate and set stored permissions for
 * proxies and entities. PermissionCalculationAfterImport maps imported entities to proxies and
 * splits them into users, groups and permission sets versus everything else. Inside a
 * PermissionWithdrawToRecalculationScope it withdraws their permissions, then recalculates them by
 * facet, through the Recalculate* methods. Each Recalculate* method wraps its case in a task for
 * PermissionCalculationQueue.EnqueueTask and returns the queue item. The Set* methods write
 * permission data onto entities: assigned permission sets, a control's owner, the permission for
 * other users, redirects for new proxies, and the permission set flags implied by a granted or
 * revoked permission.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class PermissionHelper
    {
        /// <summary>
        /// Runs the whole post-import cycle in a fixed order: load proxies, withdraw their
        /// permissions, then queue recalculation synchronously before the withdraw scope is
        /// disposed.
        /// </summary>
        public static void PermissionCalculationAfterImport(
			this IEnumerable<IEntity> importedEntities,
			IContext targetContext,
			IEventLog pluginLog,
			IEventLog contextLog)
        {
            // Only targetContext is required; either log may be null, so each log write is guarded
            // on its own.
            if (targetContext == null)
            {
                throw new ArgumentNullException(nameof(targetContext));
            }

            if (pluginLog != null)
            {
                LoggingUtility.LogInformation(pluginLog, 0, Resources.StartingPermissionCalculation);
            }

            if (contextLog != null)
            {
                LoggingUtility.LogInformation(contextLog, 0, Resources.StartingPermissionCalculation);
            }

            // An empty import still writes the finished messages, so every start message gets a
            // matching finish, and it returns before any transaction or scope is opened.
            if (importedEntities.IsEmpty())
            {
                if (contextLog != null)
                {
                    LoggingUtility.LogVerbose(contextLog, 0, "No entities for recalculation.");
                }

                if (pluginLog != null)
                {
                    LoggingUtility.LogInformation(pluginLog, 0, Resources.FinishedPermissionCalculation);
                }

                if (contextLog != null)
                {
                    LoggingUtility.LogInformation(contextLog, 0, Resources.FinishedPermissionCalculation);
                }

                return;
            }

            if (contextLog != null)
            {
                LoggingUtility.LogVerbose(contextLog, 0, "Loading Proxies");
            }

            // The token comes from the first imported entity whose facet the context rules can
            // determine; its Role and User choose which version entity the release behaviour
            // returns below.
            var contextToken = TryCreatePermissionCalculationContextToken(importedEntities.FirstOrDefault(e => targetContext.Rules.DetermineFacet(e) != null), targetContext, null);

            var rcb = targetContext.Behaviours.ReleaseBehaviour;

            List<ProxyBase> proxies;

            using (var ts = new TransactionScope(targetContext.Storage))
            {
                // Each entity becomes the proxy of its version entity for the token's role and
                // user, or of the entity itself when GetVersionEntity returns null; the entity is
                // also passed as IShape when it is one. Null proxies are dropped, Distinct removes
                // duplicates, and ToList runs the lazy query inside the transaction rather than
                // after commit.
                proxies = importedEntities.Select(e => ProxyBase.Get(targetContext, rcb.GetVersionEntity(e, contextToken.Role, contextToken.User) ?? e, e as IShape)).ExcludeNullValues().Distinct().ToList();
                ts.Commit();
            }

            // These two queries split the list: each proxy falls into exactly one of them. They
            // stay lazy, so they are evaluated again each time they are enumerated.
            var stdProxies = proxies.Where(p => !p.RequiresGlobalPermissionScope());
            var scopedProxies = proxies.Where(p => p.RequiresGlobalPermissionScope());

            if (contextLog != null)
            {
                LoggingUtility.LogVerbose(contextLog, 0, "Create permissions 'withdraw to recalculation' scope");
            }

            // Every withdraw and recalculation below happens inside this scope, and the scope is
            // disposed only after all recalculations have been queued.
            using (var withdrawScope = new PermissionWithdrawToRecalculationScope(targetContext))
            {
                if (contextLog != null)
                {
                    LoggingUtility.LogVerbose(contextLog, 0, "Withdraw permissions");
                }

                if (contextLog != null)
                {
                    LoggingUtility.LogVerbose(contextLog, 0, "Withdraw permissions std proxies");
                }

                // Ordinary proxies either lose all their permissions or get redirects; which of
                // the two happens is decided inside WithdrawAllPermissionsOrAddRedirects, using
                // this scope.
                stdProxies.WithdrawAllPermissionsOrAddRedirects(withdrawScope);

                if (contextLog != null)
                {
                    LoggingUtility.LogVerbose(contextLog, 0, "Withdraw permissions permission proxies");
                }

                // Users, groups and permission sets take a separate path: only their special
                // permissions are withdrawn.
                scopedProxies.WithdrawAllSpecialPermissionsForUser();

                if (contextLog != null)
                {
                    LoggingUtility.LogVerbose(contextLog, 0, "New calculation of permissions");
                }

                List<ProxyBase> allEntitiesWithPermission;

                using (var ts = new TransactionScope(targetContext.Storage))
                {
                    // Every entity with directly maintained permissions is mapped to a proxy the
                    // same way as the imported ones. Null proxies are not excluded here, so the
                    // lookup in the else branch uses p?.
                    allEntitiesWithPermission = targetContext.Storage.GetEntitiesWithPermissionDirectlyMaintained().Select(e => ProxyBase.Get(targetContext, rcb.GetVersionEntity(e, contextToken.Role, contextToken.User) ?? e, e as IShape)).Distinct().ToList();
                    ts.Commit();
                }

                // Picks the smaller set to recalculate, comparing counts from
                // CountWithPermissionChildren. For example, if the imported proxies count 50 and
                // all maintained ones count 400, only the imported ones are recalculated. If the
                // imported ones count 500 against 400, all maintained entities are recalculated
                // instead.
                if (proxies.CountWithPermissionChildren() <= allEntitiesWithPermission.CountWithPermissionChildren())
                {
                    // Groups the proxies by the type name of their calculation facet. A proxy
                    // without a facet gets a null key and is skipped by the check below.
                    foreach (var perPropFacetNameGroup in stdProxies.ToLookup(p => p.GetFacetForCalculation()?.Type.Name))
                    {
                        var perPropFacet = perPropFacetNameGroup.Key != null ? targetContext.Facets[perPropFacetNameGroup.Key] : null;
                        if (perPropFacet != null)
                        {
                            if (contextLog != null)
                            {
                                LoggingUtility.LogVerbose(contextLog, 0, "New calculation of permissions for imported std proxies of facet '{Key}'", perPropFacetNameGroup.Key);
                            }

                            // The true argument is runSynchronously, so each facet's calculation
                            // is queued to run synchronously while the withdraw scope is still
                            // open.
                            perPropFacetNameGroup.RecalculatePermissionsForRestrictable(perPropFacet, true);
                        }
                    }

                    if (contextLog != null)
                    {
                        LoggingUtility.LogVerbose(contextLog, 0, "New calculation of permissions for permission proxies");
                    }

                    // Only the imported users, groups and permission sets are recalculated, with a
                    // null facet; RecalculatePermissions routes each one to its own task type.
                    foreach (var scopedProxy in scopedProxies)
                    {
                        scopedProxy.RecalculatePermissions(targetContext, null, true);
                    }
                }
                else
                {
                    // The else branch recalculates per facet; the imported user, group and
                    // permission set proxies are queued one by one afterwards.
                    foreach (var perPropFacetNameGroup in allEntitiesWithPermission.ToLookup(p => p?.GetFacetForCalculation()?.Type.Name))
                    {
                        var perPropFacet = perPropFacetNameGroup.Key != null ? targetContext.Facets[perPropFacetNameGroup.Key] : null;
                        if (perPropFacet != null)
                        {
                            if (contextLog != null)
                            {
                                LoggingUtility.LogVerbose(contextLog, 0, "New calculation of permissions for all std permit-able proxies of facet '{Key}'", perPropFacetNameGroup.Key);
                            }
                            
                            perPropFacetNameGroup.RecalculatePermissionsForRestrictable(perPropFacet, true);
                        }
                    }

                    if (contextLog != null)
                    {
                        LoggingUtility.LogVerbose(contextLog, 0, "New calculation of permissions for permission proxies");
                    }

                    // This loop is the same as in the other branch. The imported users, groups and
                    // permission sets are handled one by one whichever set was recalculated above.
                    foreach (var scopedProxy in scopedProxies)
                    {
                        scopedProxy.RecalculatePermissions(targetContext, null, true);
                    }
                }

                if (contextLog != null)
                {
                    LoggingUtility.LogVerbose(contextLog, 0, "Dispose permissions 'withdraw to recalculation' scope");
                }
            }

            if (pluginLog != null)
            {
                LoggingUtility.LogInformation(pluginLog, 0, Resources.FinishedPermissionCalculation);
            }

            if (contextLog != null)
            {
                LoggingUtility.LogInformation(contextLog, 0, Resources.FinishedPermissionCalculation);
            }
        }

		/// <summary>
		/// Recalculates a single proxy for one facet in the proxy's own context; a null proxy
		/// passes a null context through.
		/// </summary>
		public static PermissionCalculationQueueItemBase RecalculatePermission(this ProxyBase proxy, Facet facet, bool runSynchronously = false, int maxSyncRetries = -1)
		{
			return proxy.RecalculatePermissions(proxy?.Context, facet, runSynchronously, maxSyncRetries);
		}

		// Use same signature as calculation of Users and Groups as we have to allow redirects to 
		// maintained/owned children that are necessary but not part of the calculation (as they are imported later.)

		public static PermissionCalculationQueueItemBase RecalculatePermissionRedirects(this IEnumerable<ProxyBase> proxies,
			Facet facet,
			bool runSynchronously = false,
			int maxSyncRetries = -1)
		{
			// The context comes from the first proxy. If the sequence is null or empty, or the
			// first proxy is null or has no context, nothing is queued and null is returned.
			var context = proxies?.FirstOrDefault()?.Context;

			if (context == null)
			{
				return null;
			}

			// Users, groups and permission-set items are removed because they have their own task
			// types. ToList fixes the filtered set before it is handed to the task.
			proxies = proxies.Where(p => !(p.PrimaryEntity is IUser ||
				p.PrimaryEntity is IUserGroup ||
				(p.PrimaryEntity is IItem pIte && pIte.Type == PERMISSIONSET_ITEM_TYPE))).ToList();

			// Queues one redirect task for the remaining proxies and the given facet.
			return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
					new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionRedirects(proxies, context, facet),
					runSynchronously,
					maxSyncRetries);
		}

		/// <summary>
		/// Dispatches by entity kind, in this order: a permission-set type first, then IUser, then
		/// IUserGroup, and anything else as a restrictable.
		/// </summary>
		public static PermissionCalculationQueueItemBase RecalculatePermissions(this ProxyBase proxy,
			IContext context,
			Facet facet,
			bool runSynchronously = false,
			int maxSyncRetries = -1)
		{
			if (proxy?.PrimaryEntity.Type == PERMISSIONSET_ITEM_TYPE)
			{
				return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
					new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionsForPermissionSet(
						new List<ProxyBase> { proxy },
						context),
					runSynchronously,
					maxSyncRetries);
			}

			if (proxy?.PrimaryEntity is IUser user)
			{
				// The user task gets null as its third argument, so no info task is attached,
				// unlike RecalculatePermissionsForUser.
				return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
					new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionsForUser(
						new List<ProxyBase> { proxy },
						context,
						null),
					runSynchronously,
					maxSyncRetries);
			}

			if (proxy?.PrimaryEntity is IUserGroup group)
			{
				return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
					new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionsForGroups(
						new List<ProxyBase> { proxy },
						context),
					runSynchronously,
					maxSyncRetries);
			}

			// Default treatment of restrictable entities and the like (Release Documents, Elements, diagrams, ...)
			var proxies = new List<ProxyBase> { proxy };

            // Restrictables get a Full calculation. False says the list does not contain all
            // maintained children, and null means no restriction to particular users.
            return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
				new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionsForRestrictable(
					proxies,
					context,
					facet,
					PermissionCalculationMode.Full,
					false,
					null),
				runSynchronously,
				maxSyncRetries);
		}

		/// <summary>
		/// The context check comes before the facet check. An empty or contextless list returns
		/// null even when facet is null, and only a non-empty list with a null facet throws
		/// ParameterException.
		/// </summary>
		public static PermissionCalculationQueueItemBase RecalculatePermissionsForRestrictable(this IEnumerable<ProxyBase> proxies,
			Facet facet,
			bool runSynchronously = false,
			int maxSyncRetries = -1,
			PermissionCalculationMode calculationMode = PermissionCalculationMode.Full,
			bool listOfProxiesContainsAllMaintainedChildren = false,
			IEnumerable<IUser> calculateForUsers = null)
        {
			var context = proxies?.FirstOrDefault()?.Context;

			if (context == null)
			{
                return null;
			}

			if (facet == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException(nameof(facet), nameof(RecalculatePermissionsForRestrictable));
			}

			// Keeps only non-null proxies that are not users, groups or permission sets and whose
			// calculation facet has the same type name as facet. For example, with facet A,
			// proxies of facet A, facet B and a user, only the facet A proxy remains. The filter
			// is not materialised, so it is evaluated when the task enumerates it.
			proxies = proxies.ExcludeNullValues().Where(p => !p.RequiresGlobalPermissionScope() && (p?.GetFacetForCalculation()?.Type.Name == facet?.Type.Name));

			return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
					new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionsForRestrictable(proxies,
						context,
						facet,
						calculationMode,
						listOfProxiesContainsAllMaintainedChildren,
						calculateForUsers),
					runSynchronously,
					maxSyncRetries);
		}

		/// <summary>
		/// Resets one user's permissions and queues their recalculation. The reset is committed in
		/// its own transaction before the task is queued, so the task starts from the withdrawn
		/// state.
		/// </summary>
		public static PermissionCalculationQueueItemBase RecalculatePermissionsForUser(this IUser user,
			IContext context,
			bool runSynchronously = false,
			int maxSyncRetries = -1,
			bool createInfoTask = false)
		{
			if (user == null)
			{
				// A null user throws ParameterException, whereas a null context throws
				// ArgumentNullException.
				throw new Evvitor.Base.Framework.Exceptions.ParameterException(nameof(user), nameof(RecalculatePermissionsForUser));
			}

			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			var storage = user.Storage;

			using (var ts = new TransactionScope(storage))
			{
				// The user's permission string is locked before the special permissions are
				// withdrawn, within the same transaction.
				FrameworkServices.Permissions.UserPermissionHashing.SetPermissionStringToLock(user.YieldThis());

				var oldPerms = storage.WithdrawAllSpecialPermissionsForUsers(user.YieldThis()).ToList();
				ts.Commit();
			}

			// The attribute dictionary is used only for the optional info task and marks a plugin
			// operation as in progress.
			var dic = new Dictionary<string, object>
			{
				["application/x-attribute.plugin-operation-in-progress"] = true
			};

			// An info task titled PermissionCalcUserInfoTask is created for the user only when
			// createInfoTask is true; otherwise infoTask stays null.
			var infoTask = createInfoTask ?
				context.Behaviours.TaskBehaviour.CreateTask(user, "PermissionCalcUserInfoTask", user, null, dic) : null;

			return Evvitor.Base.Framework.FrameworkServices.Permissions.PermissionCalculationQueue.EnqueueTask(
					new Evvitor.Base.Framework.FrameworkServices.Permissions.TaskRecalculatePermissionsForUser(ProxyBase.Get(context, user).YieldThis(), context, infoTask.YieldThis()),
					runSynchronously,
					maxSyncRetries);
		}

		/// <summary>
		/// True for users, groups and permission-set items, false for a null proxy and for every
		/// other entity. The import and restrictable paths use it to route these entities away from
		/// facet-based calculation.
		/// </summary>
		public static bool RequiresGlobalPermissionScope(this ProxyBase proxy)
        {
            return proxy != null && (proxy.PrimaryEntity is IUser || proxy.PrimaryEntity is IUserGroup || proxy.PrimaryEntity is IItem pIte && pIte.Type == PERMISSIONSET_ITEM_TYPE);
        }

		/// <summary>
		/// A null entity is ignored. Otherwise the origin keys of the given permission sets are
		/// written to the permission-sets attribute, with null passed through when permissionSets
		/// is null.
		/// </summary>
		public static void SetAssignedPermissionSets(this IEntity entity, IEnumerable<IItem> permissionSets)
        {
			if (entity == null)
            {
                return;
            }

            entity.SetOriginKeys(PERMISSIONSETS_ATTRIBUTE_TYPE, permissionSets?.Select(ps => ps.OriginKey));
        }

        /// <summary>
        /// Checks run in this order: a null control, a control not of the permission-control item
        /// type, then a null owner. Only after all three pass is the owner's permission base entity
        /// origin key written to the control's originkey attribute.
        /// </summary>
        public static void SetPermissionControlOwner(this IItem permissionControl, ProxyBase ownerProxy)
        {
            if (permissionControl == null)
            {
                throw new Evvitor.Base.Framework.Exceptions.ParameterException(nameof(permissionControl), nameof(SetPermissionControlOwner));
            }

            if (!PERMISSION_CONTROLS_ITEM_TYPE.Equals(permissionControl.Type))
            {
                throw new Evvitor.Base.Framework.Exceptions.ParameterException(nameof(permissionControl), "The parameter as to be of Type OTX_PERMISSION_CONTROL.");
            }

            if (ownerProxy == null)
            {
                throw new Evvitor.Base.Framework.Exceptions.ParameterException(nameof(ownerProxy), nameof(SetPermissionControlOwner));
            }

            permissionControl.SetAttributeValue("application/x-attribute.originkey", ownerProxy.GetPermissionBaseEntity().OriginKey);
        }

		/// <summary>
		/// The proxy overloads in this group only forward the proxy's PrimaryEntity and Context to
		/// the IEntity overloads.
		/// </summary>
		public static void SetPermissionForOtherUserTo(this ProxyBase proxy, IItem permissionSet)
        {
            proxy.PrimaryEntity.SetPermissionForOtherUserTo(permissionSet, proxy.Context);
        }

        public static void SetPermissionForOtherUserTo(this IEntity entity, IItem permissionSet, IContext context)
        {
            // A null permission set is not an error; it means leaving the other-user permission
            // unchanged.
            if (permissionSet == null)
            {
                entity.SetPermissionForOtherUserToUnchanged(context);

                return;
            }

            if (permissionSet.Type != PERMISSIONSET_ITEM_TYPE)
            {
                // Any item that is not of the permission-set type is rejected. The exception's
                // message is the parameter name.
                throw new ArgumentException(nameof(permissionSet));
            }

            // The IEntity overloads each build a context token from the entity and context and
            // pass it to the token-based overload.
            var contextToken = TryCreatePermissionCalculationContextToken(entity, context, null);

            entity.SetPermissionForOtherUserTo(permissionSet, contextToken);
        }

        public static void SetPermissionForOtherUserToNoPermissions(this ProxyBase proxy)
        {
            proxy.PrimaryEntity.SetPermissionForOtherUserToNoPermissions(proxy.Context);
        }

        public static void SetPermissionForOtherUserToNoPermissions(this IEntity entity, IContext context)
        {
            var contextToken = TryCreatePermissionCalculationContextToken(entity, context, null);

            entity.SetPermissionForOtherUserToNoPermissions(contextToken);
        }

        public static void SetPermissionForOtherUserToUnchanged(this ProxyBase proxy)
        {
            proxy.PrimaryEntity.SetPermissionForOtherUserToUnchanged(proxy.Context);
        }

        public static void SetPermissionForOtherUserToUnchanged(this IEntity entity, IContext context)
        {
            var contextToken = TryCreatePermissionCalculationContextToken(entity, context, null);

            entity.SetPermissionForOtherUserToUnchanged(contextToken);
        }

        /// <summary>
        /// Computes permission redirects for a batch of new proxies together, so that a proxy whose
        /// parent is also in the batch can be linked to it.
        /// </summary>
        public static void SetPermissionRedirectForNewProxies(this IEnumerable<ProxyBase> proxies)
        {
            // Null proxies are removed first, so an input of only nulls returns early like an
            // empty one.
            proxies = proxies.CheckNull().ExcludeNullValues();

            if (proxies.IsEmpty())
            {
                return;
            }

            // The calculation context runs in OnlyRedirects mode, with a token taken from the
            // first proxy. It collects the redirects found for every proxy of the batch in
            // AdditionalSlaveToMasterRedirects.
            var permissionCalculationContext = new PermissionCalculationContext(PermissionCalculationMode.OnlyRedirects,
                false,
                TryCreatePermissionCalculationContextToken(proxies.First()));
            // Shared by every call in the loop below, so redirects worked out for one proxy are
            // visible when later proxies are handled.
            var currentRedirections = new Dictionary<string, HashSet<string>>();
            // Keyed by primary key so a proxy's parent can be found in the batch. Two proxies with
            // the same primary key make ToDictionary throw.
            var allProxies = proxies.ToDictionary(p => p.PrimaryEntity.PrimaryKey, p => p);

            foreach (var proxy in proxies)
            {
                SetPermissionRedirectsForNewProxyWithParentInList(proxy, allProxies, permissionCalculationContext, currentRedirections, null);
            }

            // The storage of the first proxy is used for the whole batch. Existing redirects of
            // the slave keys are removed before the new ones are added, so each slave keeps only
            // its newly computed redirect.
            var storage = proxies.First().PrimaryEntity.Storage;
            storage.RemovePermissionRedirects(permissionCalculationContext.AdditionalSlaveToMasterRedirects.GetSlaveKeys());
            storage.AddPermissionRedirects(permissionCalculationContext.AdditionalSlaveToMasterRedirects);
        }

        public static void SetPermissionRedirectForNewProxy(this ProxyBase proxy)
        {
            if (proxy == null)
            {
                return;
            }

            // A single proxy is handled as a batch of one; a null proxy is ignored.
            proxy.YieldThis().SetPermissionRedirectForNewProxies();
        }

        /// <summary>
        /// Writes the permission set flags implied by granting or revoking the permission named by
        /// type. The flag for type itself is not written here; only the flags it implies or depends
        /// on are.
        /// </summary>
        public static void SetPermissionSetAttributes(this IContext context, IEntity entity, object value, string type, Method.IAttributeValueProvider provider = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Each permission kind's attribute type is resolved once, before the switch.
            var viewPS = GetPermissionSetAttributeType(PermissionType.ShowElement);
            var openPS = GetPermissionSetAttributeType(PermissionType.OpenElement);
            var editPS = GetPermissionSetAttributeType(PermissionType.EditElement);
            var deletePS = GetPermissionSetAttributeType(PermissionType.DeleteElement);
            var approvePS = GetPermissionSetAttributeType(PermissionType.ApproveElement);
            var newElemPS = GetPermissionSetAttributeType(PermissionType.NewElement);
            var newArchElemPS = GetPermissionSetAttributeType(PermissionType.NewArchitecturalElement);
            var editArchElemPS = GetPermissionSetAttributeType(PermissionType.EditArchitecturalElement);
            var deleteArchElemPS = GetPermissionSetAttributeType(PermissionType.DeleteArchitecturalElement);

            // Only a boxed true counts as granting. Any other value, including null or the string
            // "true", takes the revoke branch.
            if (true.Equals(value))
            {
                switch (GetPermissionType(type))
                {
                    // Granting ShowElement implies nothing further.
                    case PermissionType.ShowElement:
                        break;

                    case PermissionType.NewArchitecturalElement:
                        // Architectural permissions cascade only when
                        // ArchitecturalPermissionsFeature is active; otherwise granting them sets
                        // nothing.
                        if (!context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            break;
                        }

                        // Granting NewArchitecturalElement implies edit-architectural, new, show,
                        // open and edit.
                        entity.SetPermissionSetAttribute(provider, editArchElemPS, true);
                        entity.SetPermissionSetAttribute(provider, newElemPS, true);
                        entity.SetPermissionSetAttribute(provider, viewPS, true);
                        entity.SetPermissionSetAttribute(provider, openPS, true);
                        entity.SetPermissionSetAttribute(provider, editPS, true);
                        break;

                    case PermissionType.EditArchitecturalElement:
                        if (!context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            break;
                        }

                        // Granting EditArchitecturalElement implies show, open and edit.
                        entity.SetPermissionSetAttribute(provider, viewPS, true);
						entity.SetPermissionSetAttribute(provider, openPS, true);
						entity.SetPermissionSetAttribute(provider, editPS, true);
						break;

                    case PermissionType.DeleteArchitecturalElement:
                        if (!context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            break;
                        }

                        // Granting DeleteArchitecturalElement implies show, open and delete.
                        entity.SetPermissionSetAttribute(provider, viewPS, true);
						entity.SetPermissionSetAttribute(provider, openPS, true);
						entity.SetPermissionSetAttribute(provider, deletePS, true);
						break;

                    case PermissionType.OpenElement:
                        // Granting OpenElement implies only ShowElement.
                        entity.SetPermissionSetAttribute(provider, viewPS, true);
                        break;

                    case PermissionType.EditElement:
                    case PermissionType.ApproveElement:
                    case PermissionType.DeleteElement:
                        // Granting Edit, Approve or Delete implies show and open.
                        entity.SetPermissionSetAttribute(provider, viewPS, true);
                        entity.SetPermissionSetAttribute(provider, openPS, true);
                        break;

                    case PermissionType.NewElement:
                        // Granting NewElement implies show, open and edit, mirroring how
                        // NewArchitecturalElement implies edit-architectural.
                        entity.SetPermissionSetAttribute(provider, viewPS, true);
                        entity.SetPermissionSetAttribute(provider, openPS, true);
                        entity.SetPermissionSetAttribute(provider, editPS, true);
                        break;
                }
            }
            else
            {
                switch (GetPermissionType(type))
                {
                    case PermissionType.ShowElement:
                        // Revoking ShowElement clears every other flag, including the
                        // architectural ones when the feature is active.
                        entity.SetPermissionSetAttribute(provider, openPS, false);
                        entity.SetPermissionSetAttribute(provider, editPS, false);
                        entity.SetPermissionSetAttribute(provider, newElemPS, false);
                        entity.SetPermissionSetAttribute(provider, approvePS, false);
                        entity.SetPermissionSetAttribute(provider, deletePS, false);
                        if (context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            entity.SetPermissionSetAttribute(provider, editArchElemPS, false);
                            entity.SetPermissionSetAttribute(provider, newArchElemPS, false);
                            entity.SetPermissionSetAttribute(provider, deleteArchElemPS, false);
                        }

                        break;

                    case PermissionType.OpenElement:
                        // Revoking OpenElement clears every flag except Show.
                        entity.SetPermissionSetAttribute(provider, editPS, false);
                        entity.SetPermissionSetAttribute(provider, newElemPS, false);
                        entity.SetPermissionSetAttribute(provider, approvePS, false);
                        entity.SetPermissionSetAttribute(provider, deletePS, false);

                        if (context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            entity.SetPermissionSetAttribute(provider, editArchElemPS, false);
                            entity.SetPermissionSetAttribute(provider, newArchElemPS, false);
                            entity.SetPermissionSetAttribute(provider, deleteArchElemPS, false);
                        }

                        break;

                    case PermissionType.EditElement:
                        // Revoking EditElement clears NewElement and, with the feature,
                        // edit-architectural and new-architectural, but not Approve or Delete.
                        entity.SetPermissionSetAttribute(provider, newElemPS, false);

                        if (context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            entity.SetPermissionSetAttribute(provider, editArchElemPS, false);
                            entity.SetPermissionSetAttribute(provider, newArchElemPS, false);
                        }

                        break;

                    case PermissionType.DeleteElement:
							
                        // Revoking DeleteElement clears only delete-architectural, and only when
                        // the feature is active.
                        if (context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            entity.SetPermissionSetAttribute(provider, deleteArchElemPS, false);
                        }

                        break;

                    case PermissionType.NewElement:

                        // Revoking NewElement clears only new-architectural, and only when the
                        // feature is active.
                        if (context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        {
                            entity.SetPermissionSetAttribute(provider, newArchElemPS, false);
                        }

                        break;

                    // Revoking ApproveElement clears nothing else. Revoking any architectural type
                    // falls through the switch with no change.
                    case PermissionType.ApproveElement:
                        break;
                }
            }
        }
    }
}
