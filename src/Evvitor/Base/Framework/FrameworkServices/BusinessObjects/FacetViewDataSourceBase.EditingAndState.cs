namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;

	public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
	{
		/// <summary>
		/// <see cref="IFacetViewDataSource.GetVersions" />
		/// </summary>
		public virtual IEnumerable<ProxyBase> GetVersions(FacetViewSelection selection)
		{
			// An absent or invalid token yields no versions rather than an exception, so callers
			// can always enumerate the result.
			if (selection == null || selection.Token == null || !selection.Token.IsValid)
			{
				return Enumerable.Empty<ProxyBase>();
			}

			ReleaseCycleBehaviourBase behaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
			if (behaviour == null)
			{
				// cannot handle this case without release cycle behaviour
				return Enumerable.Empty<ProxyBase>();
			}

			ProxyBase proxy = this.GetProxy(selection);
			if (proxy == null)
			{
				return Enumerable.Empty<ProxyBase>();
			}

			IItem elementContainer = behaviour.GetElementContainer(proxy.PrimaryEntity);
			if (elementContainer == null)
			{
				return Enumerable.Empty<ProxyBase>();
			}

			// An unknown or missing variant key falls back to the master variant, so a variant is
			// always supplied to the release behaviour.
			VariantMetaData variant = VariantMetaData.Get(selection.Token.Context.Storage, selection.VariantKey) ?? VariantMetaData.GetMaster(selection.Token.Context.Storage);

			IEntity versionContainer = behaviour.GetVersionContainersFromElementContainer(elementContainer, selection.Token.User, variant, false).FirstOrDefault();
			IEntity supplied = versionContainer ?? elementContainer;
			// Versions are read from the first version container visible to the user in the
			// variant, or from the element container when there is none.
			IEnumerable<ProxyBase> allVersions = behaviour.GetVersionEntities(supplied, selection.Token.Role, selection.Token.User, variant, false)
				.Select(e => this.GetProxy(selection.Token, e.OriginKey))
				.ExcludeNullValues();

			// getting versions of an expired item, should return only versions of the same internal stereotype (to avoid telling the user that a function is also version of a business process)
			ReleaseCycleElementType elementType = behaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
			// Without a release cycle element type there is nothing to compare against, so every
			// version is returned unfiltered.
			if (ReferenceEquals(elementType, null))
			{
				return allVersions;
			}

			// Types are compared by reference, so a version only survives if the behaviour hands
			// back the very same type instance as for the selected element.
			return allVersions.Where(p => ReferenceEquals(behaviour.GetReleaseCycleElementType(p.PrimaryEntity), elementType));
		}

		/// <summary>Determines whether a given <see cref="ProxyBase" /> has children.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <returns><c>true</c> if it has any children; <c>false</c> otherwise.</returns>
		public bool HasChildren(ContextToken token, ProxyBase proxy)
		{
			// The token is checked here before its context and storage are used.
			this.ValidateToken(token, false, false);

			// Only one child is requested, since existence alone answers the question.
			return token.Context.Storage.GetChildEntities(proxy.PrimaryEntity, this.GetHierarchyName(token), 1).IsNotEmpty();
		}

		/// <summary>Determines whether a given <see cref="ProxyBase" /> has parents.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <returns><c>true</c> if it has any parents; <c>false</c> otherwise.</returns>
		public bool HasParent(ContextToken token, ProxyBase proxy)
		{
			return this.GetParentEntity(token, proxy) != null;
		}

		/// <summary>Initializes this <see cref="FacetViewDataSourceBase"/> instance according to the specified context and facet view.</summary>
		/// <param name="context">The context.</param>
		/// <param name="facetView">The facet view.</param>
		/// <exception cref="System.InvalidOperationException">The facet of <paramref name="facetView"/> is not available in the rules of <paramref name="context"/>.</exception>
		public void Initialize(IContext context, FacetView facetView)
		{
			// The event log is assigned before the null checks, so it is set even when a check
			// below throws.
			this.EventLog = LoggingUtility.ForContext(ExternalServices.SystemEventLog, context);

			this.Context = context ?? throw new ParameterException(nameof(context), "Initialize");
			this.FacetView = facetView ?? throw new ParameterException(nameof(facetView), "Initialize");

			// The facet is looked up by the facet type name in the context rules; an unknown name
			// makes initialization fail instead of leaving the data source without a facet.
			if (!this.Context.Rules.Facets.TryGetValue(facetView.FacetType.Name, out this._facet))
			{
				throw new System.InvalidOperationException($"Facet {facetView.FacetType.Name}  not found!");
			}

			this.ContentDefinition = GetContentDefinition(this.Context, this._facet, facetView, out _);

			// The ordered list keeps the creation order of the groups, while the dictionary gives
			// case-insensitive lookup by group key; a duplicate group key makes ToDictionary
			// throw.
			this._orderedGroups = this.CreateGroups().CheckNull().ToList();
			this._groups = this._orderedGroups.ToDictionary(g => g.Group.Key, System.StringComparer.OrdinalIgnoreCase);
			// A null filter expression leaves the compiled filter null.
			this._filter = this.CreateFilters()?.Compile();

			this.FacetView.DataSourceSettings.TryGetValue("DisableAccessCheck", out KeyValueSetting ds);
			// Access checks are disabled only when the setting exists and converts to true; a
			// missing setting keeps them enabled.
			this._disableAccessCheck = ds?.ValueToBool() == true;

			this._sortComparer = ViewSourceSortComparer.Create(context?.Behaviours?.ReleaseBehaviour, facetView);

			// Derived classes are notified last, when every field above has been set.
			this.OnInitialized();
		}

		/// <summary>Inserts a new <see cref="ProxyBase" /> into this data source.</summary>
		/// <param name="token">
		/// The token containing current context, <see cref="Context" />, <see cref="ContextToken.User" />, <see cref="ContextToken.Role"/> and <see cref="ContextToken.FacetView" />.
		/// </param>
		/// <param name="proxy">The <see cref="ProxyBase" /> placed above the new <see cref="ProxyBase" />.</param>
		/// <param name="type">The type of the <see cref="IElement" /> to create.</param>
		/// <param name="title">The title of the <see cref="IElement" /> to create.</param>
		/// <returns>The new <see cref="ProxyBase" />.</returns>
		/// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">type is null or empty.</exception>
		public virtual ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
		{
			// A token that fails insert validation makes the method return null without any
			// exception.
			if (!this.CanInsertValidate(token))
			{
				return null;
			}

			if (string.IsNullOrWhiteSpace(type))
			{
				throw new ParameterException(nameof(type), "Insert");
			}

			// check permission
			if (!this.CanInsert(token, proxy, type))
			{
				return null;
			}

			// A hierarchical source needs a parent proxy to place the new element under, so it
			// inserts nothing without one.
			if (this.IsHierarchical && proxy == null)
			{
				return null;
			}

			ProxyBase newProxy;
			ProxyFaker faker = new ProxyFaker(title);
			// When the title can be faked, the fake result is used and InsertInternal is not
			// called; only the first proxy returned becomes the result.
			if (faker.IsFakable)
			{
				IReadOnlyCollection<ProxyBase> proxies = faker.Fake(token, proxy, type);
				newProxy = proxies.First();
			}
			else
			{
				newProxy = this.InsertInternal(token, proxy, type, title);
			}

			if (newProxy == null)
			{
				return null;
			}

			// set unique id for new elements
			IUniqueIdService uniqueIdService = ServiceLocator.Current.GetService<IUniqueIdService>(null);
			if (uniqueIdService != null)
			{
				// When no id can be generated for the new proxy itself but it is an element
				// container, the id goes to its version instead.
				if (uniqueIdService.CanGenerateIdOnInsert(newProxy, token))
				{
					uniqueIdService.TryGenerateId(newProxy, token);
				}
				else if (token.Context.Behaviours.ReleaseBehaviour.IsElementContainer(newProxy.PrimaryEntity))
				{
					ProxyBase proxyVersion = this.GetVersion(token, newProxy);
					if (uniqueIdService.CanGenerateIdOnInsert(proxyVersion, token))
					{
						uniqueIdService.TryGenerateId(proxyVersion, token);
					}
				}
			}

			// The default stereotype is written under the invariant culture so the value does not
			// depend on the user's language.
			ProxyBase defaultStereoType = newProxy.ElementType?.GetDefaultStereoType(token.Context);
			if (defaultStereoType != null)
			{
				newProxy.SetAttributeValue("ATX_STEREO_TYPE", CultureInfo.InvariantCulture, defaultStereoType.OriginKey);
			}

			// Permission redirects are set unless the derived class has switched this off.
			if (!this.DoNotCalculatePermissionsDuringInsert)
			{
				PermissionHelper.SetPermissionRedirectForNewProxy(newProxy);
			}

			return newProxy;
		}

		/// <summary>Determines whether the specified user is the functional author of the given <see cref="ProxyBase" />.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <returns><c>true</c> if the <see cref="ContextToken.User" /> is the functional author or no author is set; <c>false</c> otherwise.</returns>
		public bool IsAuthor(ContextToken token, ProxyBase proxy)
		{
			if (token == null)
			{
				return false;
			}

			if (proxy == null)
			{
				return false;
			}

			string authorId = this.GetAuthorId(token, proxy);
			// A missing author attribute counts as authored by everyone, so the check passes.
			if (string.IsNullOrWhiteSpace(authorId))
			{
				// if there's no specified attribute for this value, we'll defined this as always true
				return true;
			}

			// Authorship is compared by origin key against the current user.
			if (authorId != token.User.OriginKey)
			{
				return false;
			}

			return true;
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> is created by the specified user.</summary>
		/// <param name="token">The token.</param>
		/// <param name="entity">The <see cref="IEntity" />.</param>
		/// <returns><c>true</c> if the given <see cref="ProxyBase" /> is created by the specified user; <c>false</c> otherwise.</returns>
		public bool IsCreator(ContextToken token, IEntity entity)
		{
			if (entity == null)
			{
				return false;
			}

			// The creator is read from the created-by relation; no relation or an unloadable user
			// means the entity is not the user's own.
			string creatorOriginKey = RelatedEntitiesContext.GetOriginKey(entity, CREATED_BY_ATTRIBUTE_TYPE_NAME, null);
			if (string.IsNullOrWhiteSpace(creatorOriginKey))
			{
				return false;
			}

			IUser creator = token.Context.Storage.LoadByOriginKey<IUser>(creatorOriginKey);
			if (creator == null)
			{
				return false;
			}

			if (!creator.Equals(token.User))
			{
				return false;
			}

			return true;
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> has no contents.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <param name="groupKey">The group key. If <c>null</c>, all groups returned for the token are checked.</param>
		/// <returns><c>true</c> if the given <see cref="ProxyBase" /> has no content; <c>false</c> otherwise.</returns>
		public bool IsEmpty(ContextToken token, ProxyBase proxy, string groupKey)
		{
			// A missing proxy has no content, so it counts as empty.
			if (proxy == null)
			{
				return true;
			}

			// A null group key checks every group returned for the token; otherwise only the named
			// group is checked.
			IEnumerable<FacetViewGroup> groups = groupKey == null ? this.GetGroups(token) : this.GetGroup(groupKey).YieldThis();
			foreach (FacetViewGroup group in groups)
			{
				foreach (FacetViewProperty property in group.Properties)
				{
					// The first property holding a value ends the search.
					if (!property.IsEmpty(proxy, token))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>Indicates whether the property is available in the user interface.</summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The proxy object.</param>
		/// <param name="property">The property.</param>
		/// <returns>True if available; otherwise false.</returns>
		public virtual bool IsPropertyAvailable(ContextToken token, ProxyBase proxy, FacetViewProperty property)
		{
			return true;
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> is ReadOnly.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <param name="group">The (<see cref="FacetViewGroup" />) the element will be shown at.</param>
		/// <returns><c>true</c> if  <see cref="ProxyBase" /> is ReadOnly; <c>false</c> otherwise.</returns>
		public bool IsReadOnly(ContextToken token, ProxyBase proxy, FacetViewGroup group)
		{
			// Missing arguments mean not read-only rather than an error.
			if (token == null || proxy == null || group == null)
			{
				return false;
			}

			// When either the group and mode leave the proxy editable, or the group has editable
			// items and permissions and authorship allow editing, the role filters on the group
			// decide the result; otherwise it is read-only.
			if (!this.IsReadOnlyByGroupItemsAndMode(token, proxy, group) || (!group.EditableItems.IsEmpty() && !this.IsReadOnlyByPermissionsAndAuthor(token, proxy)))
			{
				return !UserUtility.IsValidByRoles(group, group.RoleFilters.Any(rf => rf.IsReadOnly), false);
			}

			return true;
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> is ReadOnly regarding the current <see cref="IUser" /> and <see cref="IRole" />.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The proxy.</param>
		/// <param name="groupItem">The group item, hosting <paramref name="proxy"/>.</param>
		/// <returns><c>true</c> if <see cref="ProxyBase" /> is ReadOnly; <c>false</c> otherwise.</returns>
		public bool IsReadOnly(ContextToken token, ProxyBase proxy, GroupItem groupItem)
		{
			if (token == null || proxy == null || groupItem == null)
			{
				return false;
			}

			// Group items that cannot be always editable fall back to the plain permission check.
			if (!(groupItem is IEditorCanBeAlwaysEditable groupItemEditable))
			{
				return this.IsReadOnly(token, proxy);
			}

			// Both conditions must hold for read-only; an always-editable item is read-only only
			// if permissions and authorship also make it so.
			return this.IsReadOnlyByAlwaysEditableGroupItemAndMode(token, proxy, groupItemEditable)
				&& (groupItemEditable.IsAlwaysEditable == false || this.IsReadOnlyByPermissionsAndAuthor(token, proxy));
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> is ReadOnly regarding the current <see cref="IUser" /> and <see cref="IRole" />.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The proxy.</param>
		/// <returns><c>true</c> if <see cref="ProxyBase" /> is ReadOnly; <c>false</c> otherwise.</returns>
		public virtual bool IsReadOnly(ContextToken token, ProxyBase proxy)
		{
			if (token == null)
			{
				return false;
			}

			if (proxy == null)
			{
				return false;
			}

			// The callback returning null adds no collection-specific verdict and leaves the
			// decision to the general rules.
			return this.IsReadOnly(token, proxy, p => null);
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> is ReadOnly due to the configured <see cref="ReadOnlyCollectionContext"/>.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The proxy.</param>
		/// <returns><c>true</c> if <see cref="ProxyBase" /> is ReadOnly due to <see cref="ReadOnlyCollectionContext"/>; <c>false</c> otherwise.</returns>
		public virtual bool IsReadOnlyCollection(ContextToken token, ProxyBase proxy)
		{
			return this.IsReadOnly(token, proxy, p =>
			{
				ReadOnlyCollectionContext context = GetReadOnlyCollectionContext(token, p.ReadOnlyCollectionContext);
				// The callback answers true for read-only, false for editable and null for no
				// verdict; Never makes the collection editable at once.
				if (context.In(ReadOnlyCollectionContext.Never))
				{
					return false;
				}

				// With NotCurrentUser, a user proxy stays editable when it is the current user,
				// and also when the token has no user.
				if (context.In(ReadOnlyCollectionContext.NotCurrentUser) && p.PrimaryEntity is IUser && (token.User?.PrimaryKey.Equals(p?.PrimaryKey) != false))
				{
					return false;
				}

				if (context.In(ReadOnlyCollectionContext.Architect, ReadOnlyCollectionContext.All))
				{
					return true;
				}

				// Without an element type there is no second setting to consult, so no verdict is
				// given.
				if (p.ElementType == null)
				{
					return null;
				}

				// The proxy's own setting is checked first, then its element type's setting.
				context = GetReadOnlyCollectionContext(token, p.ElementType.ReadOnlyCollectionContext);
				if (context.In(ReadOnlyCollectionContext.Architect, ReadOnlyCollectionContext.All))
				{
					return true;
				}

				return null;
			});
		}

		/// <summary>Determines whether the given <see cref="ProxyBase" /> is a root node.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <returns><c>true</c> if the given <see cref="ProxyBase" /> is a root node; <c>false</c> otherwise.</returns>
		public bool IsRootNode(ContextToken token, ProxyBase proxy)
		{
			// A proxy is a root node only when it belongs to this data source but is not contained
			// under another proxy in it.
			return this.IsContainedInThis(token, proxy, out bool contained)
				&& !contained;
		}

		/// <summary>Moves the given <see cref="ProxyBase" /> to a new position below <paramref name="parentId" /> or at <paramref name="rootPath" />.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The proxy.</param>
		/// <param name="moveAction">The move action. Can be: MOVE_DOWN=1, MOVE_UP=-1, MOVE_FIRST=2, MOVE_LAST=-2.</param>
		/// <param name="rootPath">The root path.</param>
		/// <param name="parentId">The parent identifier, i.e. the OriginKey of the proxy the given <paramref name="proxy" /> is moved to. Empty, if move to root.</param>
		/// <returns><c>true</c> if the move is successful.</returns>
		public bool Move(ContextToken token, ProxyBase proxy, MoveAction moveAction, out IEnumerable<string> rootPath, out string parentId)
		{
			// Moving is not supported here; the out values are reset and the move is reported as
			// failed.
			rootPath = Enumerable.Empty<string>();
			parentId = null;
			return false;
		}

		/// <summary>
		/// Refreshes the parent-child relations between a proxy and its children.
		/// </summary>
		/// <param name="token">
		/// The token containing the context and other relevant data for the task. Must not be <c>null</c>.
		/// </param>
		/// <param name="proxy">
		/// The proxy whose child relations are refreshed. Must not be <c>null</c>.
		/// </param>
		/// <param name="newChildren">
		/// This list is populated with all children which got a new parent.
		/// </param>
		/// <param name="removedChildren">
		/// This list is populated with all children whose hierarchy names were updated.
		/// </param>
		/// <param name="tryDeleteSecondaryToExpired">
		/// Passed on to the refresh of each child relation.
		/// </param>
		/// <param name="forceCreation">
		/// Passed on to the refresh of each child relation.
		/// </param>
		/// <returns>
		/// <c>true</c> if all child relations could be refreshed;
		/// <c>false</c> otherwise.
		/// </returns>
		/// <exception cref="ParameterException">
		/// <paramref name="token"/> or <paramref name="proxy"/> is <c>null</c>.
		/// </exception>
		public bool RefreshChildRelations(ContextToken token, ProxyBase proxy,
				out IEnumerable<ProxyBase> newChildren, out IEnumerable<ProxyBase> removedChildren,
				bool tryDeleteSecondaryToExpired = true, bool forceCreation = false)
		{
			if (token == null)
			{
				throw new ParameterException(nameof(token), "RefreshChildRelations");
			}

			if (proxy == null)
			{
				throw new ParameterException(nameof(proxy), "RefreshChildRelations");
			}

			var newChildrenList = new List<ProxyBase>();
			var removedChildrenList = new List<ProxyBase>();

			bool result = true;

			// Every child is processed even after a failure, and the result turns false when any
			// child relation could not be refreshed.
			foreach (ProxyBase childProxy in this.GetProxies(token, proxy))
			{
				bool wasParentTaken;
				bool wasHierarchyNamesUpdated;
				if (!this.RefreshChildRelation(token, proxy, childProxy,
						out wasParentTaken, out wasHierarchyNamesUpdated,
						tryDeleteSecondaryToExpired, forceCreation))
				{
					result = false;
				}

				// A child that took the new parent counts as new only; it is listed as removed
				// only when its hierarchy names changed without a new parent.
				if (wasParentTaken)
				{
					newChildrenList.Add(childProxy);
				}
				else if (wasHierarchyNamesUpdated)
				{
					removedChildrenList.Add(childProxy);
				}
			}

			newChildren = newChildrenList;
			removedChildren = removedChildrenList;

			return result;
		}

		/// <summary>Removes the given <see cref="ProxyBase" />.</summary>
		/// <param name="token">The token.</param>
		/// <param name="proxy">The <see cref="ProxyBase" />.</param>
		/// <returns><c>true</c> if the <paramref name="proxy" /> could be removed; <c>false</c> otherwise.</returns>
		public virtual bool Remove(ContextToken token, ProxyBase proxy)
		{
			// Removal is not supported here and always reports failure.
			return false;
		}

		/// <summary>Removes the <see cref="ProxyBase" /> referenced by the specified <paramref name="selection" />.</summary>
		/// <param name="selection">The <see cref="FacetViewSelection"/>.</param>
		public virtual bool Remove(FacetViewSelection selection)
		{
			// The proxy is resolved through the data source of the selection's facet view, which
			// may differ from this one; a missing link passes null on.
			ProxyBase proxy = selection?.FacetView?.DataSource?.GetProxy(selection);
			return this.Remove(selection?.Token, proxy);
		}

		/// <summary>
		/// Removes a proxy from its position in a hierarchy
		/// (i.e. it disconnects a specified proxy from the hierarchical parent-child relation for a specified parent).
		/// </summary>
		/// <param name="token">The token. Must not be <c>null</c>.</param>
		/// <param name="proxy">The proxy to remove from the hierarchy. Must not be <c>null</c>.</param>
		/// <param name="parent">The parent of the proxy. If <c>null</c>, the parent proxy is determined by the data source of the token's facet view.</param>
		public void RemoveFromHierarchy(ContextToken token, ProxyBase proxy, ProxyBase parent = null)
		{
			// Without an explicit parent, the parent is resolved through the token's facet view
			// data source.
			ProxyBase referencedProxy = parent ?? token.FacetView.DataSource.GetParentProxy(token, proxy);
			this.RemoveChildRelation(token, referencedProxy, proxy, null, false, false);
		}

		/// <summary>Try get API properties.</summary>
		/// <param name="token">The token.</param>
		/// <param name="properties">[out] The properties.</param>
		/// <returns>True if it succeeds, false if it fails.</returns>
		public bool TryGetApiProperties(ContextToken token, out IDictionary<string, FacetViewProperty> properties)
		{
			return this.TryGetApiProperties(token, out properties, out _);
		}

		/// <summary>Tries to determine the corresponding <see cref="ProxyBase" /> for a given <see cref="FacetViewSelection" />.</summary>
		/// <param name="selection">The <see cref="FacetViewSelection" />.</param>
		/// <param name="proxy">[out] The <see cref="ProxyBase" />.</param>
		/// <returns><c>true</c> if the <see cref="ProxyBase" /> could be determined; <c>false</c> otherwise.</returns>
		public bool TryGetProxy(FacetViewSelection selection, out ProxyBase proxy)
		{
			proxy = null;
			if (selection == null)
			{
				return false;
			}

			// A selection without a set target yields no proxy.
			if (!selection.IsSelectionSet)
			{
				return false;
			}

			proxy = this.GetProxy(selection);
			return proxy != null;
		}

		/// <summary>Check if the specified selection actual belongs to this data source, i.e. whether this data source should be used (<see cref="IFacetViewDataSource.GetDataSource" />).</summary>
		/// <param name="selection">The selection.</param>
		/// <returns>The valid selection or null.</returns>
		public virtual FacetViewSelection ValidateSelection(FacetViewSelection selection)
		{
			if (selection == null)
			{
				return null;
			}

			// A selection without a context key is returned as a fresh selection holding only the
			// token and that key.
			if (string.IsNullOrWhiteSpace(selection.ContextKey))
			{
				return new FacetViewSelection(selection.Token, selection.ContextKey);
			}

			ReleaseCycleBehaviourBase behaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

			// Only a version key that differs from the context key needs checking that both belong
			// to the same element.
			if (!string.IsNullOrWhiteSpace(selection.VersionKey) && selection.VersionKey != selection.ContextKey)
			{
				IEntity primaryEntity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.ContextKey);
				IEntity secondaryEntity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.VersionKey);

				ReleaseCycleElementType primaryType = behaviour.GetReleaseCycleElementType(primaryEntity);
				// A shape, or else a diagram with a linked object, stands in for its item when the
				// entity itself has no release cycle type.
				if (ReferenceEquals(primaryType, null))
				{
					if (primaryEntity is IShape primaryShape)
					{
						primaryType = behaviour.GetReleaseCycleElementType(primaryShape.Item);
						primaryEntity = primaryShape.Item;
					}
				}

				if (ReferenceEquals(primaryType, null))
				{
					if (primaryEntity is IDiagram diagram)
					{
						IItem linkedObject = DiagramHelper.GetLinkedObjectItem(diagram);
						if (!ReferenceEquals(linkedObject, null))
						{
							primaryType = behaviour.GetReleaseCycleElementType(linkedObject);
							primaryEntity = linkedObject;
						}
					}
				}

				// Elements supporting neither versions nor variants cannot carry a version
				// selection, so the selection is rejected.
				if (ReferenceEquals(primaryType, null) || (!primaryType.SupportsVersions && !primaryType.SupportsVariants))
				{
					return null;
				}

				IItem primaryContainer = behaviour.GetElementContainer(primaryEntity);
				IItem supplyContainer = behaviour.GetElementContainer(secondaryEntity);

				if (primaryContainer == null)
				{
					return null;
				}

				if (supplyContainer == null)
				{
					return null;
				}

				// A version from another element container is dropped: the selection keeps the
				// context key and route data but loses the version and variant details.
				if (!primaryContainer.Equals(supplyContainer))
				{
					return new FacetViewSelection(selection.Token, selection.ContextKey, null, null, null, null, selection.RouteData);
				}
			}

			return selection;
		}

		/// <summary>Finds element types based on their corresponding element type or type strings.</summary>
		/// <param name="types">The types.</param>
		/// <returns>A collection of unique element types.</returns>
		internal IEnumerable<ElementType> FindElementTypes(IEnumerable<string> types)
		{
			if (types == null)
			{
				return Enumerable.Empty<ElementType>();
			}

			// The hash set keeps each element type once even if both lookups or several strings
			// resolve to it.
			var result = new HashSet<ElementType>();
			foreach (string type in types)
			{
				if (this.Facet.Type.ElementTypes.TryGetValue(type, out ElementType elementType))
				{
					result.Add(elementType);
				}

				// Each string is tried both as an element type key and as a type string, so either
				// form is accepted.
				if (this.Facet.Type.ElementTypesByTypeString.TryGetValue(type, out elementType))
				{
					result.Add(elementType);
				}
			}

			return result;
		}
	}
}
