using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// UsersContext.
    /// </summary>
    [Serializable]
    public class UsersContext : RelatedContextBase, IRelationAttributeContext, ICustomizableMembersContext
    {
        [global::System.Xml.Serialization.XmlIgnore]
        public override bool CanAddNew
        {
            get
            {
                return false;
            }
        }
        [global::System.Xml.Serialization.XmlIgnore]
        public override string DefaultTextKey
        {
            get
            {
                if (RelationAttribute != null)
                {
                    return "AttributeType." + RelationAttribute;
                }
                return base.DefaultTextKey;
            }
        }
        /// <summary>
        /// Gets or sets value indicating whether initial value of overridable attribute can define from parent.
        /// </summary>
        /// <value>The initial value of overridable attribute can define from parent.</value>
        [global::System.Xml.Serialization.XmlAttribute]
        [DefaultValue(false)]
        public bool InitialValueFromParent { get; set; }
        /// <summary>
        /// Gets or sets the member of user group.
        /// </summary>
        /// <value>The origin key of the user group, for example "IntegratedApps.SupplierMonitor".</value>
        [global::System.Xml.Serialization.XmlAttribute]
        [DefaultValue(null)]
        public string MemberOfUserGroup { get; set; }
        /// <summary>
        /// Gets or sets minimum occurrence of users.
        /// </summary>
        /// <value>
        /// The minimum occurrence of users.
        /// </value>
        [global::System.Xml.Serialization.XmlAttribute]
        [DefaultValue(0)]
        public int MinOccurrence { get; set; }
        /// <summary>
        /// Gets or sets the minimum minRole.
        /// </summary>
        /// <value>
        /// The minimum minRole.
        /// </value>
        [global::System.Xml.Serialization.XmlAttribute]
        [DefaultValue(Role.Access)]
        public Role MinRole { get; set; }
        /// <summary>
        /// Gets or sets whether the user who is member of the user group during verification can remove the related entity or user.
        /// </summary>
        /// <value>
        /// The only maintained user can remove.
        /// </value>
        [global::System.Xml.Serialization.XmlAttribute]
        [DefaultValue(false)]
        public bool OnlyMaintainedUserCanRemove { get; set; }
        /// <summary>
        /// Gets or sets the combined-reference or the multi-combined-reference attribute, whose related entities will be updated.
        /// </summary>
        /// <value>
        /// Type of the relation attribute.
        /// </value>
        [global::System.Xml.Serialization.XmlAttribute]
        [DefaultValue(null)]
        public string RelationAttribute { get; set; }
        /// <summary>
        /// These are the attributes searched for filter text, both in the storage query and in
        /// IsValidUser.
        /// </summary>
        private static readonly string[] _searchAttributes = new[] { "AT_NAME", "AT_ID",
                                                                     "ATX_LAST_NAME", "ATX_FIRST_NAME" };
        /// <summary>
        /// Gets the attribute type for determine user explicit empty.
        /// </summary>
        /// <value>
        /// The user application is explicit empty attribute.
        /// </value>
        private string IsIntentionallyEmptyAttribute
        {
            get
            {
                // The key is specific to the relation attribute, so an intentionally-empty flag
                // for one attribute does not suppress inheritance for another.
                return "application/x-attribute.is-intentionally-empty." + RelationAttribute;
            }
        }
        /// <summary>
        /// Determines if the user from specified related context can be added to the proxy.
        /// </summary>
        /// <param name="token">The context token whose role, user, facet and method provides context information.</param>
        /// <param name="contextProxy">The context proxy.</param>
        /// <returns><c>True</c> if user can be added, <c>false</c> otherwise.</returns>
        public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
        {
            return IsRelationAttributeAllowedForEntity(contextProxy.PrimaryEntity)
                   && base.CanAdd(token, contextProxy);
        }
        /// <summary>
        /// Determines whether the user from specified related context can be removed from the proxy.
        /// </summary>
        /// <param name="token">The context token whose role, user, facet and method provides context information.</param>
        /// <param name="contextProxy">The context proxy.</param>
        /// <returns><c>True</c> if user can be removed, <c>false</c> otherwise.</returns>
        public override bool CanRemove(ContextToken token, ProxyBase contextProxy)
        {
            if (!IsRelationAttributeAllowedForEntity(contextProxy.PrimaryEntity))
                return false;

            // Read-only is checked before the maintained-user rule, so even an Architect cannot
            // remove users from a read-only context.
            if (IsReadOnly(token, contextProxy)) return false;
            if (OnlyMaintainedUserCanRemove)
            { 
                if (!token.User.IsInRole(Role.Architect))
                {
                    // Removal is limited to users who are themselves linked to the record, unless
                    // they hold the Architect role. A user who is not in the current list gets
                    // false even when nothing else forbids the removal.
                    HashSet<IPrimaryKey> allUsers = GetInternal(token, contextProxy).Select(p => p.PrimaryKey).ToHashSet();
                    return allUsers.Contains(token.User.PrimaryKey);
                }
            }
            return true;
        }
        /// <summary>
        /// Gets the possible users that could be added to the proxy, and satisfy the provided filters.
        /// </summary>
        /// <param name="token">The context token whose facet view provides context information.</param>
        /// <param name="contextProxy">The context proxy.</param>
        /// <param name="filterText">Limits the users to those that contain <paramref name="filterText"/> within their Ids, Last Name, First Name and Name, by default <c>null</c>.</param>
        /// <param name="limit">Limits the number of results. Zero represents no limit, so it returns all, by default 0.</param>
        /// <returns>
        /// Candidate users that could be added to the proxy.
        /// </returns>
        public override IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0)
        {
            // With no related filters there are no entity types or type strings to search, so the
            // result is empty rather than every user.
            if (OrderedRelatedFilters.IsEmpty())
                return Enumerable.Empty<ProxyBase>();

            var existingUsers = Get(token, contextProxy);

            var categories = OrderedRelatedFilters.Select(f => f.Key).ToHashSet();

            // Calculate primary filters.
            string roleAttributeType = MinRole != default(Role) ? UserUtility.ResolveRoleAttribute(MinRole) : null;

            Tuple<string, Dictionary<string, bool>> rankCategories = null;           

            if (!string.IsNullOrEmpty(roleAttributeType))
            {
                Dictionary<string, bool> categoryWeight = categories.ToDictionary(k => k, v => true);

                rankCategories = Tuple.Create(roleAttributeType, categoryWeight);
            }

            var filter = FacetViewFilterUtility.AddNamingAndRoleFilters(token, _searchAttributes, filterText, rankCategories);

            // create user store to find it to the database, and not in the cache only.
            var users = token.Context.Storage.UseFindArgs().AppendEntityTypes(OrderedRelatedFilters.Select(f => MethodHelper.GetEntityType(MethodHelper.FindEntityType(token.Context.Method, f.Key))).ExcludeNullValues().DistinctBy(t => t.Name))
                                                          .WithTypeStrings(categories)
                                                          .Filter(filter)
                                                          .WithCulture(ExternalServices.GetDataCulture())
                                                          .WithContextToken(token)
                                                          .WithLimit(limit)
                                                          .Execute()
                                                          .Select(u => ProxyBase.Get(contextProxy.Context, u))
                                                          .ExcludeNullValues();

            // Users already linked are removed by entity equality. The survivors still go through
            // the deactivation, group and filter checks. The role check is not repeated here
            // because it was applied in the search filter.
            return GetValidUsers(token, users.Where(u => !existingUsers.Any(x => x.PrimaryEntity.Equals(u.PrimaryEntity))), filterText);
        }
        /// <summary>
        /// Gets a value indicating whether the related context is Optional, Mandatory, MandatoryCalculated or Suggested.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="entity">The entity.</param>
        /// <returns>A <see cref="KindType"/> that represents the kind.</returns>
        public override KindType GetKind(IMethod method, IEntity entity)
        {
            var entityType = MethodHelper.FindEntityType(method, entity);

            if (entityType == null)
                return KindType.Optional;

            var attributeType = entityType.OrderedAttributeTypes.FirstOrDefault(a => a.Key.Equals(RelationAttribute, StringComparison.OrdinalIgnoreCase));

            // For overridable attributes, a kind calculated for this method and entity takes
            // precedence over the declared kind. The declared kind is used when there is no
            // provider or no matching entry.
            if (attributeType != null && attributeType.Kind.HasFlag(KindType.Overridable))
            {
                 var calculatedKind = entityType.AttributeKindProvider?.GetAttributeKinds(method, entity).FirstOrDefault(a=> a.Key.Key.Equals(RelationAttribute, StringComparison.OrdinalIgnoreCase));

                return calculatedKind?.Value ?? attributeType.Kind;
            }

            // An unknown entity type or an unresolved attribute is treated as Optional.
            return attributeType?.Kind ?? KindType.Optional;
        }
        /// <summary>
        /// Gets the related icon.
        /// </summary>
        /// <param name="token">The context token whose role, user, facet and method provides context information.</param>
        /// <param name="proxy">The proxy of the context.</param>
        /// <returns>
        /// The related icon.
        /// </returns>
        public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
        {
            return "fa fa-user";
        }

        /// <summary>
        /// Gets the selection of related context.
        /// </summary>
        /// <param name="token">The context token whose role, user, facet and method provides context information.</param>
        /// <param name="proxy">The proxy of the context.</param>
        /// <param name="parentEntityAdapter">The entity adapter.</param>
        /// <param name="entityAdapter">The related entity adapter.</param>
        /// <returns>
        /// The selection of related context.
        /// </returns>
        public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            // Widget navigation builds its own token. It falls back to the current facet and facet
            // view when the adapter names ones that do not exist in the context.
            if (Navigation == NavigationType.Widget)
            {
                if (!token.Context.Facets.TryGetValue(entityAdapter.FacetName, out var facet))
                {
                    facet = token.Facet;
                }
                if (!facet.Type.FacetViews.TryGetValue(entityAdapter.FacetViewKey, out var facetView))
                {
                    facetView = token.FacetView;
                }
                var newToken = new ContextToken(proxy.Context, token.Role, token.User, facet, facetView, token.CancellationToken);
                return new FacetViewSelection(newToken, entityAdapter.EntityOriginKey);
            }
            return GetPropertyGridSelection(token, proxy, parentEntityAdapter, entityAdapter);
        }
        /// <summary>
        /// Gets a value indicating whether the proxy referenced by the related context is empty.
        /// </summary>
        /// <param name="token">The context token whose role, user, facet and method provides context information.</param>
        /// <param name="contextProxy">The context proxy.</param>
        /// <returns><c>True</c> if proxy is empty, <c>false</c> otherwise.</returns>
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            return Get(token, contextProxy).IsEmpty();
        }
        /// <summary>
        /// Determines whether all the relations have the specified type of kind.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="kindType">One of the enumeration values that specifies the kind type.</param>
        /// <returns><c>True</c> if all relations have the specified kind type, <c>false</c> otherwise.</returns>
        public override bool IsOfKindType(IMethod method, IEntity entity, KindType kindType)
        {
            return method.ValidateAttributesOfKindType(entity, kindType, out _, null, RelationAttribute);
        }
        /// <summary>
        /// Users come from one of two sources. When RelationAttribute is set, they are the origin
        /// keys stored in that attribute on the record. Otherwise they are the members of the
        /// record when it is a user group. Any other record yields no users.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            // Check if relation attribute is defined that means using combined reference or multi combined reference attribute relation, else single/multi relation attribute.
            if (!string.IsNullOrEmpty(RelationAttribute))
            {
                IEntity entity = contextProxy.PrimaryEntity;
                // Parent inheritance happens only when the attribute has no value and the record
                // was not deliberately emptied. Without the intentionally-empty check, removing
                // the last user would be undone on the next read, because the parent's users would
                // be copied back in.
                if(InitialValueFromParent && entity.GetAttribute(RelationAttribute, CultureInfo.InvariantCulture) == null && !IsIntentionallyEmpty(entity))
                {
                    // The parent is looked up through the current facet view first, and then
                    // through the facet's default view if that finds none.
                    IEntity parentEntity = token.FacetView.DataSource.GetParentProxy(token, contextProxy)?.PrimaryEntity;
                    if (parentEntity == null)
                        parentEntity = token.Facet.DefaultFacetView.DataSource.GetParentProxy(ContextToken.CreateDefaultViewContextToken(token), contextProxy)?.PrimaryEntity;
                    if (parentEntity != null)
                    {
                        // When the parent has no keys, nothing is written, so the attribute stays
                        // null and the parent is consulted again on later reads.
                        string[] originKeys = parentEntity.GetOriginKeys(RelationAttribute, CultureInfo.InvariantCulture).ToArray();
                        if(originKeys.IsNotEmpty())
                            entity.SetOriginKeys(RelationAttribute, CultureInfo.InvariantCulture, originKeys);
                    }
                }
                IEnumerable<string> relatedOriginKeys = entity.GetOriginKeys(RelationAttribute);
                foreach (var relatedOriginKey in relatedOriginKeys)
                {
                    // Keys that no longer load to a user, or that produce no proxy, are skipped
                    // rather than reported.
                    var relatedUser = entity.Storage.LoadByOriginKey<IUser>(relatedOriginKey);
                    if (relatedUser != null)
                    {
                        var userProxy = ProxyBase.Get(contextProxy.Context, relatedUser);
                        if (userProxy != null) 
                            yield return userProxy;
                    }
                }
            }
            else
            {
                if (contextProxy.PrimaryEntity is IUserGroup ug)
                {
                    foreach (var user in ug.GetUsers())
                    {
                        var userProxy = ProxyBase.Get(contextProxy.Context, user);
                        if (userProxy != null)
                            yield return userProxy;
                    }
                }
            }
        }
        /// <summary>
        /// The order of checks matters. Every reason for read-only is tested before the two
        /// overrides (the view's Never setting and a privileged user). Those overrides can only
        /// lift the entity's own read-only flag in the last step.
        /// </summary>
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            if (ReadOnly)
                return true;

            if (!string.IsNullOrWhiteSpace(RelationAttribute))
            {
                AttributeTypeRef mandatoryCalculatedAttributeType = MethodHelper.GetAttributeTypeRef(token.Context.Method, contextProxy.PrimaryEntity, RelationAttribute);
                // Attributes whose kind is MandatoryCalculated get their value from a calculation,
                // so users are never edited by hand here.
                if(mandatoryCalculatedAttributeType?.Kind == KindType.MandatoryCalculated)
                    return true;
            }

            // Readonly if this proxy is a user group and current user is not an admin.
            if (contextProxy.PrimaryEntity is IUserGroup && !UserUtility.IsAdmin(token.User))
                return true;

            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
                return true;

            if ((token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never))
                return false;

            if (token.User.IsPrivileged)
                return false;

            return contextProxy.PrimaryEntity.IsReadOnly();
        }
        protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            OperationResult result = new OperationResult();
            try
            {
                // A null proxy is reported as an Error result rather than thrown.
                if (contextProxy == null || relatedProxy == null)
                    return result.SetType(OperationResultType.Error);

                IUserGroup parentEntity = contextProxy.PrimaryEntity as IUserGroup;
                // Without a relation attribute, the only supported target is a user group. Any
                // other record gives a Warning and nothing changes.
                if (parentEntity == null && string.IsNullOrEmpty(RelationAttribute))
                    return result.SetType(OperationResultType.Warning);

                IUser userEntity = relatedProxy.PrimaryEntity as IUser;
                if (userEntity == null)
                    return result.SetType(OperationResultType.Error);

                // The same validity rules as in candidate search are checked again here, including
                // the minimum role, so users added by another path still meet them.
                if (!IsValidUser(token, relatedProxy, null, UserUtility.ResolveRoleAttribute(MinRole), GetMemberOfUserGroup(userEntity.Storage)))
                    return result.SetType(OperationResultType.Error).SetMessage(Resources.OpResult_ActionCouldNotBePerformed);

                if (CanAdd(token, contextProxy))
                {
                    if(!string.IsNullOrEmpty(RelationAttribute))
                    {
                        IEntity attributeHolder = contextProxy.PrimaryEntity;
                        string currentOriginKeys = attributeHolder.GetAttributeValue<string>(RelationAttribute, CultureInfo.InvariantCulture);
                        string userOriginKey = userEntity.EnsureOriginKey().OriginKey;
                        // When the stored value is empty, the user becomes the only key and no
                        // lookup of existing users is needed.
                        if (string.IsNullOrEmpty(currentOriginKeys))
                        {
                            attributeHolder.SetOriginKeys(RelationAttribute, new[] { userOriginKey });
                        }
                        else
                        {
                            // Existing keys are rebuilt from the users that load, so keys that no
                            // longer resolve are dropped when the value is rewritten.
                            IEnumerable<ProxyBase> existingUsers = Get(token, contextProxy);
                            var existingOriginKeys = existingUsers.Select(x => x.PrimaryEntity.OriginKey);
                            if (!existingOriginKeys.Contains(userOriginKey))
                                attributeHolder.SetOriginKeys(RelationAttribute, existingOriginKeys.Union(userOriginKey.YieldThis()));
                            else 
                                return result.SetType(OperationResultType.Warning).SetMessage(Resources.OpResult_ExistingRelatedEntity);
                        }
                        // After an explicit add, the intentionally-empty marker is cleared so that
                        // inheritance from the parent can apply again if the list is emptied
                        // later.
                        attributeHolder.SetAttributeValue(IsIntentionallyEmptyAttribute, CultureInfo.InvariantCulture ,null); 
                    }
                    else if(parentEntity != null)
                    {
                        // A MaxOccurrence of zero means there is no upper limit. When the group is
                        // already full, the user is not added, yet the result is still Success.
                        if (MaxOccurrence == 0 || parentEntity.GetUsers().Count() < MaxOccurrence)
                        {
                            if (!parentEntity.GetUsers().Contains(userEntity))
                                parentEntity.AddUser(userEntity);
                            else
                                return result.SetType(OperationResultType.Warning).SetMessage(Resources.OpResult_ExistingRelatedEntity);
                        }
                    }
                }
                else
                {
                    return result.SetType(OperationResultType.Warning);
                }
                return result.SetType(OperationResultType.Success);
            }
            catch (Exception ex)
            {
                // Any exception becomes an Error result carrying its message, so callers never see
                // it thrown.
                return result.SetType(OperationResultType.Error).SetMessage(ex.Message);
            }
        }
        protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            OperationResult result = new OperationResult();

            IUserGroup parentEntity = contextProxy.PrimaryEntity as IUserGroup;
            if (parentEntity == null && string.IsNullOrEmpty(RelationAttribute))
                return result.SetType(OperationResultType.Error);

            IUser userEntity = relatedProxy.PrimaryEntity as IUser;
            if (userEntity == null)
                return result.SetType(OperationResultType.Error);

            if (!string.IsNullOrEmpty(RelationAttribute))
            {
                IEntity attributeHolder = contextProxy.PrimaryEntity;
                IEnumerable<string> existingOriginKeys = attributeHolder.GetOriginKeys(RelationAttribute);
                string originKeyToRemove = userEntity.EnsureOriginKey().OriginKey;
                // Removing a key that is not present leaves the attribute unchanged and still
                // returns Success.
                if (existingOriginKeys.Contains(originKeyToRemove))
                {
                    var remainingOriginKeys = existingOriginKeys.Where(x => x != originKeyToRemove);
                    // The record is marked as intentionally empty only when inheritance is enabled
                    // and the last user is being removed. This stops the next read from copying
                    // the parent's users back in.
                    if (InitialValueFromParent && remainingOriginKeys.IsEmpty())
                        attributeHolder.SetAttributeValue(IsIntentionallyEmptyAttribute, CultureInfo.InvariantCulture, true);
                    attributeHolder.SetOriginKeys(RelationAttribute, existingOriginKeys.Where(x => x != originKeyToRemove));
                }
            }
            else if (parentEntity != null)
            {
                parentEntity.RemoveUser(userEntity);
            }
            
            return result.SetType(OperationResultType.Success);
        }
        private IUserGroup GetMemberOfUserGroup(IStorage storage)
        {
            return storage.LoadByOriginKey<IUserGroup>(MemberOfUserGroup);
        }
        private IEnumerable<ProxyBase> GetValidUsers(ContextToken token, IEnumerable<ProxyBase> allUsers, string filterText = null)
        {
            // The filter is lower-cased because the attribute check below compares it with
            // lower-cased values.
            string filter = (filterText ?? "").ToLower();
            if (allUsers.IsNotEmpty())
            {
                // The member group is loaded from the storage of the first user only, and the same
                // group is then applied to every candidate.
                var group = GetMemberOfUserGroup(allUsers.First().Storage);
                foreach (var user in allUsers.Where(user => IsValidUser(token, user, filter, null, group)))
                {
                    yield return user;
                }
            }
        }
        private bool IsIntentionallyEmpty(IEntity entity)
        {
            return entity.GetAttribute(IsIntentionallyEmptyAttribute, CultureInfo.InvariantCulture) != null;
        }
        private bool IsRelationAttributeAllowedForEntity(IEntity entity)
        {
            if (string.IsNullOrWhiteSpace(RelationAttribute))
                return true;
            // The attribute is allowed only when the method of the entity's application layer
            // defines it for that entity. A null entity makes this false. With no
            // RelationAttribute, every entity is allowed.
            var entityTypeAttribute = entity?.Storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method)?.GetAttributeTypeRef(entity, RelationAttribute);
            return entityTypeAttribute != null;
        }
        private bool IsValidUser(ContextToken token, ProxyBase user, string filter, string minRoleAttributeType, IUserGroup memberOfUserGroup)
        {
            var userEntity = (IUser)user.PrimaryEntity;

            // Deactivated users are always rejected, before the group, role or text checks.
            if (userEntity.IsInRole(Role.Deactivated))
                return false;
            // A null group means there is no membership restriction. This is also the case when
            // MemberOfUserGroup is not set or does not load.
            if (memberOfUserGroup != null && userEntity.GetUserGroups().Contains(memberOfUserGroup) == false)
                return false;
            if (!string.IsNullOrWhiteSpace(minRoleAttributeType) && !userEntity.GetAttributeValue<bool>(minRoleAttributeType))
                return false;

            // Without a filter, every user that passed the rules above is accepted. Otherwise, one
            // match in the name, proxy name, a search attribute or the related title is enough.
            if (string.IsNullOrEmpty(filter))
                return true;
            if (userEntity.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;
            if (user.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;
            if (userEntity.GetAttributes(_searchAttributes, CultureInfo.InvariantCulture.YieldThis()).Any(x => x.Value is string && ((string)x.Value).ToLower().Contains(filter)))
                return true;
            if (GetRelatedTitle(token, user).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }
    }
}
