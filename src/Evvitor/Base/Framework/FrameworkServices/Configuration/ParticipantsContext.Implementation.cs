/*
 * Manages a list of users and user groups that is stored as origin keys in one attribute of the
 * context entity, named by RelationAttribute. GetInternal reads those keys, optionally seeding
 * them first from the parent entity, then loads each entity and keeps it only if it passes the
 * participant inclusion customization and the ShowElement permission. GetCandidates runs one
 * storage query over all allowed user and group types, drops entries already present, and then
 * filters the rest again in memory with IsValidUserGroup and IsValidUser. OnAdd and OnRemove
 * rewrite the key list. OnRemove sets a marker attribute when the list is emptied, which stops the
 * parent seeding from refilling it. Every path first asks CustomizationUtility whether users and
 * groups are included for this context key and element type.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  public class ParticipantsContext : RelatedContextBase, IRelationAttributeContext, IDynamicFacetRelatedContext, ICustomizableMembersContext
  {
    #region Members

    /// <summary>
    /// Attribute names searched for groups, both in the candidate view filter and in
    /// IsValidUserGroup's in-memory match.
    /// </summary>
    private static readonly string[] _userGroupSearchAttributes = new string[] { "AT_NAME", "AT_ID" };
    /// <summary>
    /// Attribute names searched for users, both in the candidate view filter and in IsValidUser's
    /// in-memory match.
    /// </summary>
    private static readonly string[] _userSearchAttributes = new string[] { "ATX_LAST_NAME", "ATX_FIRST_NAME" };

    #endregion

    #region Properties

    [XmlIgnore, System.ComponentModel.DefaultValue(false)]
    public override bool CanAddNew => false; //We don't have a dialog that deals with group-only or user-only participants

    /// <summary>
    /// With RelationAttribute "AT_X" the key becomes "AttributeType.AT_X"; without it the base key
    /// is used.
    /// </summary>
    public override string DefaultTextKey => RelationAttribute != null ? $"AttributeType.{RelationAttribute}" : base.DefaultTextKey;

    /// <summary>
    /// When true, GetInternal copies the parent's participants into an entity whose relation
    /// attribute is null, unless the entity carries the intentionally-empty marker.
    /// </summary>
    [XmlAttribute, System.ComponentModel.DefaultValue(false)]
    public bool InitialValueFromParent { get; set; }

    /// <summary>
    /// Role.None turns off the role restriction in the GetCandidates query; OnAdd and
    /// GetValidUsersAndUserGroups resolve the role attribute without that check.
    /// </summary>
    [XmlAttribute, System.ComponentModel.DefaultValue(Role.Access)]
    public Role MinRole { get; set; }

    /// <summary>
    /// When set, a non-architect may remove participants only while the user is personally listed.
    /// </summary>
    [XmlAttribute, System.ComponentModel.DefaultValue(false)]
    public bool OnlyMaintainedUserCanRemove { get; set; }

    /// <summary>
    /// Name of the entity attribute that holds the participant origin keys; OnAdd and OnRemove
    /// return a warning when it is null or empty.
    /// </summary>
    [XmlAttribute, System.ComponentModel.DefaultValue(null)]
    public string RelationAttribute { get; set; }

    /// <summary>
    /// Marker attribute name that is unique per relation attribute; OnRemove writes it and
    /// IsIntentionallyEmpty reads it.
    /// </summary>
    private string IsIntentionallyEmptyAttribute => "application/x-attribute.is-intentionally-empty." + RelationAttribute;
    #endregion

    #region Methods

    public override bool CanAdd(ContextToken token, ProxyBase contextProxy) => !IsReadOnly(token, contextProxy);

    public override bool CanRemove(ContextToken token, ProxyBase contextProxy)
    {
      if (IsReadOnly(token, contextProxy)) return false;

      // Only the user's own key counts here, not membership through a listed group; GetInternal's
      // inclusion and permission filters also apply, so an entry filtered out there does not grant
      // removal.
      if (OnlyMaintainedUserCanRemove && !token.User.IsInRole(Role.Architect))
      {
        var proxyKeys = GetInternal(token, contextProxy).Select(p => p.PrimaryKey).ToHashSet();
        return proxyKeys.Contains(token.User.PrimaryKey);
      }

      return true;
    }

    ///<inheritdoc />
    public override IEnumerable<ProxyBase> GetCandidates(
      ContextToken token,
      ProxyBase contextProxy,
      string filterText = null,
      int limit = 0)
    {
      // Without any related filters there are no types to query, so the storage query is skipped.
      if (OrderedRelatedFilters.IsEmpty())
      {
        return Enumerable.Empty<ProxyBase>();
      }

      var (hasUserInclusion, hasGroupInclusion) =
        CustomizationUtility.GetIncludeParticipantsResult(token.Context, this.GetRelevantElementType(contextProxy), Key);

      IEnumerable<RelatedFilter> relatedFilters = OrderedRelatedFilters.AsEnumerable();

      // Drop filters whose key is a user type, so no users are queried when users are excluded.
      if (!hasUserInclusion)
      {
        relatedFilters = relatedFilters.Where(t => !token.Context.Method.UserTypes.Keys.Contains(t.Key));
      }

      if (!hasGroupInclusion)
      {
        // Same for group types when groups are excluded.
        relatedFilters = relatedFilters.Where(t => !token.Context.Method.UserGroupTypes.Keys.Contains(t.Key));
      }

      // Keys already in the relation, used at the end to hide present participants from the
      // candidates.
      var existingUsersAndGroups = RelatedEntitiesContext.GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute);

      IEnumerable<string> userGroupsOrUsers = relatedFilters.Select(f => f.Key);

      var types = new List<Type>();
      Dictionary<string, bool> isUserFlags = new Dictionary<string, bool>();

      // Filter keys without a resolvable entity type add no CLR type, but WithTypeStrings below
      // still receives every key.
      foreach (var t in userGroupsOrUsers)
      {
        var entityType = MethodHelper.GetEntityType(MethodHelper.FindEntityType(token.Context.Method, t));
        if (entityType != null)
        {
          types.Add(entityType);
          // Keyed by type key; true only when the resolved type is exactly IUser, which tells the
          // role filter which types are users.
          isUserFlags[t] = typeof(IUser) == entityType;
        }
      }

      string minRoleAttributeType = MinRole != Role.None
        ? UserUtility.ResolveRoleAttribute(MinRole)
        : null; //only restrict a minimum role if this it required explicitly

      Tuple<string, Dictionary<string, bool>> roleFilterArgs = null;

      if (!string.IsNullOrEmpty(minRoleAttributeType))
      {
        roleFilterArgs = Tuple.Create(minRoleAttributeType, isUserFlags);
      }

      ViewFilter viewFilter =
        FacetViewFilterUtility.AddNamingAndRoleFilters(
          token,
          _userSearchAttributes.Union(_userGroupSearchAttributes),
          filterText,
          roleFilterArgs); //Note: We are querying all entities in one view filter to get all usernames in their rightful order. Hence, each type filter derived from RelatedFilter must be mapped to its entity type to ensure that the right user interface settings are loaded for each user group or user.

      // The CLR types are made distinct by name because several user or group type keys can map to
      // the same type; results that cannot be wrapped as a proxy are dropped.
      var ps = token.Context.Storage.UseFindArgs()
        .AppendEntityTypes(types.DistinctBy(t => t.Name))
        .WithTypeStrings(relatedFilters.Select(f => f.Key))
        .Filter(viewFilter)
        .WithCulture(ExternalServices.GetDataCulture())
        .WithContextToken(token)
        .WithLimit(limit)
        .Execute()
        .Select(u => ProxyBase.Get(contextProxy.Context, u))
        .ExcludeNullValues();

      // Present entries are compared by OriginKey. The final filter is an iterator, so the
      // in-memory checks run only when the caller enumerates the result.
      return GetValidUsersAndUserGroups(token, ps.Where(u => !existingUsersAndGroups.Any(x => x.Equals(u.OriginKey))), filterText);
    }

    public override KindType GetKind(IMethod method, IEntity entity)
    {
      // Without a known entity type the relation counts as optional.
      var entityType = MethodHelper.FindEntityType(method, entity);
      if (entityType == null) return KindType.Optional;

      var relationAttributeType = entityType.OrderedAttributeTypes.FirstOrDefault(a => a.Key.Equals(RelationAttribute, StringComparison.OrdinalIgnoreCase));
      // An overridable attribute may have its kind replaced per entity by the type's kind
      // provider; if none is found, the declared kind is used.
      if (relationAttributeType != null && relationAttributeType.Kind.HasFlag(KindType.Overridable))
      {
        var overriddenKind = entityType.AttributeKindProvider
          ?.GetAttributeKinds(method, entity)
          .FirstOrDefault(a => a.Key.Key.Equals(RelationAttribute, StringComparison.OrdinalIgnoreCase));
        // Example: an attribute declared Mandatory|Overridable with a provider entry of Optional
        // yields Optional; with no provider entry it yields the declared kind.
        return overriddenKind?.Value ?? relationAttributeType.Kind;
      }

      return relationAttributeType?.Kind ?? KindType.Optional;
    }

    public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
    {
      switch (proxy.PrimaryEntity)
      {
        // Users and groups get fixed icon classes; other entities use the base icon.
        case IUser _: return "fa fa-user";
        case IUserGroup _: return "fa fa-users";
        default: return base.GetRelatedIcon(token, proxy);
      }
    }

    public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy,
      EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
    {
      // Widget navigation opens the adapter's facet and view in the proxy's context; other
      // navigation uses the property grid selection.
      switch (Navigation)
      {
        case NavigationType.Widget:
          {
            // Falls back to the current token's facet when the adapter names a facet that is not
            // in the context.
            if (!token.Context.Facets.TryGetValue(entityAdapter.FacetName, out var facet))
            {
              facet = token.Facet;
            }

            // Falls back to the token's facet view when the chosen facet has no view with the
            // adapter's key.
            if (!facet.Type.FacetViews.TryGetValue(entityAdapter.FacetViewKey, out var facetView))
            {
              facetView = token.FacetView;
            }

            return new FacetViewSelection(
              token: new ContextToken(proxy.Context, token.Role, token.User, facet, facetView,
                token.CancellationToken),
              contextKey: entityAdapter.EntityOriginKey);
          }
        default:
          return GetPropertyGridSelection(token, proxy, parentEntityAdapter, entityAdapter);
      }
    }

    /// <inheritdoc />
    public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
    {
      return Get(token, contextProxy).IsEmpty();
    }

    public override bool IsOfKindType(IMethod method, IEntity entity, KindType kindType)
    {
      // The kind check is limited to the relation attribute, not all attributes of the entity.
      return MethodHelper.ValidateAttributesOfKindType(method, entity, kindType, out _, onlyAttributeType: RelationAttribute);
    }

    protected override IDictionary<string, DialogFacetViewRef> GetDialogFacetViewsInternal(IContext context, ProxyBase contextProxy = null)
    {
      IDictionary<string, DialogFacetViewRef> baseResult = base.GetDialogFacetViewsInternal(context, contextProxy);
      Dictionary<string, DialogFacetViewRef> result = new Dictionary<string, DialogFacetViewRef>();

      var (hasUserInclusion, hasGroupInclusion) =
        CustomizationUtility.GetIncludeParticipantsResult(context, this.GetRelevantElementType(contextProxy), Key);

      // Entries without a facet are kept. Entries whose facet is unknown to the rules are dropped.
      // All others are kept if users are included and the facet fits the user types, or else if
      // groups are included and it fits the group types.
      foreach (KeyValuePair<string, DialogFacetViewRef> kvp in baseResult)
      {
        if (string.IsNullOrEmpty(kvp.Value.Facet))
        {
          result[kvp.Key] = kvp.Value;
          continue;
        }
        if (context.Rules.Facets.TryGetValue(kvp.Value.Facet, out Facet facet))
        {
          // Example: with users excluded the left side is true, so the entry survives only through
          // the group check.
          if (!hasUserInclusion || !IncludeUsersByRuleSet(facet, kvp.Key, new HashSet<string> { "UTX_WebUser", "UTX_SAML_USER", "UTX_OAUTH_USER", "UTX_AUTH_USER" }))
          {
            if (!hasGroupInclusion || !IncludeUserGroupsByRuleSet(facet, kvp.Key, new HashSet<string> { "GTX_WebGroup", "GTX_SAML_GROUP" }))
            {
              continue;
            }
          }

          result[kvp.Key] = kvp.Value;
        }
      }

      return result;
    }

    protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
    {
      var result = new List<ProxyBase>();
      // A missing token or proxy yields an empty list instead of throwing.
      if (token == null || contextProxy == null) return result;

      var (hasUserInclusion, hasGroupInclusion) =
        CustomizationUtility.GetIncludeParticipantsResult(token.Context, this.GetRelevantElementType(contextProxy), Key);

      // Seeding happens only while the attribute has never been set and was not emptied on purpose
      // by OnRemove.
      if (InitialValueFromParent
          && contextProxy.PrimaryEntity.GetAttribute(RelationAttribute, CultureInfo.InvariantCulture) == null
          && !IsIntentionallyEmpty(contextProxy.PrimaryEntity))
      {
        // The parent is looked up first through the current view's data source, then through the
        // facet's default view.
        var parentEntity = token.FacetView.DataSource.GetParentProxy(token, contextProxy)?.PrimaryEntity;
        if (parentEntity == null)
        {
          parentEntity = token.Facet.DefaultFacetView.DataSource.GetParentProxy(token, contextProxy)?.PrimaryEntity;
        }
        if (parentEntity != null)
        {
          var initialParticipantKeys = RelatedEntitiesContext.GetOriginKeys(parentEntity, RelationAttribute, CultureInfo.InvariantCulture);
          var initialParticipantKeysSet = new HashSet<string>();
          foreach (var initialParticipantKey in initialParticipantKeys)
          {
            // Parent keys that do not load, or whose kind is excluded, are not copied; permission
            // is not checked at this step.
            var participant = contextProxy.PrimaryEntity.Storage.LoadByOriginKey<IEntity>(initialParticipantKey);
            if (participant == null)
            {
              continue;
            }

            if (!hasUserInclusion && participant is IUser)
            {
              continue;
            }

            if (!hasGroupInclusion && participant is IUserGroup)
            {
              continue;
            }

            initialParticipantKeysSet.Add(initialParticipantKey);
          }

          // An empty result is not written, so the attribute stays null and seeding is tried again
          // on the next call.
          if (initialParticipantKeysSet.IsNotEmpty())
          {
            RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, CultureInfo.InvariantCulture, initialParticipantKeysSet.ToArray());
          }
        }
      }

      // Read after the seeding step, so newly copied keys are included.
      IEnumerable<string> originKeys = RelatedEntitiesContext.GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute);

      foreach (string originKey in originKeys)
      {
        var entity = contextProxy.PrimaryEntity.Storage.LoadByOriginKey<IEntity>(originKey);
        if (entity == null)
        {
          continue;
        }

        if (!hasUserInclusion && entity is IUser)
        {
          continue;
        }

        if (!hasGroupInclusion && entity is IUserGroup)
        {
          continue;
        }

        // Entries the user may not see are left out, even though their keys stay in the attribute.
        if (!PermissionHelper.IsPermitted(token, entity, PermissionType.ShowElement))
        {
          continue;
        }

        ProxyBase userOrUserGroup = ProxyBase.Get(contextProxy.Context, entity);

        if (userOrUserGroup != null)
        {
          result.Add(userOrUserGroup);
        }
      }

      return result;
    }

    protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
    {
      // The order matters: every reason to lock is checked before the Never override and the
      // privileged shortcut can unlock.
      if (ReadOnly)
      {
        return true;
      }

      if (!string.IsNullOrWhiteSpace(RelationAttribute))
      {
        var attribute = token.Context.Method.GetAttributeTypeRef(contextProxy.PrimaryEntity, RelationAttribute);
        // Calculated mandatory participants are derived elsewhere and are never edited here.
        if (attribute != null && attribute.Kind == KindType.MandatoryCalculated)
        {
          return true;
        }
      }

      // Participant lists on user and group entities themselves are editable only by admins.
      if (contextProxy.PrimaryEntity is IUserGroup && !token.User.IsAdmin())
      {
        return true;
      }

      if (contextProxy.PrimaryEntity is IUser && !token.User.IsAdmin())
      {
        return true;
      }

      if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
      {
        return true;
      }

      // A view that never treats contexts as read-only skips the entity's own read-only state.
      if (token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never)
      {
        return false;
      };

      if (token.User.IsPrivileged)
      {
        return false;
      }

      // Reached only by non-privileged users in views without the Never override.
      return contextProxy.PrimaryEntity.IsReadOnly();
    }

    /// <inheritdoc />
    protected override OperationResult OnAdd(
      ContextToken token,
      ProxyBase contextProxy,
      ProxyBase relatedProxy)
    {
      var result = new OperationResult();
      if (string.IsNullOrEmpty(RelationAttribute))
      {
        return result.SetType(OperationResultType.Warning);
      }

      // Only users and groups can be participants.
      if (!(relatedProxy.PrimaryEntity is IUser) && !(relatedProxy.PrimaryEntity is IUserGroup))
      {
        return result.SetType(OperationResultType.Warning);
      }

      var (hasUserInclusion, hasGroupInclusion) =
        CustomizationUtility.GetIncludeParticipantsResult(token.Context, this.GetRelevantElementType(contextProxy), Key);

      if (!hasUserInclusion && relatedProxy.PrimaryEntity is IUser)
      {
        return result.SetType(OperationResultType.Warning);
      }

      if (!hasGroupInclusion && relatedProxy.PrimaryEntity is IUserGroup)
      {
        return result.SetType(OperationResultType.Warning);
      }

      if (relatedProxy.PrimaryEntity is IUser)
      {
        // Users must carry the MinRole attribute; the null filter skips text matching. Groups have
        // no such check here.
        if (!IsValidUser(token, relatedProxy, null, UserUtility.ResolveRoleAttribute(MinRole)))
        {
          return result.SetType(OperationResultType.Error).SetMessage(Resources.OpResult_ActionCouldNotBePerformed);
        }
      }

      // CanAdd is checked again because OnAdd can be called without the UI check.
      if (contextProxy != null && CanAdd(token, contextProxy))
      {
        var originKey = relatedProxy.OriginKey;

        var originKeys = RelatedEntitiesContext.GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute);
        if (originKeys.IsEmpty())
        {
          RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, new[] { originKey });
        }
        else
        {
          if (!originKeys.Contains(originKey))
          {
            // Appends the new key after the existing ones; a key that is already present causes no
            // write at all.
            RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, originKeys.Union(StorageUtility.YieldThis(originKey)));
          }
        }
      }
      else
      {
        return result.SetType(OperationResultType.Warning);
      }

      return result.SetType(OperationResultType.Success);
    }

    /// <inheritdoc />
    protected override OperationResult OnRemove(
      ContextToken token,
      ProxyBase contextProxy,
      ProxyBase relatedProxy)
    {
      var result = new OperationResult();
      if (string.IsNullOrEmpty(RelationAttribute))
      {
        return result.SetType(OperationResultType.Warning);
      }

      if (!(relatedProxy.PrimaryEntity is IUser) && !(relatedProxy.PrimaryEntity is IUserGroup))
      {
        return result.SetType(OperationResultType.Warning);
      }

      var (hasUserInclusion, hasGroupInclusion) =
        CustomizationUtility.GetIncludeParticipantsResult(token.Context, this.GetRelevantElementType(contextProxy), Key);

      if (!hasUserInclusion && relatedProxy.PrimaryEntity is IUser)
      {
        return result.SetType(OperationResultType.Warning);
      }

      if (!hasGroupInclusion && relatedProxy.PrimaryEntity is IUserGroup)
      {
        return result.SetType(OperationResultType.Warning);
      }

      if (contextProxy != null && CanRemove(token, contextProxy))
      {
        // Makes sure the related entity has an origin key before it is compared with the stored
        // keys.
        var originKey = relatedProxy.PrimaryEntity.EnsureOriginKey().OriginKey;

        var originKeys = RelatedEntitiesContext.GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute);
        // Removes every occurrence of the key; the sequence is lazy and is read again by IsEmpty
        // and SetOriginKeys.
        var newOriginKeys = originKeys.Where(x => x != originKey);

        // Marks the deliberate empty state so GetInternal does not refill the list from the
        // parent.
        if (InitialValueFromParent && newOriginKeys.IsEmpty())
        {
          contextProxy.PrimaryEntity.SetAttributeValue(IsIntentionallyEmptyAttribute, CultureInfo.InvariantCulture, true);
        }

        RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, newOriginKeys);
      }

      return result.SetType(OperationResultType.Success);
    }

    private ElementType GetRelevantElementType(ProxyBase proxy)
    {
      // A null proxy gives a null element type, which is then passed on to the inclusion lookup.
      if (proxy == null) return null;
      ElementType result = proxy.ElementType;

      // Handle additional dialog cases where ProxyBase.ElementType is not resolved via facet
      if (ProxyBase.IsDialogProxy(proxy, out var elementProxy, out var entityProxy))
      {
        // For dialog proxies, the element type comes from the entity proxy through the rule set.
        result = proxy.Context.RuleSet.GetElementType((IEntity)entityProxy);
      }

      return result;
    }

    private IEnumerable<ProxyBase> GetValidUsersAndUserGroups(ContextToken token, IEnumerable<ProxyBase> participants, string filterText = null)
    {
      // Lowered once for the attribute checks, which lower each value; the name checks compare
      // without case instead.
      string filter = (filterText ?? "").ToLower();

      // Resolved even for Role.None; IsValidUser skips the role check when the result is null or
      // whitespace.
      string minRoleAttributeType = UserUtility.ResolveRoleAttribute(MinRole);

      if (participants.IsNotEmpty())
      {
        // Name of the boolean attribute that a group must have set to true to be offered for this
        // context key.
        string inclusionAttributeValue = CustomizationUtility.GetInludeUserGroupAttributeByGroupKey(Key);
        foreach (ProxyBase p in participants)
        {
          // Each proxy fails the check for the other kind, so a group is tested only by
          // IsValidUserGroup and a user only by IsValidUser.
          if (IsValidUserGroup(token, p, filter, inclusionAttributeValue))
          {
            yield return p;
          }
          else if (IsValidUser(token, p, filter, minRoleAttributeType))
          {
            yield return p;
          }
        }
      }
    }

    private bool IncludeUserGroupsByRuleSet(Facet facet, string facetViewKey, IEnumerable<string> userGroupTypes)
    {
      // Every listed group type must be an element type of the facet. If the view restricts
      // primary types, at least one of them must be a listed type; an unrestricted view qualifies.
      if (userGroupTypes.All(u => facet.Type.ElementTypesByPrimaryType.ContainsKey(u)) && facet.Type.FacetViews.TryGetValue(facetViewKey, out FacetView facetView))
      {
        if (!facetView.PrimaryTypeFilters.IsEmpty())
        {
          return facetView.PrimaryTypeFilters.Select(t => t.Key).Intersect(userGroupTypes).IsNotEmpty();
        }
        return true;
      }
      return false;
    }

    private bool IncludeUsersByRuleSet(Facet facet, string facetViewKey, IEnumerable<string> userTypes)
    {
      // Same rule for user types: for example, a view filtered to only "UTX_WebUser" qualifies,
      // but one filtered to other types does not.
      if (userTypes.All(u => facet.Type.ElementTypesByPrimaryType.ContainsKey(u)) && facet.Type.FacetViews.TryGetValue(facetViewKey, out FacetView facetView))
      {
        if (!facetView.PrimaryTypeFilters.IsEmpty())
        {
          return facetView.PrimaryTypeFilters.Select(t => t.Key).Intersect(userTypes).IsNotEmpty();
        }
        return true;
      }
      return false;
    }

    private bool IsIntentionallyEmpty(IEntity entity)
    {
      // Only the presence of a value counts; the stored value itself is not read.
      return entity.GetAttribute(IsIntentionallyEmptyAttribute, CultureInfo.InvariantCulture) != null;
    }

    private bool IsValidUser(ContextToken token, ProxyBase user, string filter, string minRoleAttributeType)
    {
      IUser iUser = user.PrimaryEntity as IUser;
      if (iUser == null)
      {
        return false;
      }

      // Users without the required role attribute set to true are rejected before any text
      // matching.
      if (!string.IsNullOrWhiteSpace(minRoleAttributeType) && !iUser.GetAttributeValue<bool>(minRoleAttributeType))
      {
        return false;
      }

      // filter
      if (string.IsNullOrEmpty(filter))
      {
        return true;
      }

      // Text matches are tried from the cheapest to the most costly: entity name, proxy name, name
      // attributes, then the related title; any hit accepts the user.
      if (iUser.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      if (user.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      if (iUser.GetAttributes(_userSearchAttributes, CultureInfo.InvariantCulture.YieldThis())
        .Any(x => x.Value is string && ((string)x.Value).ToLower().Contains(filter)))
      {
        return true;
      }

      if (GetRelatedTitle(token, user).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }

    private bool IsValidUserGroup(ContextToken token, ProxyBase userGroup, string filter, string inclusionAttributeValue)
    {
      IUserGroup iUserGroup = userGroup.PrimaryEntity as IUserGroup;
      if (iUserGroup == null)
      {
        return false;
      }

      // Groups are accepted only when the inclusion attribute for this context key is true.
      if (!iUserGroup.GetAttributeValue<bool>(inclusionAttributeValue, CultureInfo.InvariantCulture))
      {
        return false;
      }

      // filter
      if (string.IsNullOrEmpty(filter))
      {
        return true;
      }

      // Matches by proxy name, the group search attributes, or the related title, in that order.
      if (userGroup.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      if (iUserGroup.GetAttributes(_userGroupSearchAttributes, CultureInfo.InvariantCulture.YieldThis())
        .Any(x => x.Value is string && ((string)x.Value).ToLower().Contains(filter)))
      {
        return true;
      }

      if (GetRelatedTitle(token, userGroup).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
      {
        return true;
      }

      return false;
    }

    #endregion
  }
}
