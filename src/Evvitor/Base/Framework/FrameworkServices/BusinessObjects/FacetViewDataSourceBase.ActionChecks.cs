using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.UI.WebControls;

using Evvitor.Base;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects {
	using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

	/// <summary>
	///   Represents the base for facet view data sources (core functionality).
	/// </summary>
	public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource {
		/// <summary>
		///   Changes the references of the users that are referenced by the user groups.
		/// </summary>
		private static void ChangeReferencesOfUserGroup(ContextToken token, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies) {
			if (token == null) {
				throw new ParameterException("token", "ChangeReferencesOfUserGroup");
			}

			if (masterProxy == null) {
				throw new ParameterException("masterProxy", "ChangeReferencesOfUserGroup");
			}

			if (slaveToken == null) {
				throw new ParameterException("slaveToken", "ChangeReferencesOfUserGroup");
			}

			if (slaveProxies == null) {
				throw new ParameterException("slaveProxies", "ChangeReferencesOfUserGroup");
			}

			// Every slave must wrap a user group, because later steps cast with "as" and would
			// otherwise dereference null.
			if (slaveProxies.Any(p => !(p.PrimaryEntity is IUserGroup))) {
				throw new InvalidOperationException("At least one slave user group was null.");
			}

			// An empty slave list is a no-op. The type check above passes vacuously on it.
			if (slaveProxies.IsEmpty()) {
				return;
			}

			// This is deferred and evaluated inside the call below, while the slave groups still
			// exist, because they are deleted later.
			var referencedSlaveEntities = slaveProxies.SelectMany(s => (s.PrimaryEntity as IUserGroup).GetEntitiesDirectlyReferencedByPermissionUserGroup());

			ChangeReferencesOfRelatedEntities(token, masterProxy, slaveProxies, referencedSlaveEntities);

			var newUserGroup = masterProxy.PrimaryEntity as IUserGroup;

			// Add missing user references from the associated users of the user groups
			foreach (var user in slaveProxies.SelectMany(p => (p.PrimaryEntity as IUserGroup).GetUsers()).Distinct()) {
				// Users are added only when missing, so a user present in both master and slave is
				// never added twice.
				if (!newUserGroup.ContainsUser(user)) {
					newUserGroup.AddUser(user);
				}
			}

			// Merge the set keys
			var masterKeys = masterProxy.PrimaryEntity.GetOriginKeys("ATX_PERMISSION_SETS");
			var slaveKeys = slaveProxies.SelectMany(p => p.PrimaryEntity.GetOriginKeys("ATX_PERMISSION_SETS")).Distinct();

			// The union keeps each permission set key once when master and slave share it.
			masterProxy.PrimaryEntity.SetOriginKeys("ATX_PERMISSION_SETS", masterKeys.Union(slaveKeys));

			// Delete slave user groups
			foreach (var slaveProxy in slaveProxies) {
				// Slaves are removed only after their users, keys and references have been copied
				// to the master.
				token.FacetView.DataSource.Remove(token, slaveProxy);
			}

			// Update inconsistent permissions after cleanup of entity references
			var referencedEntities = (masterProxy.PrimaryEntity as IUserGroup)
				.GetPermissableEntitiesReferencedByPermissionUserGroup(slaveToken.Context)
				.ToList();

			// Entities that no longer resolve to a proxy in the current context are skipped.
			var olderReferencedPermissableElementProxies = referencedEntities
				.Select(e => ProxyBase.Get(token.Context, e))
				.ExcludeNullValues();

			// Proxies are grouped by facet type name so permissions are recalculated once per
			// facet. The null key groups entities without a facet and recalculates them with a
			// null facet.
			foreach (var referencedPermissableEntityGroup in olderReferencedPermissableElementProxies.ToLookup(p => p.GetFacetForCalculation()?.Type.Name)) {
				var facet = referencedPermissableEntityGroup.Key == null ? null : token.Context.Facets[referencedPermissableEntityGroup.Key];

				referencedPermissableEntityGroup.RecalculatePermissionsForRestrictable(facet);
			}
		}

		/// <summary>
		///   Creates an item-mapped relation.
		/// </summary>
		/// <param name="parent"> The parent. </param>
		/// <param name="child"> The child. </param>
		/// <param name="relationType"> The relation type. </param>
		/// <returns> <c>true</c> if the operation was successful; otherwise, <c>false</c>. </returns>
		private static bool CreateItemMappedRelation(IItem parent, IItem child, HierarchicalElementRelationType relationType) {
			switch (relationType.CxnDirection) {
				case CxnDirection.FromParentToChild:
					return parent.Connect(child, out _, out _, out _, out _, it => it.Name == relationType.PrimaryMapping.EntityTypeString);
				case CxnDirection.FromChildToParent:
					return child.Connect(parent, out _, out _, out _, out _, it => it.Name == relationType.PrimaryMapping.EntityTypeString);
				default:
					throw new InvalidOperationException($"The relation between {parent.Type} and {child.Type} must specify a direction.");
			}
		}

		/// <summary>
		///   Checks for existance of the item-mapped relation.
		/// </summary>
		/// <param name="parent"> The parent item. </param>
		/// <param name="child"> The child item. </param>
		/// <param name="relationType"> The relation type. </param>
		/// <returns> <c>true</c> if the special (meta-)item exists; otherwise, <c>false</c>. </returns>
		private static bool ExistsItemMappedRelation(IItem parent, IItem child, HierarchicalElementRelationType relationType) {
			switch (relationType.CxnDirection) {
				case CxnDirection.FromParentToChild:
					return parent.GetConnectedTargetItems(child.Type, relationType.PrimaryMapping.EntityTypeString).Any(i => i.Equals(child));
				case CxnDirection.FromChildToParent:
					return child.GetConnectedTargetItems(parent.Type, relationType.PrimaryMapping.EntityTypeString).Any(i => i.Equals(parent));
				default:
					throw new InvalidOperationException($"The relation between {parent.Type} and {child.Type} must specify a direction.");
			}
		}

		/// <summary>
		///   Gets the diagrams that will be deleted if the passed item is deleted.
		/// </summary>
		/// <param name="releaseBehaviour"> The release behaviour. </param>
		/// <param name="item"> The item. </param>
		/// <returns> The linked diagrams that will be deleted if the passed item is deleted. </returns>
		private static IEnumerable<IDiagram> GetLinkedDiagramsToDelete(ReleaseCycleBehaviourBase releaseBehaviour, IItem item) {
			if (releaseBehaviour == null) {
				return Enumerable.Empty<IDiagram>();
			}

			if (item == null) {
				return Enumerable.Empty<IDiagram>();
			}

			var type = releaseBehaviour.GetReleaseCycleElementType(item);

			// An item outside any release cycle type takes all its linked diagrams with it.
			if (type == null) {
				return item.GetLinkedDiagrams();
			}

			if (type.IsElementContainer(item)) {
				// A container keeps diagrams that belong to its version container or versions.
				// Only its own other diagrams go with it.
				return item.GetLinkedDiagrams().Where(d => !type.IsVersionContainer(d) && !type.IsVersionEntity(d));
			}

			if (type.IsVersionContainer(item)) {
				return item.GetLinkedDiagrams().Where(d => !type.IsElementContainer(d) && !type.IsVersionEntity(d));
			}

			if (type.IsVersionEntity(item)) {
				// A version deletes only diagrams linked to exactly one item, meaning itself, so
				// shared diagrams survive.
				return item.GetLinkedDiagrams().Where(d => !type.IsElementContainer(d) && !type.IsVersionContainer(d) && d.GetLinkedItems().One());
			}

			return Enumerable.Empty<IDiagram>();
		}

		private static ReadOnlyCollectionContext GetReadOnlyCollectionContext(ContextToken token, ReadOnlyCollectionContext readOnlyCollectionContext) {
			// A non-default override on the facet view always wins over the value passed in.
			if (token.FacetView.OverrideReadOnlyCollectionContext != default(ReadOnlyCollectionContext)) {
				return token.FacetView.OverrideReadOnlyCollectionContext;
			}

			return readOnlyCollectionContext;
		}

		private static ReadOnlyContext GetReadOnlyContext(ContextToken token, ReadOnlyContext readOnlyContext) {
			if (token.FacetView.OverrideReadOnlyContext != default(ReadOnlyContext)) {
				return token.FacetView.OverrideReadOnlyContext;
			}

			return readOnlyContext;
		}

		private static bool IsValidByPersonalFilters(IEntity entity, ContextToken token) {
			if (entity == null) {
				return false;
			}

			if (token == null) {
				return false;
			}

			var viewFilter = token.GetPersonalizedFilter(null);

			if (viewFilter == null) {
				return true;
			}

			return StorageFindEntitiesUtility.EvaluateViewFilter(entity, CultureInfo.CurrentUICulture, e => entity, viewFilter);
		}

		private static bool IsValidProperty(ContextToken token, FacetViewProperty property) {
			if (!UserUtility.IsValidByTags(property.GroupItem, token.Filters)) {
				return false;
			}

			// Data sources that allow all properties on empty primary type filters skip the
			// attribute checks below. The tag check above still applies.
			if (((token.FacetView.DataSource as FacetViewDataSourceBase)?.AllowAllPropertiesOnEmptyPrimaryTypeFilters).GetValueOrDefault()) {
				return true;
			}

			// Validate identifiable relation attributes against primary filters
			if (property.GroupItem is Attribute att) {
				return token.PossibleAttributes.Contains(att.Key);
			}

			// Properties that are not relation attributes, or that have a blank relation
			// attribute, are always valid.
			return !(property.GroupItem is IRelationAttributeContext ac) || string.IsNullOrWhiteSpace(ac.RelationAttribute) || token.PossibleAttributes.Contains(ac.RelationAttribute);
		}

		/// <summary>
		///   Removes the item-mapped relation from its child items.
		/// </summary>
		/// <param name="parent"> The parent. </param>
		/// <param name="child"> The child. </param>
		/// <param name="relationType"> The relation type. </param>
		/// <returns> <c>true</c> if the operation was successful; otherwise, <c>false</c>. </returns>
		private static bool RemoveChildRelationForItemMappedRelation(IItem parent, IItem child, HierarchicalElementRelationType relationType) {
			switch (relationType.CxnDirection) {
				case CxnDirection.FromParentToChild:
					// The link item is found by the origin key of its first target. A link item
					// with no targets makes First throw.
					var relationItem = parent?.GetTargetItems(relationType.PrimaryMapping.EntityTypeString).FirstOrDefault(c => c.GetTargetItems().First().OriginKey == child?.OriginKey);

					if (relationItem == null) {
						return false;
					}

					// Since we cannot explicitely determine the DestinationEntity (because a link may have multiple targets),
					// we need to physically delete the item to which we want to remove the link
					parent.Storage.Delete(relationItem.PrimaryKey);

					break;
				case CxnDirection.FromChildToParent:
					var childRelationItem = child?.GetTargetItems(relationType.PrimaryMapping.EntityTypeString).FirstOrDefault(c => c.GetTargetItems().First().OriginKey == parent?.OriginKey);

					if (childRelationItem == null) {
						return false;
					}

					// Since we cannot explicitely determine the DestinationEntity (because a link may have multiple targets),
					// we need to physically delete the item to which we want to remove the link
					parent.Storage.Delete(childRelationItem.PrimaryKey);

					break;
			}

			// An unrecognised direction falls through and still reports true.
			return true;
		}

		/// <summary>
		///   Determines whether the specified proxy can change its parent.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be checked. </param>
		public bool CanChangeParent(ContextToken token, ProxyBase proxy) {
			if (!CanChangeParentValidate(token)) {
				return false;
			}

			if (proxy == null) {
				return false;
			}

			var masterOriginKey = proxy.GetAttributeValue("application/x-attribute.connection-master-entity", CultureInfo.InvariantCulture);

			// Connection elements may only be moved the old master
			if (masterOriginKey != null) {
				// A non-null master key requires the current user to be that master. A null user
				// never matches, so privilege cannot bypass this check.
				if (!masterOriginKey.Equals(token.User?.OriginKey)) {
					return false;
				}
			}

			// Privileged users skip the subclass check but not the connection-master rule above.
			if (token.User?.IsPrivileged == true) {
				return true;
			}

			return CanChangeParentInternal(token, proxy);
		}

		/// <summary>
		///   Determines whether the specified proxies can consolidate.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The source proxy that should be checked. </param>
		/// <returns> <c>true</c> if the proxies can be consolidated; otherwise <c>false</c>. </returns>
		public bool CanConsolidate(ContextToken token, ProxyBase proxy) {
			if (!CanConsolidateValidate(token)) {
				return false;
			}

			if (proxy == null) {
				return false;
			}

			return CanConsolidateInternal(token, proxy);
		}

		/// <summary>
		///   Determines whether the specified proxy can be copied.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be checked. </param>
		public bool CanCopy(ContextToken token, ProxyBase proxy) {
			if (!CanCopyValidate(token)) {
				return false;
			}

			if (proxy == null) {
				return false;
			}

			return CanCopyInternal(token, proxy);
		}

		/// <summary>
		///   Determines whether the current element can be inserted.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be checked. </param>
		/// <param name="type"> The element type which is added (optional). </param>
		public bool CanInsert(ContextToken token, ProxyBase proxy, string type) {
			ElementType elementType = null;

			if (!CanInsertValidate(token)) {
				return false;
			}

			// A null proxy means insertion at the root, which has no mapped diagram to check
			// against a threshold.
			if (proxy != null && proxy.GetMappedDiagram().DiagramMaximumThresholdReached()) {
				return false;
			}

			if (!string.IsNullOrWhiteSpace(type) && token.Context.RuleSet.ElementTypes.TryGetValue(type, out elementType)) {
				// The type lookup is only done for a non-blank, known type. Otherwise elementType
				// stays null for the permission checks below.
				if (elementType.IsCreationDisabled && !token.User.IsPrivileged) {
					return false;
				}
			}

			if (!token.IsNotRestrictedByPermissions(elementType)) {
				// Check for matrix permissions for evaluation mode
				if (!token.IsPermitted(proxy?.PrimaryEntity, RequiredInsertPermission)) {
					return false;
				}

				// Check if the architectural permission is required and exists
				if (token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature")
					&& elementType?.IsArchitectural == true) {
					if (!token.IsPermitted(proxy?.PrimaryEntity, PermissionType.NewArchitecturalElement)) {
						return false;
					}
				}
			}

			// The editor flag is honoured only when the attribute type exists on the element.
			// Architects are exempt.
			if (token.User.IsInRole(Role.Architect) == false
				&& proxy != null
				&& Context.Method.GetAttributeTypeRef(proxy.PrimaryEntity, "ATX_EDITOR_CAN_INSERT") != null
				&& proxy.PrimaryEntity.GetAttributeValue<bool>("ATX_EDITOR_CAN_INSERT", CultureInfo.InvariantCulture) == false) {
				return false;
			}

			return CanInsertInternal(token, proxy, type);
		}

		/// <summary>
		///   Determines whether the specified proxy can be moved.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be checked. </param>
		public bool CanMove(ContextToken token, ProxyBase proxy, MoveAction moveAction) {
			if (!CanMoveValidate(token)) {
				return false;
			}

			if (proxy == null) {
				return false;
			}

			// A null element type does not block moving; only an explicit false does.
			if (proxy.ElementType?.CanMove == false) {
				return false;
			}

			return CanMoveInternal(token, proxy, moveAction);
		}

		/// <summary>
		///   Determines whether the specified proxy can navigate into its contents.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be checked. </param>
		public bool CanNavigate(ContextToken token, ProxyBase proxy) {
			if (!TryValidateToken(token)) {
				return false;
			}

			if (proxy == null) {
				return false;
			}

			// Viewer and Access roles can navigate only into elements that the release behaviour
			// shows in viewer mode.
			if (token.Role == Role.Viewer || token.Role.In(Role.Access, Role.Viewer)) {
				if (!token.Context.Behaviours.ReleaseBehaviour.IsVisibleInViewerMode(proxy, token)) {
					return false;
				}
			}

			return CanNavigateInternal(token, proxy);
		}

		/// <summary>
		///   Determines whether [can refresh child relations] [the specified token].
		/// </summary>
		/// <param name="token"> The token. </param>
		/// <param name="proxy"> The proxy. </param>
		/// <returns> <c>true</c> if this instance [can refresh child relations] [the specified token]; otherwise, <c>false</c>. </returns>
		/// <remarks>
		///   The default implementation always returns <value>false</value>. <p> Override this method if you want to refresh child
		///   relations while walking the tree (e.g. if the child proxies may change). </p>
		/// </remarks>
		public virtual bool CanRefreshChildRelations(ContextToken token, ProxyBase proxy) {
			return false;
		}

		/// <summary>
		///   Determines whether the specified proxy can be removed.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be checked. </param>
		public bool CanRemove(ContextToken token, ProxyBase proxy) {
			if (proxy == null) {
				return false;
			}

			// We must also return true for queries on dialog proxies
			// even though the facet does not allow removal, so that the dialog can forward
			// the request to the parent proxy, which in turn returns the result of this method
			if (proxy.GetMappedItem()?.Kind == ItemKind.DialogProxy) {
				return true;
			}

			if (!CanRemoveValidate(token)) {
				return false;
			}

			return CanRemoveInternal(token, proxy) == true;
		}

		/// <summary>
		///   Determines whether the specified selection can be removed.
		/// </summary>
		/// <param name="selection"> The selection that should be checked. </param>
		public virtual bool CanRemove(FacetViewSelection selection) {
			if (selection == null) {
				return false;
			}

			var proxy = selection.FacetView.DataSource.GetProxy(selection);

			if (proxy == null) {
				return false;
			}

			// We must also return true for queries on dialog proxies
			// even though the facet does not allow removal, so that the dialog can forward
			// the request to the parent proxy, which in turn returns the result of this method
			if (proxy.GetMappedItem()?.Kind == ItemKind.DialogProxy) {
				return true;
			}

			return CanRemove(selection?.Token, proxy);
		}

		/// <summary>
		///   Re-parents the specified proxy to be a child of the given parents,
		///   when it supports the 'change parent' function.
		/// </summary>
		/// <param name="token"> The current context token. </param>
		/// <param name="proxy"> The proxy that should be moved to a new parent proxy. </param>
		/// <param name="parentProxy"> The desired parent proxy. </param>
		public bool ChangeParent(ContextToken token, ProxyBase proxy, ProxyBase parentProxy) {
			if (!ChangeParentValidate(token)) {
				return false;
			}

			if (proxy == null) {
				return false;
			}

			if (parentProxy == null) {
				return false;
			}

			if (!CanChangeParent(token, proxy)) {
				return false;
			}

			// Prevent cyclical reference
			var rootPath = GetRootPath(token, parentProxy);

			if (rootPath.Contains(proxy)) {
				return false;
			}

			var result = ChangeParentInternal(token, proxy, parentProxy);

			// Permissions are recalculated only after a successful move, because inherited
			// permissions depend on the new parent.
			if (result && proxy.CanHaveOwnPermission()) {
				// Re-calculate permission of moved elements
				proxy.RecalculatePermission(token.Facet);
			}

			return result;
		}

		/// <summary>
		///   Consolidates the proxy into the slave proxy.
		/// </summary>
		/// <param name="masterToken"> The master context token. </param>
		/// <param name="masterProxy"> The master proxy. </param>
		/// <param name="slaveToken"> The slave context token. </param>
		/// <param name="slaveProxies"> The slave proxies. </param>
		/// <param name="removedProxies"> The origin keys of the proxies, that have been removed during the operation (outgoing). </param>
		/// <returns> <c>true</c> if the operation was successful; otherwise, <c>false</c>. </returns>
		public virtual bool Consolidate(ContextToken masterToken, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies, out IEnumerable<string> removedProxies) {
			if (masterProxy == null) {
				throw new ParameterException("masterProxy", "Consolidate");
			}

			if (slaveProxies == null) {
				throw new ParameterException("slaveProxies", "Consolidate");
			}

			var releaseBehaviour = masterToken.Context.Behaviours.ReleaseBehaviour;

			if (releaseBehaviour.IsUnderVersionManagement(masterProxy.PrimaryEntity)) {
				// Under version management, the master joins the candidates, root elements are
				// dropped, and candidates are grouped by element container. Only containers
				// holding exactly one candidate survive, so two versions of the same element are
				// never merged; the master is then removed again. Example: if two slaves share one
				// container, both are discarded.
				slaveProxies = slaveProxies
					.Where(x => CanConsolidateElementTypes(masterProxy.ElementType, x.ElementType))
					.Union(masterProxy.YieldThis())
					.Where(x => !x.IsRootElement)
					.ToLookup(p => masterToken.Context.Behaviours.ReleaseBehaviour.GetElementContainer(p.PrimaryEntity))
					.Where(group => group.Count() == 1)
					.SelectMany(group => group)
					.Except(masterProxy.YieldThis());
			}
			else {
				slaveProxies = slaveProxies
					.Where(x => !x.IsRootElement && CanConsolidateElementTypes(masterProxy.ElementType, x.ElementType));
			}

			if (!masterToken.User.IsAdmin()) {
				// Non-admins cannot consolidate slaves whose read-only context is All; admins keep
				// them.
				slaveProxies = slaveProxies.CheckNull().Where(x => !x.PrimaryEntity.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context", CultureInfo.InvariantCulture).In(ReadOnlyContext.All));
			}

			// The removed keys are captured after the read-only filter, so they list only the
			// proxies that are consolidated.
			removedProxies = slaveProxies
				.Select(p => p.OriginKey)
				.ToList();

			// Returns false without touching permalinks or storage when nothing is left to merge,
			// for example when every slave was a root element, an incompatible type, or read-only.
			if (slaveProxies.CheckNull().IsEmpty()) {
				return false;
			}

			// Update permalinks in order to avoid possible dead links after consolidation
			foreach (var slaveProxy in slaveProxies) {
				// Permalinks are retargeted before the transaction opens, so they are not part of
				// the rollback if a later step fails.
				PermaLinkUtility.TryUpdateTarget(masterToken, slaveProxy, masterProxy);
			}

			using (var transaction = new TransactionScope(masterToken.Context.Storage)) {
				// Children of the slaves are rehung before references change, and only for
				// hierarchical facets.
				if (masterToken.Facet.Type.IsHierarchical) {
					UpdateHierarchicalRelationsOfChildren(masterToken, masterProxy, slaveProxies);
				}

				// The dispatch is by the entity type of the master's primary mapping. Any other
				// type leaves the scope without Commit and returns false.
				if (masterProxy.ElementType.PrimaryMapping.EntityType == typeof(IItem)) {
					ChangeReferencesOfItem(masterToken, masterProxy, slaveToken, slaveProxies);
				}
				else if (masterProxy.ElementType.PrimaryMapping.EntityType == typeof(IUser)) {
					ChangeReferencesOfUser(masterToken, masterProxy, slaveToken, slaveProxies);
				}
				else if (masterProxy.ElementType.PrimaryMapping.EntityType == typeof(IUserGroup)) {
					ChangeReferencesOfUserGroup(masterToken, masterProxy, slaveToken, slaveProxies);
				}
				else {
					return false;
				}

				// Container origin key attributes on the master are reset after the references are
				// moved and before commit.
				releaseBehaviour.ResetAllContainerOriginKeyAttributes(masterProxy.PrimaryEntity);

				transaction.Commit();

				return true;
			}
		}
	}
}
