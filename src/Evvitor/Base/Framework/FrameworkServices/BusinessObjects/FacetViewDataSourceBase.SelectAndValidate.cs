using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	using System.Globalization;
	using System.Linq;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.Hooks;

	public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
	{
		#region Methods
		/// <summary>
		/// <para>Applies various filters to an <see cref="IEnumerable{T}">IEnumerable&lt;ProxyBase&gt;</see>. These filters are as follows:</para>
		/// <para>1. Removes all <c>null</c> values</para>
		/// <para>2. Removes all proxies where the token would not have permission to access them via <see cref="ProxyBase.CanAccess"/></para>
		/// <para>3. Removes all proxies where there is no content definition and the element is of an unsupported type for the selection</para>
		/// <para>4. Removes all proxies for which there is a filter set but the (optionally) underlying filter function returns <c>false</c></para>
		/// <para>5. Arranges the the proxies according to the (optional) sort comparer.</para>
		/// </summary>
		/// <param name="proxies">The proxies that are processed.</param>
		/// <param name="token">The token the proxies should be filtered for.</param>
		protected IEnumerable<ProxyBase> Select(IEnumerable<ProxyBase> proxies, ContextToken token)
		{
			// The lambda below captures this local, so the filter in effect when Select is called
			// is the one applied, even though the query runs lazily on enumeration.
			var filter = _filter;
			// An invalid token yields an empty sequence rather than an exception; callers cannot
			// tell this apart from "no matching elements".
			var selectedProxies = TryValidateToken(token)
				? proxies.CheckNull().ExcludeNullValues()
				: Enumerable.Empty<ProxyBase>();
			// Proxies without a primary entity type are always dropped, even when the access check
			// is disabled. Each later step only wraps the query, so nothing is evaluated until the
			// result is enumerated.
			selectedProxies = selectedProxies.Where(p => p.PrimaryEntityType != null &&
				(_disableAccessCheck || OverrideCanAccess(token, p) || p.CanAccess(token)));

			// ContentFilters is keyed by type name; a null or empty dictionary means no type
			// restriction at all.
			var type = ContentDefinition?.ContentFilters;
			if (type != null && type.Count > 0)
			{
				selectedProxies = selectedProxies.Where(
					p =>
					{
						var elementType = p.ElementType;

						// If no mapping required element mapped against a core class we have to check the main class
						if (elementType == null)
						{
							// With no element type, only the primary entity's type is matched
							// against the keys, and a miss falls through to false.
							if (type.ContainsKey(p.PrimaryEntity.Type))
							{
								return true;
							}
						}
						else
						{
							// An element type that is not valid for this token excludes the proxy
							// before any name match is tried.
							if (!elementType.IsValid(token))
							{
								return false;
							}
							// Names are compared ordinally, so "Process" and "process" do not
							// match.
							if (type.Any(f => StringComparer.Ordinal.Equals(elementType.Name, f.Key)))
							{
								return true;
							}
							// This was created because of labelled links between diagrams. No drill down was enabled for linked diagrams
							// except for diagrams directly connected to an Item. With this implementation linked diagrams retrieved
							// by drill down on a labelled link will also become mapped but not mapping required. So we must check
							// for proxies already mapped as mapping required but not the main entities.
							foreach (var item in elementType.OrderedMappings)
							{
								// A proxy also passes when any of its element type's mappings
								// names a filtered entity type.
								if (type.ContainsKey(item.EntityTypeString))
								{
									return true;
								}
							}
						}

						return false;
					});
			}

			if (filter != null)
			{
				// The custom filter only sees proxies that survived the token, access and
				// content-type checks.
				selectedProxies = selectedProxies.Where(p => filter(token, p));
			}

			if (!DisableSortingOnSelect)
			{
				if (SortComparer != null)
				{
					// SortComparer gives the main order and _sortComparer only breaks ties. When
					// SortComparer is null, _sortComparer alone decides the order.
					selectedProxies = _sortComparer == null
						? selectedProxies.OrderBy(p => p, SortComparer)
						: selectedProxies.OrderBy(p => p, SortComparer).ThenBy(p => p, _sortComparer);
				}
				else if (_sortComparer != null)
				{
					selectedProxies = selectedProxies.OrderBy(p => p, _sortComparer);
				}
			}

			// Use limit (if there are any valid cofiguration)
			if (ContentDefinition?.Limit > 0)
			{
				// The limit is applied after sorting, so the first N proxies in sort order are
				// kept. A limit of 0 or less means no limit.
				selectedProxies = selectedProxies.Take(ContentDefinition.Limit);
			}

			return selectedProxies;
		}

		/// <summary>
		/// When overwritten the element containers are shown despite the token role is
		/// - <see cref="Role.Access"/> or
		/// - <see cref="Role.Viewer"/>.
		/// When overwriting this, <paramref name="token"/> should be checked whether it is created for the
		/// variant that <see cref="Select(IEnumerable{ProxyBase}, ContextToken)"/> called for. In this case it
		/// should return <c>true</c> to show element containerd
		/// </summary>
		/// <param name="token">The token for which the hierarchy should be calculated for.</param>
		/// <returns><c>true</c> if the element containers should be shown; otherwise <c>false</c>.</returns>
		protected virtual bool ShowElementContainers(ContextToken token)
		{
			if (!IsHierarchical)
			{
				return false;
			}
			// Access and Viewer roles see element containers only when at least one non-master
			// variant exists; every other role sees them whenever the view is hierarchical.
			if (token.Role.In(Role.Access, Role.Viewer))
			{
				return VariantMetaData.Get(token.Context.Storage).Any(v => !v.IsMaster);
			}
			return true;
		}

		/// <summary>
		/// When overwritten the version containers are shown despite the token role is
		/// - <see cref="Role.Access"/> or
		/// - <see cref="Role.Viewer"/>.
		/// When overwriting this, <paramref name="token"/> should be checked whether it is created for the
		/// variant that <see cref="Select(IEnumerable{ProxyBase}, ContextToken)"/> called for. In this case it
		/// should return <c>true</c> to show version container.
		/// </summary>
		/// <param name="token">The token for which the hierarchy should be calculated for.</param>
		/// <returns><c>true</c> if the version containers should be shown; otherwise <c>false</c>.</returns>
		protected virtual bool ShowVersionContainers(ContextToken token)
		{
			if (!IsHierarchical)
			{
				return false;
			}
			// Access and Viewer roles never see version containers unless an override says
			// otherwise.
			if (token.Role.In(Role.Access, Role.Viewer))
			{
				return false;
			}
			// For other roles, version containers appear only when a non-master variant exists.
			return VariantMetaData.Get(token.Context.Storage).Any(v => !v.IsMaster);
		}

		/// <summary>
		/// Tries to move the parent of a proxy to a new parent if there is a current parent assiged.
		/// </summary>
		/// <param name="token">The token to run within.</param>
		/// <param name="proxy">The proxy to operate with.</param>
		/// <param name="currentParent">The current parent.</param>
		/// <param name="newParent">The new parent.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="proxy"/> is <c>null</c></exception>
		protected void TryMoveToParent(ContextToken token, ProxyBase proxy, ProxyBase currentParent,
			ProxyBase newParent)
		{
			if (proxy == null)
			{
				throw new ArgumentNullException(nameof(proxy));
			}
			// The old relation is removed before the new one is added, so the proxy is never left
			// under two parents at once.
			this.RemoveChildRelation(token, currentParent, proxy, null, false, false);
			// A failed add leaves the proxy without a parent, which is why the orphaned hook runs
			// instead.
			if (this.AddChildRelation(token, newParent, proxy, false))
			{
				// If the element has a parent we can run the service hooks on the new parent event
				ServiceHookUtility.RunServiceHooks(token.Context, token.User, proxy, PARENT_CHANGED_SERVICE_HOOK_EVENT, false);
			}
			else
			{
				// If the element has no parent we can run the service hooks on the orphanded event
				ServiceHookUtility.RunServiceHooks(token.Context, token.User, proxy, ELEMENT_ORPHANED_SERVICE_HOOK_EVENT,
					false);
			}
			// Permissions are recalculated in both cases, because they depend on the parent.
			PermissionHelper.RecalculatePermissions(proxy, proxy.Context, token.Facet);
		}

		/// <summary>
		/// Tries to validate the token for the use of this data source.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <param name="editPermissionsRequired"><c>true</c> if edit permissions are required; otherwise <c>false</c>.</param>
		/// <param name="creationPermissionsRequired"><c>true</c> if creation permissions are required; otherwise <c>false</c>.</param>
		/// <returns><c>true</c> if the token is valid; otherwise <c>false</c></returns>
		protected bool TryValidateToken(ContextToken token, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
		{
			string msg;
			return TryValidateToken(token, out msg, editPermissionsRequired, creationPermissionsRequired);
		}

		/// <summary>
		/// Tries to validate the token for the use of this data source.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <param name="errorMessage">The error message represents the error why <see cref="ContextToken.TryValidate"/> failed.</param>
		/// <param name="editPermissionsRequired"><c>true</c> if edit permissions are required; otherwise <c>false</c>.</param>
		/// <param name="creationPermissionsRequired"><c>true</c> if creation permissions are required; otherwise <c>false</c>.</param>
		/// <returns><c>true</c> if the token is valid; otherwise <c>false</c></returns>
		protected bool TryValidateToken(ContextToken token, out string errorMessage, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
		{
			// On success, errorMessage holds whatever TryValidate sets; on the early returns it
			// holds the reason.
			errorMessage = string.Empty;
			if (token == null)
			{
				errorMessage = "The token must not be null.";
				return false;
			}
			// This is not allowed - the token must be an instance that is well-defined at release time.
			// Otherwise the facet view is not coupled to its element type which is elementary.
			if (this.Facet.Type.Name != token.Facet.Type.Name)
			{
				errorMessage = $"The token's facet {token.Facet.Type.Name} does not match the current facet {Facet.Type.Name}";
				return false;
			}
			// Every required feature must be activated; an empty RequiredFeatures list always
			// passes.
			if (!this.RequiredFeatures.All(f => token.Context.ActivatedFeatures.Contains(f)))
			{
				// The message lists only the missing features, comma-separated.
				errorMessage = "The following features are required to use this data source and are not activated: " + string.Join(", ", this.RequiredFeatures.Where(f => !token.Context.ActivatedFeatures.Contains(f)));
				return false;
			}
			// With MapToEditorMode, validation runs on a copy of the token in the Editor role, so
			// the role check is done as if the caller were an editor.
			var tokenForValidation = MapToEditorMode ? ContextToken.CreateContextToken(token, Role.Editor) : token;
			return tokenForValidation.TryValidate(out errorMessage, editPermissionsRequired, creationPermissionsRequired);
		}

		/// <summary>
		/// Updates the parent on hierarchical relations of children based on <see cref="IFacetViewDataSource"/> configuration.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <param name="primaryProxy">The primary proxy represents the old parent.</param>
		/// <param name="secondaryProxies">The proxies for which the old parent should be update when possible.</param>
		protected void UpdateHierarchicalRelationsOfChildren(ContextToken token,
			ProxyBase primaryProxy,
			IEnumerable<ProxyBase> secondaryProxies)
		{
			var hierarchicalView = token.Facet.Type.HierarchicalView;
			if (hierarchicalView == null)
			{
				return;
			}
			// A privileged token is used so that children the caller cannot see are still moved.
			var tokenChildAccess = ContextToken.CreatePrivilegedContextToken(token.Context, token.User, token.Facet,
				hierarchicalView);
			foreach (var id in secondaryProxies)
			{
				// Each child of a secondary proxy is moved up to that proxy's own parent. When
				// there is no such parent, or the move fails, the child goes to primaryProxy
				// instead.
				var actualParent = tokenChildAccess.FacetView.DataSource.GetParentProxy(tokenChildAccess, id);
				// ToList takes a snapshot of the children, because removing relations inside the
				// loop would otherwise change the sequence being enumerated.
				var actualChildren = tokenChildAccess.FacetView.DataSource.GetProxies(tokenChildAccess, id).ToList();
				foreach (var subid in actualChildren)
				{
					this.RemoveChildRelation(tokenChildAccess, id, subid, null, false, false);
					if (actualParent == null ||
						 !tokenChildAccess.FacetView.DataSource.ChangeParent(tokenChildAccess, subid, actualParent))
					{
						tokenChildAccess.FacetView.DataSource.ChangeParent(tokenChildAccess, subid, primaryProxy);
					}
				}
			}
		}

		/// <summary>
		/// Validates if the token is usable with the current source
		/// </summary>
		/// <param name="token">The token.</param>
		/// <param name="editPermissionsRequired">if set to <c>true</c> [edit permissions required].</param>
		/// <param name="creationPermissionsRequired">if set to <c>true</c> [creation permissions required].</param>
		/// <exception cref="System.InvalidOperationException">The token is invalid due to the following reason:  + errorMessage</exception>
		protected void ValidateToken(ContextToken token, bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
		{
			string errorMessage;
			if (!this.TryValidateToken(token, out errorMessage, editPermissionsRequired, creationPermissionsRequired))
			{
				throw new InvalidOperationException("The token is invalid due to the following reason: " + errorMessage);
			}
		}

		private bool AddChildRelationForContainerShapeMappedRelation(ProxyBase parent, ProxyBase child, HierarchicalElementRelationType relationType, RelationMapping mapping, bool forceCreation)
		{
			var behaviour = this.Context.Behaviours.ReleaseBehaviour;
			behaviour.EnsureContainers(child.PrimaryEntity);
			var diagram = default(IDiagram);
			var structureContainer = behaviour.GetElementContainer(child.PrimaryEntity);
			// The primary mapping places the shape on the parent's mapped diagram; any other
			// mapping uses the parent's editor version diagram.
			if (relationType.PrimaryMapping == mapping)
			{
				diagram = parent.GetMappedDiagram();
			}
			else
			{
				diagram = behaviour.GetVersionEntity(parent.PrimaryEntity, Role.Editor, this.Context.Storage.GetSystemUser()) as IDiagram;
				// Unless forced, nothing is created when that diagram is not in process or in
				// review, yet true is returned, so the caller treats this as success.
				if (!forceCreation && !behaviour.IsInStates(diagram, behaviour.StateInProcess, behaviour.StateInReview))
				{
					return true;
				}
			}
			// False means the child is already defined by a shape of this mapping type on the same
			// diagram (compared by origin key), so no second shape is created.
			if (child.DefiningShape != null && child.DefiningShape.Diagram.OriginKey == diagram.OriginKey &&
				child.DefiningShape.Type == mapping.EntityTypeString)
			{
				return false;
			}
			child.HierarchicalShape = this.CreateContainerShapeMappedRelation(diagram, structureContainer, mapping);
			return true;
		}

		private void AddChildRelationForShapeMappedRelation(ProxyBase parent, ProxyBase child, RelationMapping mapping)
		{
			var diagram = parent.GetMappedDiagram();
			// When the child has no mapped item, the linked object item of its mapped diagram is
			// used; both may be null.
			IItem item = child.GetMappedItem() ?? child.GetMappedDiagram()?.GetLinkedObjectItem();
			child.HierarchicalShape = this.CreateContainerShapeMappedRelation(diagram, item, mapping);
			// A null item with a diagram child is the labelled-diagram case: the new shape's item
			// gets the child diagram linked to it.
			if (item == null && child.PrimaryEntity is IDiagram childDiagram)
			{
				// Labelled diagram
				child.HierarchicalShape.Item.AddLinkedDiagram(childDiagram);
			}
		}

		private bool AddOrRefreshChildRelation(ContextToken token, ProxyBase parent, ProxyBase child, out bool created, out bool removed, bool testExisting, bool tryDeleteSecondaryToExpired, bool forceCreation, bool executeServiceHooks = false)
		{
			if (parent == null)
			{
				throw new ParameterException("parent", "AddOrRefreshChildRelation");
			}
			if (child == null)
			{
				throw new ParameterException("child", "AddOrRefreshChildRelation");
			}
			created = false;
			removed = false;
			var relationType = this.GetHierarchicalRelationType(parent, child, token);
			// False here means no hierarchical relation type connects these two proxies, and
			// created and removed both stay false.
			if (relationType == null)
			{
				return false;
			}
			var storage = parent.Context.Storage;
			var hierarchyName = this.GetHierarchyName(token);

			using (var scope = new TransactionScope(storage))
			{
				var rb = this.Context.Behaviours.ReleaseBehaviour;
				// This is false only while the first mapping is handled. So removal of expired
				// children happens only for later mappings, and sourceEntity and targetEntity are
				// taken from the first mapping alone.
				var isContainerHierarchy = false;
				IEntity sourceEntity = null;
				IEntity targetEntity = null;
				// created is overwritten by each mapping that attempts a create, so it reflects
				// the last such attempt, not all of them.
				foreach (var mapping in relationType.Mappings)
				{
					switch (mapping.Type)
					{
						case RelationMappingType.ContainerToItemConnection:
							IItem pContainerItem = rb.GetElementContainer(parent.PrimaryEntity);
							IItem cItem = child.GetMappedItem();
							var containerToItemCreate = !testExisting || !ExistsItemMappedRelation(pContainerItem, cItem, relationType);
							var containerToItemRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (containerToItemCreate && !containerToItemRemove)
							{
								created = CreateItemMappedRelation(pContainerItem, cItem, relationType);
								if (created && !isContainerHierarchy)
								{
									sourceEntity = pContainerItem;
									targetEntity = child.PrimaryEntity;
								}
							}
							if (containerToItemRemove)
							{
								RemoveChildRelationForItemMappedRelation(pContainerItem, cItem, relationType);
								removed = true;
							}
							break;
						case RelationMappingType.ItemToContainerConnection:
							IItem pItem = parent.GetMappedItem();
							IItem cContainerItem = rb.GetElementContainer(child.PrimaryEntity);
							var itemToContainerCreate = !testExisting || !ExistsItemMappedRelation(pItem, cContainerItem, relationType);
							var itemToContainerRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (itemToContainerCreate && !itemToContainerRemove)
							{
								created = CreateItemMappedRelation(pItem, cContainerItem, relationType);
								if (created && !isContainerHierarchy)
								{
									sourceEntity = parent.PrimaryEntity;
									targetEntity = cContainerItem;
								}
							}
							if (itemToContainerRemove)
							{
								RemoveChildRelationForItemMappedRelation(pItem, cContainerItem, relationType);
								removed = true;
							}
							break;
						case RelationMappingType.ContainerToContainerConnection:
							rb.EnsureContainers(child.PrimaryEntity);
							IItem pTopItem = rb.GetElementContainer(parent.PrimaryEntity);
							IItem cBottomItem = rb.GetElementContainer(child.PrimaryEntity);
							var containerToContainerCreate = !testExisting || !ExistsItemMappedRelation(pTopItem, cBottomItem, relationType);
							var containerToContainerRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (containerToContainerCreate && !containerToContainerRemove)
							{
								created = CreateItemMappedRelation(pTopItem, cBottomItem, relationType);
								if (created && !isContainerHierarchy)
								{
									sourceEntity = pTopItem;
									targetEntity = cBottomItem;
								}
							}
							if (containerToContainerRemove)
							{
								RemoveChildRelationForItemMappedRelation(pTopItem, cBottomItem, relationType);
								removed = true;
							}
							break;
						case RelationMappingType.Item:
							IItem pItem2 = parent.GetMappedItem();
							IItem cItem2 = child.GetMappedItem();
							var itemToItemCreate = !testExisting || !ExistsItemMappedRelation(pItem2, cItem2, relationType);
							var itemToItemRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (itemToItemCreate && !itemToItemRemove)
							{
								created = CreateItemMappedRelation(pItem2, cItem2, relationType);
								if (created && !isContainerHierarchy)
								{
									sourceEntity = parent.PrimaryEntity;
									targetEntity = child.PrimaryEntity;
								}
							}
							if (itemToItemRemove)
							{
								RemoveChildRelationForItemMappedRelation(pItem2, cItem2, relationType);
								removed = true;
							}
							break;
						case RelationMappingType.Shape:
							bool shapeCreate = !testExisting || !ExistChildRelationForShapeMappedRelation(parent, child, relationType, mapping);
							var shapeRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (shapeCreate && !shapeRemove)
							{
								if (!isContainerHierarchy)
								{
									sourceEntity = parent.PrimaryEntity;
									targetEntity = child.PrimaryEntity;
								}
								this.AddChildRelationForShapeMappedRelation(parent, child, mapping);
								created = true;
							}
							if (shapeRemove)
							{
								var diagram = parent.GetMappedDiagram(); // Use of GetMappedDiagram() instead of DefiningShape.Diagram is necessary because primary mapping might not be placed on a diagram - so DefiningShape is null
								var childItem = child.GetMappedItem();
								// ToList materializes the matching shapes before any are deleted
								// from storage.
								foreach (var shape in diagram.GetShapes(mapping.EntityTypeString).Where(s => s.Item.PrimaryKey.Equals(childItem.PrimaryKey)).ToList())
								{
									// Shapes that still carry a structure connection are kept;
									// only unconnected shapes are deleted, together with their
									// corona entities.
									if (!shape.GetTargetShapes().Concat(shape.GetSourceShapes()).Any(s => s.IsStructureConnection()))
									{
										var coronaEntities = shape.GetCoronaEntitiesToDelete();
										this.Context.Storage.Delete(coronaEntities.Append(shape));
									}
								}
								removed = true;
							}
							break;
						case RelationMappingType.ContainerShape:
							bool containerShapeCreate = !testExisting || !ExistChildRelationForShapeMappedRelation(parent, child, relationType, mapping);
							bool containerShapeRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (containerShapeCreate && !containerShapeRemove)
							{
								if (!isContainerHierarchy)
								{
									sourceEntity = parent.PrimaryEntity;
									targetEntity = rb.GetElementContainer(child.PrimaryEntity);
								}
								if (!this.AddChildRelationForContainerShapeMappedRelation(parent, child, relationType, mapping, forceCreation))
								{
									// Returning here leaves the transaction scope without Commit,
									// and the hooks below are skipped.
									return false;
								}
								created = true;
							}
							if (containerShapeRemove)
							{
								var diagram = parent.GetMappedDiagram(); // Use of GetMappedDiagram() instead of DefiningShape.Diagram is necessary because primary mapping might not be placed on a diagram - so DefiningShape is null
								var childItem = rb.GetElementContainer(child.PrimaryEntity);
								foreach (var shape in diagram.GetShapes(mapping.EntityTypeString).Where(s => s.Item.PrimaryKey.Equals(childItem.PrimaryKey)).ToList())
								{
									if (!shape.GetTargetShapes().Concat(shape.GetSourceShapes()).Any(s => s.IsStructureConnection()))
									{
										var coronaEntities = shape.GetCoronaEntitiesToDelete();
										this.Context.Storage.Delete(coronaEntities.Append(shape));
									}
								}
								removed = true;
							}
							break;
						case RelationMappingType.Link:
							if (parent.PrimaryEntity is IItem parentItem && child.PrimaryEntity is IDiagram childDiagram)
							{
								// Create only when the diagram is not already linked. Other parent
								// and child entity combinations do nothing for this mapping.
								var linkCreate = !testExisting || !parentItem.GetLinkedDiagrams(childDiagram.Type).Any(childDiagram.Equals);
								var linkRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
								if (linkCreate && !linkRemove)
								{
									if (!isContainerHierarchy)
									{
										sourceEntity = parentItem;
										targetEntity = childDiagram;
									}
									parentItem.AddLinkedDiagram(childDiagram);
									created = true;
								}
								if (linkRemove)
								{
									parentItem.RemoveLinkedDiagram(childDiagram);
									removed = true;
								}
							}
							else if (parent.PrimaryEntity is IDiagram parentDiagram && child.PrimaryEntity is IItem childItem)
							{
								var linkCreate = !testExisting || !parentDiagram.GetLinkedItems(childItem.Type).Any(childItem.Equals);
								var linkRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
								if (linkCreate && !linkRemove)
								{
									if (!isContainerHierarchy)
									{
										sourceEntity = parentDiagram;
										targetEntity = childItem;
									}
									parentDiagram.AddLinkedItem(childItem);
									created = true;
								}
								if (linkRemove)
								{
									parentDiagram.RemoveLinkedItem(childItem);
									removed = true;
								}
							}
							break;
						case RelationMappingType.Attribute:
							// Attribute relations are always written: the existing value is
							// overwritten with the parent's Id, and testExisting is ignored.
							bool attributeCreate = true;
							var attributeRemove = isContainerHierarchy && tryDeleteSecondaryToExpired && rb.IsInStateExpired(child.PrimaryEntity);
							if (attributeCreate && !attributeRemove)
							{
								if (!isContainerHierarchy)
								{
									sourceEntity = parent.PrimaryEntity;
									targetEntity = child.PrimaryEntity;
								}
								// The child stores the parent Id in the attribute named by the
								// mapping being processed.
								child.SetAttributeValue(mapping.EntityTypeString, CultureInfo.InvariantCulture, parent.Id);
								created = true;
							}
							if (attributeRemove)
							{
								child.SetAttributeValue(mapping.EntityTypeString, CultureInfo.InvariantCulture, null);
								removed = true;
							}
							break;
					}
					// Remeber if complete hierarchy was already updated
					// If at least one object was element container hierarchy is already complete
					// We do not need to handle target/child objects of first run
					isContainerHierarchy = true;
				}
				// Only the first mapping sets targetEntity, and only when it actually created
				// something; otherwise the stored hierarchy is left unchanged.
				if (targetEntity != null)
				{
					storage.UpdateHierarchy(sourceEntity, targetEntity, hierarchyName);
				}
				scope.Commit();
			}
			// Hooks run only after a successful commit, never inside the transaction.
			if (executeServiceHooks)
			{
				ServiceHookUtility.RunServiceHooks(token.Context, token.User, child, PARENT_CHANGED_SERVICE_HOOK_EVENT, false);
			}
			return true;
		}

		private bool CanEditAccordingToCheckedOutAttribute(ContextToken token, ProxyBase proxy)
		{
			// Walks up through the diagram of the defining shape. Without a parent, the given
			// default decides.
			bool CheckParent(bool defaultValue)
			{
				var parent = proxy.DefiningShape?.Diagram is IDiagram d ? ProxyBase.Get(token.Context, d) : null;
				if (parent != null)
				{
					return CanEditAccordingToCheckedOutAttribute(token, parent);
				}
				return defaultValue;
			}
			if (token == null)
			{
				return false;
			}
			if (proxy == null)
			{
				return false;
			}
			// When exclusive checkout is not active, everything is editable.
			if (!token.Context.ActivatedFeatures.Contains("ExclusiveCheckoutFeature"))
			{
				return true;
			}
			if (proxy.ElementType?.IsExclusiveCheckoutRequired != true)
			{
				// An element that needs no checkout is editable unless a parent diagram that needs
				// checkout is checked out by someone else.
				return CheckParent(true);
			}
			var originKey = RelatedEntitiesContext.GetOriginKey(
				proxy.PrimaryEntity, "ATX_CHECKED_OUT_BY", CultureInfo.InvariantCulture);
			if (string.IsNullOrWhiteSpace(originKey))
			{
				// If the element needs checkout and nobody holds it, editing depends on the
				// parent. Without a parent, editing is refused.
				return CheckParent(false);
			}
			// Only the user whose origin key holds the checkout may edit; the comparison is
			// ordinal and case-sensitive.
			return originKey.Equals(token.User.OriginKey);
		}
		#endregion
	}
}
