/*
 * Links an entity to user groups in one of two modes, chosen by RelationAttribute. When it is set,
 * group origin keys are stored in that attribute of the primary entity through
 * RelatedEntitiesContext.GetOriginKeys and SetOriginKeys. When it is empty, the primary entity
 * must be a user, and membership is read through GetUserGroups and changed through the group's
 * AddUser and RemoveUser. GetInternal yields the current groups as proxies. GetCandidates searches
 * storage for entities of the related filter types and leaves out groups already present. OnAdd
 * and OnRemove return warnings for unsuitable input, and removal is gated by the read-only rules
 * in IsReadOnlyInternal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	public class UserGroupsContext : RelatedContextBase, IRelationAttributeContext
	{
		/// <summary>
		/// The search filter text is matched against these two attributes, the group's name and id.
		/// </summary>
		static readonly string[] _userGroupSearchAttributes = new string[] { "AT_NAME", "AT_ID" };

		#region Properties

		/// <summary>
		/// Gets a value indicating whether [can add new].
		/// </summary>
		/// <value><c>true</c> if [can add new]; otherwise, <c>false</c>.</value>
		[XmlIgnore]
		[DefaultValue(false)]
		public override bool CanAddNew
		{ get { return false; } }

		/// <summary>
		/// When RelationAttribute is "X", the key is "AttributeType.X"; when it is null, the base
		/// key is used.
		/// </summary>
		public override string DefaultTextKey
		{
			get
			{
				if (RelationAttribute != null)
					return string.Concat("AttributeType.", RelationAttribute);

				return base.DefaultTextKey;
			}
		}

		/// <summary>
		/// Gets or sets the relation attribute.
		/// </summary>
		/// <value>The relation attribute.</value>
		[XmlAttribute]
		[DefaultValue(null)]
		public string RelationAttribute { get; set; }

		#endregion Properties

		public override bool CanRemove(ContextToken token, ProxyBase contextProxy)
		{
			// Removal is allowed exactly when the context is not read-only for this token and
			// proxy.
			return !IsReadOnly(token, contextProxy);
		}

		#region Overrides

		public override IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0)
		{
			var existingUserGroups = Get(token, contextProxy);

			// Naming filters are built from filterText over the name and id attributes.
			var viewFilter = BusinessObjects.FacetViewFilters.FacetViewFilterUtility.CreateOrAddNamingFilters(token, _userGroupSearchAttributes.Select(s => new IndexAttribute { Key = s }), filterText, null);

			// Entity type names come from the keys of OrderedRelatedFilters. Names that resolve to
			// no type are dropped, and the resolved types are made distinct by name.
			var relatedEntityTypeNames = OrderedRelatedFilters.Select(f => f.Key).ToHashSet();

			// Results are ordered by AT_ID, filtered by the naming filters and capped by limit.
			// Entities that yield no proxy are dropped.
			var candidates = token.Context.Storage.UseFindArgs()
				.AppendEntityTypes(relatedEntityTypeNames.Select(f => MethodHelper.GetEntityType(MethodHelper.FindEntityType(token.Context.Method, f)))
					.ExcludeNullValues()
					.DistinctBy(t => t.Name))
				.WithTypeStrings(relatedEntityTypeNames)
				.OrderBy(StorageUtility.YieldThis(new OrderByAttribute("AT_ID", true, AttributeDataType.SingleLineText, true)))
				.Filter(viewFilter)
				.WithCulture(ExternalServices.GetDataCulture())
				.WithContextToken(token)
				.WithLimit(limit)
				.Execute()
				.Select(u => ProxyBase.Get(contextProxy.Context, u))
				.ExcludeNullValues();

			// Groups already related, as collected from Get at the start, are left out of the
			// candidates.
			return candidates
				.Where(g => !existingUserGroups.Contains(g));
		}

		/// <summary>
		/// The kind is Optional when the entity has no type. It is also Optional when the type
		/// declares no attribute matching RelationAttribute, ignoring case, which includes a null
		/// RelationAttribute. An Overridable attribute takes the kind that the type's
		/// AttributeKindProvider reports for the entity, if any; otherwise the declared kind is
		/// used.
		/// </summary>
		public override KindType GetKind(IMethod method, IEntity entity)
		{
			IEntityType entityType = MethodHelper.FindEntityType(method, entity);
			if (entityType == null)
				return KindType.Optional;

			var attributeRef = entityType.OrderedAttributeTypes.FirstOrDefault(a => a.Key.Equals(RelationAttribute, StringComparison.OrdinalIgnoreCase));
			if (attributeRef == null)
				return KindType.Optional;

			if (attributeRef.Kind.HasFlag(KindType.Overridable))
			{
				var inherited = entityType.AttributeKindProvider?.GetAttributeKinds(method, entity)
					.FirstOrDefault(a => a.Key.Key.Equals(RelationAttribute, StringComparison.OrdinalIgnoreCase));

				return inherited?.Value ?? attributeRef.Kind;
			}

			return attributeRef.Kind;
		}

		public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
		{
			return "fa fa-users";
		}

		/// <summary>
		/// Widget navigation builds a token on the adapter's facet and facet view. A name that does
		/// not resolve falls back to the current token's facet or view. Other navigation types use
		/// the base selection.
		/// </summary>
		public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, RelatedContext.EntityAdapter parentEntityAdapter, RelatedContext.EntityAdapter entityAdapter)
		{
			if (Navigation == NavigationType.Widget)
			{
				if (!token.Context.Facets.TryGetValue(entityAdapter.FacetName, out Facet facet))
					facet = token.Facet;

				if (!facet.Type.FacetViews.TryGetValue(entityAdapter.FacetViewKey, out FacetView facetView))
					facetView = token.FacetView;

				var facetToken = new ContextToken(proxy.Context, token.Role, token.User, facet, facetView, token.CancellationToken);
				return new FacetViewSelection(facetToken, entityAdapter.EntityOriginKey);
			}

			return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
		}

		/// <inheritdoc />
		public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
		{
			return Get(token, contextProxy).IsEmpty();
		}

		public override bool IsOfKindType(IMethod method, IEntity entity, KindType kindType)
		{
			// Only the RelationAttribute attribute is checked against kindType.
			return MethodHelper.ValidateAttributesOfKindType(method, entity, kindType, out _, onlyAttributeType: RelationAttribute);
		}

		#endregion Overrides

		#region Virtual methods

		protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
		{
			// Attribute mode: an origin key that does not load as an IUserGroup, or whose group
			// yields no proxy, is skipped without an error.
			if (!string.IsNullOrEmpty(RelationAttribute))
			{
				var entity = contextProxy.PrimaryEntity;

				var originKeys = RelatedEntitiesContext.GetOriginKeys(entity, RelationAttribute);

				foreach (var originKey in originKeys)
				{
					var groupEntity = entity.Storage.LoadByOriginKey<IUserGroup>(originKey);
					if (groupEntity != null)
					{
						var groupProxy = ProxyBase.Get(contextProxy.Context, groupEntity);
						if (groupProxy != null)
							yield return groupProxy;
					}
				}
			}
			else
			{
				// User mode: a primary entity that is not an IUser yields no groups at all.
				var user = contextProxy.PrimaryEntity as IUser;
				if (user != null)
				{
					foreach (var group in user.GetUserGroups())
					{
						var groupProxy = ProxyBase.Get(contextProxy.Context, group);
						if (groupProxy != null)
							yield return groupProxy;
					}
				}
			}
		}

		protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
		{
			// The checks run in order. Any earlier true result wins, and a ReadOnlyContext.Never
			// override on the facet view makes the context editable even when the entity itself is
			// read-only.
			if (ReadOnly)
				return true;

			// User groups are never able to be opened on the group tree (when from the user)
			if (contextProxy.PrimaryEntity is IUser && !UserUtility.IsAdmin(token.User))
				return true;

			if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
				return true;

			if (token.FacetView.OverrideReadOnlyContext == Evvitor.Base.Framework.Configuration.ReadOnlyContext.Never)
				return false;

			return contextProxy.PrimaryEntity.IsReadOnly();
		}

		protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			var result = new OperationResult();

			// A warning with no message is returned when the related entity is not a group, when
			// user mode has no user, or when CanAdd refuses.
			var relatedItem = relatedProxy.PrimaryEntity as IUserGroup;
			if (relatedItem == null)
				return result.SetType(OperationResultType.Warning);

			var user = contextProxy.PrimaryEntity as IUser;
			if (user == null && string.IsNullOrEmpty(RelationAttribute))
				return result.SetType(OperationResultType.Warning);

			if (!CanAdd(token, contextProxy))
				return result.SetType(OperationResultType.Warning);

			if (!string.IsNullOrEmpty(RelationAttribute))
			{
				string newOriginKey = relatedItem.OriginKey;

				// Existing keys are read from Get. With ["A","B"], adding "C" writes
				// ["A","B","C"], while adding "B" writes nothing and still ends in Success.
				var existingOriginKeys = Get(token, contextProxy).Select(x => x.PrimaryEntity.OriginKey);

				if (existingOriginKeys.IsEmpty())
					RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, new[] { newOriginKey });
				else
				{
					if (!existingOriginKeys.Contains(newOriginKey))
						RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, existingOriginKeys.Union(newOriginKey.YieldThis()));
				}
			}
			else
			{
				// Unlike attribute mode, a repeated membership in user mode returns a Warning with
				// the existing-entity message.
				if (!relatedItem.GetUsers().Contains(user))
					relatedItem.AddUser(user);
				else
				{
					result.SetType(OperationResultType.Warning);
					result.Message = Resources.OpResult_ExistingRelatedEntity;
					return result;
				}
			}

			return result.SetType(OperationResultType.Success);
		}

		protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			var result = new OperationResult();

			var relatedItem = relatedProxy.PrimaryEntity as IUserGroup;
			if (relatedItem == null)
				return result.SetType(OperationResultType.Warning);

			var user = contextProxy.PrimaryEntity as IUser;
			if (user == null && string.IsNullOrEmpty(RelationAttribute))
				return result.SetType(OperationResultType.Warning);

			// When CanRemove is false, nothing is changed and the result is still Success.
			if (CanRemove(token, contextProxy))
			{
				if (!string.IsNullOrEmpty(RelationAttribute))
				{
					var item = contextProxy.PrimaryEntity;
					var groupKey = relatedProxy.PrimaryEntity.EnsureOriginKey().OriginKey;

					var existingGroupKeys = RelatedEntitiesContext.GetOriginKeys(item, RelationAttribute);

					// Every stored key equal to the group's key is removed. With ["A","B","A"],
					// removing "A" writes ["B"].
					var updatedGroupKeys = existingGroupKeys.Where(x => x != groupKey);

					RelatedEntitiesContext.SetOriginKeys(item, RelationAttribute, updatedGroupKeys);
				}
				else
				{
					if (user != null)
					{
						relatedItem.RemoveUser(user);
					}
				}
			}

			return result.SetType(OperationResultType.Success);
		}

		#endregion Virtual methods
	}
}
